/*
 * Imports map devices: each mapDevice element from the MapDevice export is inserted into
 * graphics.map_devices through a shared PostgresDbEntity mapping. After the whole stream has been
 * read, one delete removes rows with device_id 0 and elementtype 0 whose p1 points at no existing
 * map. The synchronous read-insert loop runs on a pool thread and must finish before the cleanup
 * runs on the same connection. Any insert failure stops the import with an ImportException naming
 * the element and the reader position.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Npgsql;
using NpgsqlTypes;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Graphics
{
    public class MapDevicePart : IImportPart
    {
        /// <summary>
        /// The XML uses upper-case names while the columns are lower case; note that sdn feeds
        /// device_id, which the cleanup below tests.
        /// </summary>
        private static readonly PostgresDbEntity MapDeviceEntity =
            new PostgresDbEntity("mapDevice", "graphics.map_devices", new[]
            {
                new PostgresDbEntity.Field("MDEV_ID", "map_device_id", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("MAP_ID", "map_id", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("sdn", "device_id", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("ELEMENTTYPE", "elementtype", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("PRIORITY", "priority", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("STATE", "state", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("VIEWTYPE", "viewtype", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("ROTATION", "rotation", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("SHOWNORM", "show_in_normal_state", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("LEFT_", "left_coordinate", NpgsqlDbType.Double),
                new PostgresDbEntity.Field("TOP_", "top_coordinate", NpgsqlDbType.Double),
                new PostgresDbEntity.Field("ZOOM", "zoom", NpgsqlDbType.Double),
                new PostgresDbEntity.Field("P1", "p1", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("P2", "p2", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("P3", "p3", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("P4", "p4", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("P5", "p5", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("P6", "p6", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("P7", "p7", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("P8", "p8", NpgsqlDbType.Integer)
            });

        private readonly IImportContext _importContext;

        public MapDevicePart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        public IEnumerable<(string, System.Func<DbConnection, IProgressObserver, CancellationToken, Task>)>
            GetOperationsHandlers()
        {
            yield return ("ImportMapDevices", ImportMapDevicesAsync);
        }

        private async Task ImportMapDevicesAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            
            progress.NotifyProgress("Импорт устройств планов");
            // The token only reaches Task.Run, so it can stop the loop from starting but not
            // interrupt it midway.
            await Task.Run((() =>
            {
                using var reader = _importContext.GetEntityReader(ExportEntityType.MapDevice);
                while (reader.Read())
                    if (reader.Name.Equals("mapDevice"))
                    {
                        // ReadSubtree takes the whole element, so its children are not revisited
                        // by the outer Read loop.
                        var entityElement = XElement.Load(reader.ReadSubtree());
                        try
                        {
                            MapDeviceEntity.Insert((Npgsql.NpgsqlConnection) connection, entityElement);
                        }
                        catch (System.Exception ex)
                        {
                            // This is where the reader stands after the element was consumed, not
                            // the start of the element.
                            IXmlLineInfo lineInfo = reader;
                            throw new ImportException(ex, ExportEntityType.MapDevice.ToString(), entityElement)
                            {
                                LineNumber = lineInfo.LineNumber,
                                LinePosition = lineInfo.LinePosition
                            };
                        }
                    }
            }), token);

            // Example: a row with device_id 0, elementtype 0 and p1 17 is kept only if
            // graphics.maps holds map_id 17 when this runs, so the result depends on which maps
            // are already imported; every row with a nonzero device_id or elementtype is kept
            // whatever p1 holds.
            using var cmd = new NpgsqlCommand(@"delete from graphics.map_devices md where md.device_id = 0
and md.elementtype = 0
and not exists (select 1 from graphics.maps m where m.map_id = md.p1);", (Npgsql.NpgsqlConnection) connection);
            // Awaited after the insert task, so it sees every row inserted above.
            await cmd.ExecuteNonQueryAsync(token);
        }
    }
}
