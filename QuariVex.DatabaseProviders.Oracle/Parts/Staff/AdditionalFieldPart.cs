/*
 * Reads additionalField elements from the import context's entity reader and runs one
 * parameterized UPDATE on PERSONFNAME for each element, matched by its string id.
 * GetOperationsHandlers exposes this as a single named handler. The whole loop runs inside one
 * Task.Run on the shared connection. One command and its parameter objects are reused, and only
 * their values change from element to element. A failure on any element is wrapped in an
 * ImportException carrying the element and a reader position, and it ends the import.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.Oracle.Parts.Staff
{
	/// <summary>
	/// Updates existing PERSONFNAME rows by FLDSTRID; fields whose FLDSTRID does not exist in the
	/// database are silently ignored.
	/// </summary>
	public class AdditionalFieldPart : IImportPart
	{
		/// <summary>
		/// Source of the additional-field XML reader, set once by the constructor.
		/// </summary>
		private readonly IImportContext _importContext;

		public AdditionalFieldPart(IImportContext importContext)
		{
			_importContext = importContext;
		}

		public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
		{
			yield return ("ImportAdditionalFields", ImportAdditionalFieldsAsync);
		}

		private async Task ImportAdditionalFieldsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
		{
			progress.NotifyProgress("Импорт дополнительных полей");

			// The token is passed only to Task.Run, so a cancellation is seen before the loop
			// starts but not between elements.
			await Task.Run(() =>
				{
					using (var reader = _importContext.GetEntityReader(ExportEntityType.AdditionalField))
					using (var command = new OracleCommand(@"UPDATE PERSONFNAME
   SET FLDNAME     = :pName,
       FLDTYPE     = :pType,
       USEFIELD    = :pIsUsed,
       FLDREQUIRED = :pIsRequired,
       POS         = :pPos,
       ITYPE       = :pIType
 WHERE FLDSTRID = :pStrId", (OracleConnection) connection) {BindByName = true})
					{
						var pStrId = command.Parameters.Add("pStrId", OracleDbType.Varchar2, ParameterDirection.Input);
						var pName = command.Parameters.Add("pName", OracleDbType.Varchar2, ParameterDirection.Input);
						var pType = command.Parameters.Add("pType", OracleDbType.Int32, ParameterDirection.Input);
						var pIsUsed = command.Parameters.Add("pIsUsed", OracleDbType.Int32, ParameterDirection.Input);
						var pIsRequired = command.Parameters.Add("pIsRequired", OracleDbType.Int32, ParameterDirection.Input);
						var pPos = command.Parameters.Add("pPos", OracleDbType.Int32, ParameterDirection.Input);
						// This value is bound once and never reassigned, so every updated row gets
						// ITYPE 1.
						command.Parameters.Add("pIType", OracleDbType.Int32, 1, ParameterDirection.Input); // 1 = Person

						while (reader.Read())
						{
							// Every other node, such as a container element or whitespace, is
							// skipped.
							if (!reader.Name.Equals("additionalField"))
								continue;

							var element = XElement.Load(reader.ReadSubtree());

							try
							{
								pStrId.Value = element.GetString("stringId");
								pName.Value = element.GetString("name");

								var type = element.GetString("type");
								// An empty type clears FLDTYPE to NULL instead of keeping the old
								// value.
								pType.Value = string.IsNullOrEmpty(type) ? (object)DBNull.Value : int.Parse(type);

								var isUsed = element.GetString("isUsed");
								// Any value other than 1 is stored as 0, while an empty value
								// becomes NULL; a non-numeric value fails the row.
								pIsUsed.Value = string.IsNullOrEmpty(isUsed) ? (object)DBNull.Value : int.Parse(isUsed) == 1 ? 1 : 0;

								var isRequired = element.GetString("isRequired");
								// Same mapping as isUsed, so "1" stores 1, "2" stores 0 and ""
								// stores NULL.
								pIsRequired.Value = string.IsNullOrEmpty(isRequired) ? (object)DBNull.Value : int.Parse(isRequired) == 1 ? 1 : 0;

								var pos= element.GetString("pos");
								// Unlike the flags, pos is stored as parsed, so "3" gives POS 3.
								pPos.Value = string.IsNullOrEmpty(pos) ? (object)DBNull.Value : int.Parse(pos);

								command.ExecuteNonQuery();
							}
							catch (Exception exception)
							{
								// The position is read from the outer reader after the subtree was
								// loaded, so it points near the element's end rather than its
								// start.
								var lineInfo = (IXmlLineInfo)reader;
								throw new ImportException(exception, ExportEntityType.AdditionalField.ToString(), element)
								{
									LineNumber = lineInfo.LineNumber,
									LinePosition = lineInfo.LinePosition
								};
							}
						}
					}
				}
				, token);
		}
	}
}
