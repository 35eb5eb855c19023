/*
 * Imports dictionary values from the export into PostgreSQL staff tables through two named
 * operations that a caller runs with an open Npgsql connection. The system operation inserts rows
 * with explicit SQL. The ordinary operation first deletes rows with dictvalid above zero, then
 * inserts values through a shared entity mapping, and finally links pass-set defaults in
 * staff.pass_set_def. Each step streams one export section with an XmlReader on a thread-pool
 * task, loads every dictVal element into an XElement, and wraps any failure in ImportException
 * with the element and the reader's position.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Staff
{
	public class DictionaryValuePart : IImportPart
	{
		#region main

		private readonly IImportContext _importContext;

		public DictionaryValuePart(IImportContext importContext)
		{
			this._importContext = importContext;
		}

		/// <summary>
		/// Yields each operation name paired with its handler; the name is the key the caller
		/// selects by, and nothing here makes one handler depend on the other having run.
		/// </summary>
		public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
		{
			yield return ("ImportDictionaryValues",
				ImportDictionaryValuesAsync);
			yield return ("ImportSystemDictionaryValues",
				ImportSystemDictionaryValuesAsync);
		}

		#endregion

		#region import system dictionary values

		/// <summary>
		/// Inserts every dictVal of the system section without deleting anything first; the token
		/// is only handed to Task.Run, so it can keep the work from starting but is not checked
		/// between rows.
		/// </summary>
		private async Task ImportSystemDictionaryValuesAsync(DbConnection connection,
			IProgressObserver progress,
			CancellationToken token)
		{
			progress.NotifyProgress("Импорт системных словарных значений");
			await Task.Run(() =>
			{
				using (var reader = this._importContext.GetEntityReader(ExportEntityType.SystemDictionaryValue))
				{
					while (reader.Read())
					{
						// Other nodes, such as whitespace or wrapping elements, are skipped;
						// ReadSubtree then consumes the whole dictVal element, so the next Read
						// continues after it.
						if (!reader.Name.Equals("dictVal"))
						{
							continue;
						}

						var element = XElement.Load(reader.ReadSubtree());
						try
						{
							using (var cmd = new NpgsqlCommand(
@"insert into staff.dictvals
  (dictvalid, attributeid, attributeval, up_attributeval, isystem)
values
  (:pId, :pAttributeId, :pValue, :pUpValue, :pIsSystem)", (NpgsqlConnection)connection))
							{
								cmd.Parameters.AddWithValue("pId", XmlHelper.GetInt(element, "id"));
								cmd.Parameters.AddWithValue("pAttributeId",
									XmlHelper.GetInt(element, "attributeId"));
								cmd.Parameters.AddWithValue("pValue", XmlHelper.GetString(element, "value"));
								cmd.Parameters.AddWithValue("pUpValue", XmlHelper.GetString(element, "upValue"));
								// isystem gets 1 or 0 when TryGetBool succeeds, e.g. a true value
								// gives 1, and DBNull when it fails, leaving the column null.
								cmd.Parameters.AddWithValue("pIsSystem",
									XmlHelper.TryGetBool(element, "isSystem", out var isSystem)
										? isSystem
											? 1
											: 0
										: DBNull.Value);
								cmd.ExecuteNonQuery();
							}
						}
						catch (Exception e)
						{
							// The cast to IXmlLineInfo lets the error point to where the reader
							// had reached in the export when this element failed.
							var li = (IXmlLineInfo)reader;
							throw new ImportException(e, ExportEntityType.SystemDictionaryValue.ToString(), element)
							{
								LineNumber = li.LineNumber,
								LinePosition = li.LinePosition
							};
						}
					}
				}
			}, token);
		}

		#endregion

		#region import dictionary values

		/// <summary>
		/// Mapping for ordinary values: each Field pairs a source name with a staff.dictvals column
		/// and its Npgsql type; isystem is not among them.
		/// </summary>
		private static readonly PostgresDbEntity DictValEntity
			= new PostgresDbEntity("dictVal",
				"staff.dictvals",
				new PostgresDbEntity.Field("id", "dictvalid", NpgsqlTypes.NpgsqlDbType.Integer),
				new PostgresDbEntity.Field("attributeId", "attributeid", NpgsqlTypes.NpgsqlDbType.Integer),
				new PostgresDbEntity.Field("value", "attributeval", NpgsqlTypes.NpgsqlDbType.Varchar),
				new PostgresDbEntity.Field("upValue", "up_attributeval", NpgsqlTypes.NpgsqlDbType.Varchar));

		private async Task ImportDictionaryValuesAsync(DbConnection connection,
			IProgressObserver progress,
			CancellationToken token)
		{
			// Only ids above zero are removed, e.g. rows 0 and -3 stay while 15 goes, and this
			// runs before the inserts so the imported rows are not deleted again.
			progress.NotifyProgress("Удаление значений по умолчанию");
			using (var cmd = new NpgsqlCommand(@"delete from staff.dictvals where dictvalid > 0", (NpgsqlConnection)connection))
			{
				await cmd.ExecuteNonQueryAsync(token);
			}

			progress.NotifyProgress("Импорт словарных значений");
			await Task.Run(() =>
			{
				using (var reader = this._importContext.GetEntityReader(ExportEntityType.DictionaryValue))
				{
					while (reader.Read())
					{
						if (!reader.Name.Equals("dictVal"))
						{
							continue;
						}

						var element = XElement.Load(reader.ReadSubtree());
						try
						{
							DictValEntity.Insert((NpgsqlConnection)connection, element);
						}
						catch (Exception e)
						{
							var li = (IXmlLineInfo)reader;
							throw new ImportException(e, ExportEntityType.DictionaryValue.ToString(), element)
							{
								LineNumber = li.LineNumber,
								LinePosition = li.LinePosition
							};
						}
					}
				}
			}, token);

			// Runs after the dictionary inserts, so each referenced dictvalid has already been
			// written; every row gets is_dictval 1, with passSetId and id taken from the same
			// dictVal element.
			progress.NotifyProgress("Импорт значений по умолчанию для наборов пропусков");
			await Task.Run(() =>
			{
				using (var reader = this._importContext.GetEntityReader(ExportEntityType.PassSetDictionaryValue))
				{
					while (reader.Read())
					{
						if (!reader.Name.Equals("dictVal"))
						{
							continue;
						}

						var element = XElement.Load(reader.ReadSubtree());
						try
						{
							using (var cmd = new NpgsqlCommand(
@"insert into staff.pass_set_def
  (setid, dictvalid, is_dictval)
values
  (:pSetId, :pDictValId, 1)", (NpgsqlConnection)connection))
							{
								cmd.Parameters.AddWithValue("pSetId", XmlHelper.GetInt(element, "passSetId"));
								cmd.Parameters.AddWithValue("pDictValId", XmlHelper.GetInt(element, "id"));
								cmd.ExecuteNonQuery();
							}
						}
						catch (Exception e)
						{
							var li = (IXmlLineInfo)reader;
							throw new ImportException(e, ExportEntityType.PassSetDictionaryValue.ToString(), element)
							{
								LineNumber = li.LineNumber,
								LinePosition = li.LinePosition
							};
						}
					}
				}
			}, token);
		}

		#endregion
	}
}
