/*
 * Imports polygon rows into MAP_POLY, each linked to a device row through MDEV_ID. It uses one
 * handler that streams mapPolygon elements, inserts each through a static OracleDbEntity, and
 * fails on the first bad element.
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
	public class MapPolygonPart : IImportPart
	{
		/// <summary>
		/// vertexBlob goes through Convert.FromBase64String into the VERTEXES BLOB, and vertexCount
		/// is stored separately in COUNT_. Nothing here compares the count with the blob length.
		/// alpha is bound as Single.
		/// </summary>
		private static readonly OracleDbEntity MapPolygonEntity = new OracleDbEntity(
			"mapPolygon",
			"MAP_POLY",
			new OracleDbEntity.Field("polygonId", "POLY_ID", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("mapDevId", "MDEV_ID", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("alpha", "ALPHA", global::Oracle.ManagedDataAccess.Client.OracleDbType.Single),
			new OracleDbEntity.Field("vertexCount", "COUNT_", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("vertexBlob", "VERTEXES", global::Oracle.ManagedDataAccess.Client.OracleDbType.Blob, Convert.FromBase64String));

		private readonly IImportContext _importContext;

		public MapPolygonPart(IImportContext importContext)
		{
			_importContext = importContext;
		}

		public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers() 
		{
			yield return ("ImportMapPolygons", ImportMapPolygonsAsync);
		}

		public async Task ImportMapPolygonsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
		{
			progress.NotifyProgress("Импорт полигонов планов");

			await Task.Run(() =>
			{
				using (XmlReader reader = _importContext.GetEntityReader(ExportEntityType.MapPolygon))
				{
					while (reader.Read())
					{
						if (reader.Name.Equals("mapPolygon"))
						{
							// The subtree load consumes the whole mapPolygon element before the
							// insert runs.
							var element = XElement.Load(reader.ReadSubtree());
							try
							{
								MapPolygonEntity.Insert((global::Oracle.ManagedDataAccess.Client.OracleConnection)connection, element);
							}
							catch (Exception ex)
							{
								// The reported position is where the reader stopped after loading
								// the element, at or near its end.
								var lineInfo = (IXmlLineInfo)reader;
								throw new ImportException(ex, ExportEntityType.MapPolygon.ToString(), element)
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
