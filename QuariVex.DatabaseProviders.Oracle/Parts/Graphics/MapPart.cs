/*
 * Imports map rows into MAPS. Each row points at a map set through MAPSET_ID and at stored content
 * through MAP_CONTENT_ID. The handler reads map elements in document order, inserts each one with
 * the static entity, and stops at the first failing element with an ImportException.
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
	public class MapPart : IImportPart
	{
		/// <summary>
		/// Fields are listed as export name, column and Oracle type. Every field except name is
		/// bound as Int32, including the col fields and orderNo.
		/// </summary>
		private static readonly OracleDbEntity MapEntity = new OracleDbEntity(
			"map",
			"MAPS",
			new OracleDbEntity.Field("id", "MAP_ID", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("mapsetId", "MAPSET_ID", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("name", "NAME", global::Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2),
			new OracleDbEntity.Field("mapContentId", "MAP_CONTENT_ID", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("priority", "PRIORITY", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("colBackground", "COL_BACKGROUND", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("colFont", "COL_FONT", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("colLines", "COL_LINES", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("orderNo", "ORDER_NO", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32));

		private readonly IImportContext _importContext;

		public MapPart(IImportContext importContext)
		{
			_importContext = importContext;
		}

		public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers() 
		{
			yield return ("ImportMaps", ImportMapsAsync);
		}

		private async Task ImportMapsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
		{
			progress.NotifyProgress("Импорт планов");

			// Cancellation reaches only Task.Run; a loop that has started is not stopped by the
			// token.
			await Task.Run(() =>
			{
				using (XmlReader reader = _importContext.GetEntityReader(ExportEntityType.Map))
				{
					while (reader.Read())
					{
						// The match uses the node name only. The element is then consumed in one
						// subtree load, so the loop resumes after the map element's content.
						if (reader.Name.Equals("map"))
						{
							var element = XElement.Load(reader.ReadSubtree());
							try
							{
								MapEntity.Insert((global::Oracle.ManagedDataAccess.Client.OracleConnection)connection, element);
							}
							catch (Exception ex)
							{
								// The line info is read after the element was consumed, so it
								// marks the end of the failing map element rather than its start.
								var lineInfo = (IXmlLineInfo)reader;
								throw new ImportException(ex, ExportEntityType.Map.ToString(), element)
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
