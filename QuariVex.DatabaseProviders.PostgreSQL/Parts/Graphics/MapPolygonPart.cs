/*
 * Imports map polygons: each mapPolygon element from the MapPolygon export is inserted into
 * graphics.map_poly through a static PostgresDbEntity mapping. Exposed as ImportMapPolygons, the
 * handler reports progress and runs the synchronous read-insert loop on a pool thread. An insert
 * failure ends the run with an ImportException carrying the element, its entity name and the
 * reader position.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using NpgsqlTypes;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Graphics
{
    public class MapPolygonPart : IImportPart
    {
        /// <summary>
        /// vertexCount goes to count_ and vertexBlob to the bytea vertexes column after base64
        /// decoding; mapDevId fills map_device_id.
        /// </summary>
        private static readonly PostgresDbEntity MapPolygonEntity =
            new PostgresDbEntity("mapPolygon", "graphics.map_poly", new[]
            {
                new PostgresDbEntity.Field("polygonId", "map_poly_id", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("mapDevId", "map_device_id", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("alpha", NpgsqlDbType.Double),
                new PostgresDbEntity.Field("vertexCount", "count_", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("vertexBlob", "vertexes", NpgsqlDbType.Bytea,
                    System.Convert.FromBase64String)
            });

        private readonly IImportContext _importContext;

        public MapPolygonPart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        public IEnumerable<(string, System.Func<DbConnection, IProgressObserver, CancellationToken, Task>)>
            GetOperationsHandlers()
        {
            yield return ("ImportMapPolygons", ImportMapPolygonsAsync);
        }

        private async Task ImportMapPolygonsAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            
            progress.NotifyProgress("Импорт полигонов планов");
            // Cancelling the token before the pool thread starts cancels the task; once started,
            // the loop runs to the end or to its first error.
            await Task.Run((() =>
            {
                using var reader = _importContext.GetEntityReader(ExportEntityType.MapPolygon);
                while (reader.Read())
                    if (reader.Name.Equals("mapPolygon"))
                    {
                        // Only elements named mapPolygon are loaded; every other node is skipped.
                        var entityElement = XElement.Load(reader.ReadSubtree());
                        try
                        {
                            // The cast is inside the try, so a non-Npgsql connection is reported
                            // as an ImportException for the first polygon.
                            MapPolygonEntity.Insert((Npgsql.NpgsqlConnection) connection, entityElement);
                        }
                        catch (System.Exception ex)
                        {
                            IXmlLineInfo lineInfo = reader;
                            throw new ImportException(ex, ExportEntityType.MapPolygon.ToString(), entityElement)
                            {
                                LineNumber = lineInfo.LineNumber,
                                LinePosition = lineInfo.LinePosition
                            };
                        }
                    }
            }), token);
        }
    }
}
