/*
 * Upserts constants into the bconsts table from the exported XML. GetOperationsHandlers exposes
 * one named handler. That handler streams each const element from the context's reader, copies its
 * name, value and group into three reused parameters, and runs a MERGE keyed on const_name. A name
 * that already exists has its value and group overwritten, and a new name is inserted. The first
 * element that fails stops the import with an ImportException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.Oracle.Parts.Common
{
	public class BConstPart : IImportPart
	{
		private readonly IImportContext _importContext;

		public BConstPart(IImportContext importContext)
		{
			_importContext = importContext;
		}

		public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers() 
		{
			yield return ("ImportBConsts", ImportAsync);
		}

		private async Task ImportAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
		{
			progress.NotifyProgress("Импорт констант");

			// The token is passed only to Task.Run, so cancelling stops the import only if the
			// delegate has not started yet; the read loop itself never checks it.
			await Task.Run(() =>
			{
				using (var command = new global::Oracle.ManagedDataAccess.Client.OracleCommand(
@"merge into bconsts bc
using dual
on (bc.const_name = :pName)
when matched then
  update set bc.const_value = :pValue, bc.const_group = :pGroup
when not matched then
  insert
    (CONST_NAME, CONST_VALUE, CONST_GROUP)
  values
    (:pName, :pValue, :pGroup)", (global::Oracle.ManagedDataAccess.Client.OracleConnection)connection))
				{
					// Each placeholder appears twice in the MERGE text, so parameters must be
					// matched by name; ODP.NET binds by position by default, which would not line
					// up with the three parameters added below.
					command.BindByName = true;

					// The parameters are added once, outside the loop, and only their Value
					// changes per element, so every row reuses the same command object.
					var pName = command.Parameters.Add("pName", global::Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, ParameterDirection.Input);
					var pValue = command.Parameters.Add("pValue", global::Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, ParameterDirection.Input);
					var pGroup = command.Parameters.Add("pGroup", global::Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, ParameterDirection.Input);

					using (XmlReader reader = _importContext.GetEntityReader(ExportEntityType.BConst))
					{
						while (reader.Read())
						{
							if (reader.Name.Equals("const"))
							{
								// Loading the subtree reads through the whole const element, so
								// its child nodes are not visited again by the outer Read loop.
								var element = XElement.Load(reader.ReadSubtree());
								try
								{
									pName.Value = XmlHelper.GetString(element, "name");
									pValue.Value = XmlHelper.GetString(element, "value");
									pGroup.Value = XmlHelper.GetString(element, "group");
									command.ExecuteNonQuery();
								}
								catch (Exception ex)
								{
									// By now the reader has moved through the element, so the
									// reported line and position mark where reading stopped, not
									// the element's opening tag.
									var lineInfo = (IXmlLineInfo)reader;
									throw new ImportException(ex, ExportEntityType.BConst.ToString(), element)
									{
										LineNumber = lineInfo.LineNumber,
										LinePosition = lineInfo.LinePosition
									};
								}
							}
						}
					
					}
				}
			}, token);
		}
	}
}
