/*
 * Imports plans: each map element from the Map export becomes a row in graphics.maps via a static
 * PostgresDbEntity mapping. The handler is registered as ImportMaps, reports progress, then reads
 * and inserts on a pool thread. The first failing element aborts the import as an ImportException.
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
    public class MapPart : IImportPart
    {
        /// <summary>
        /// Each Field pairs an XML child name with a graphics.maps column and its type; mapsetId
        /// and mapContentId land in mapset_id and map_content_id, and the three colour values are
        /// stored as integers.
        /// </summary>
        private static readonly PostgresDbEntity MapEntity =
            new PostgresDbEntity("map", "graphics.maps", new[]
            {
                new PostgresDbEntity.Field("id", "map_id", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("mapsetId", "mapset_id", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("name", "name", NpgsqlDbType.Varchar),
                new PostgresDbEntity.Field("mapContentId", "map_content_id", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("priority", "priority", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("colBackground", "background_color", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("colFont", "font_color", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("colLines", "line_color", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("orderNo", "order_no", NpgsqlDbType.Integer)
            });

        private readonly IImportContext _importContext;

        public MapPart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        public IEnumerable<(string, System.Func<DbConnection, IProgressObserver, CancellationToken, Task>)>
            GetOperationsHandlers()
        {
            yield return ("ImportMaps", ImportMapsAsync);
        }

        private async Task ImportMapsAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            
            // Progress is reported before any work, so it appears even when the export holds no
            // map elements.
            progress.NotifyProgress("Импорт планов");
            await Task.Run((() =>
            {
                // The reader is disposed when the delegate ends, whether the loop finishes or an
                // exception leaves it.
                using var reader = _importContext.GetEntityReader(ExportEntityType.Map);
                while (reader.Read())
                    if (reader.Name.Equals("map"))
                    {
                        // Loaded outside the try: XML errors propagate unwrapped, while insert
                        // errors below gain position details.
                        var entityElement = XElement.Load(reader.ReadSubtree());
                        try
                        {
                            // Elements are inserted one at a time in stream order, and the loop
                            // stops at the first failure.
                            MapEntity.Insert((Npgsql.NpgsqlConnection) connection, entityElement);
                        }
                        catch (System.Exception ex)
                        {
                            // The line and column refer to the reader after it consumed the
                            // element, which helps locate the failing element in the export file.
                            IXmlLineInfo lineInfo = reader;
                            throw new ImportException(ex, ExportEntityType.Map.ToString(), entityElement)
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
