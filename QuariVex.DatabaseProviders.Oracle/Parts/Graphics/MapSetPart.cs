/*
 * Replaces all map sets. The handler first empties MAPS, clears OPERPROFILE.MAPSETID, and empties
 * MAPSETS and MAP_CONTENT, then inserts each mapset element from the export. It clears the tables
 * that the map and map content imports fill, so running it after them would erase their rows. All
 * the work, including the progress messages, runs inside one Task.Run on a pool thread.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.Oracle.Parts.Graphics
{
	public class MapSetPart : IImportPart
	{
		private static readonly OracleDbEntity MapSetEntity = new OracleDbEntity(
			"mapset",
			"MAPSETS",
			new OracleDbEntity.Field("id", "MAPSETID", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("name", "NAME", global::Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2));

		private readonly IImportContext _importContext;

		public MapSetPart(IImportContext importContext)
		{
			_importContext = importContext;
		}

		public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
		{
			yield return ("ImportMapSets", ImportMapSetsAsync);
		}

		/// <summary>
		/// This method is not async and returns the Task.Run task directly. Errors from the deletes
		/// or inserts therefore surface when the caller awaits it.
		/// </summary>
		private Task ImportMapSetsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
		{
			return Task.Run(() =>
			{
				progress.NotifyProgress("Удаление планов");
				// MAPS rows point at map sets through MAPSET_ID, so they are removed before
				// MAPSETS.
				using (var deleteMaps = new global::Oracle.ManagedDataAccess.Client.OracleCommand("DELETE FROM MAPS", (global::Oracle.ManagedDataAccess.Client.OracleConnection)connection))
				{
					deleteMaps.ExecuteNonQuery();
				}

				// OPERPROFILE rows are kept; only their MAPSETID link is cleared, so that the map
				// sets they point at can be deleted.
				using (var nullifyOperProfileRefs = new global::Oracle.ManagedDataAccess.Client.OracleCommand("UPDATE OPERPROFILE SET MAPSETID = NULL", (global::Oracle.ManagedDataAccess.Client.OracleConnection)connection))
				{
					nullifyOperProfileRefs.ExecuteNonQuery();
				}
				
				using (var deleteMapSets = new global::Oracle.ManagedDataAccess.Client.OracleCommand("DELETE FROM MAPSETS", (global::Oracle.ManagedDataAccess.Client.OracleConnection)connection))
				{
					deleteMapSets.ExecuteNonQuery();
				}

				// MAP_CONTENT is emptied after MAPS, whose rows pointed at it through
				// MAP_CONTENT_ID.
				using (var deleteMapContent = new global::Oracle.ManagedDataAccess.Client.OracleCommand("DELETE FROM MAP_CONTENT", (global::Oracle.ManagedDataAccess.Client.OracleConnection)connection))
				{
					deleteMapContent.ExecuteNonQuery();
				}

				progress.NotifyProgress("Импорт наборов планов");
				using (XmlReader reader = _importContext.GetEntityReader(ExportEntityType.MapSet))
				{
					while (reader.Read())
					{
						if (reader.Name.Equals("mapset"))
						{
							var element = XElement.Load(reader.ReadSubtree());
							try
							{
								MapSetEntity.Insert((global::Oracle.ManagedDataAccess.Client.OracleConnection)connection, element);
							}
							catch (Exception ex)
							{
								var lineInfo = (IXmlLineInfo)reader;
								// The position is taken from the outer reader after the mapset
								// element was read through, so it marks where reading stopped.
								throw new ImportException(ex, ExportEntityType.MapSet.ToString(), element)
								{
									LineNumber = lineInfo.LineNumber,
									LinePosition = lineInfo.LinePosition
								};
							}
						}
					}
				}
			}, token);
		}
	}
}
