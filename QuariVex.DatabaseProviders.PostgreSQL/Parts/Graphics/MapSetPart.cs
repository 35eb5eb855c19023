/*
 * Replaces the graphics data before map sets are imported: it deletes all maps, clears every
 * role's mapset_id, deletes all map sets and all map content, then inserts each mapset element
 * from the MapSet export into graphics.mapsets. The four statements run in sequence on the
 * caller's connection and each is awaited, so the import starts only after they finish. Even an
 * export with no mapset elements leaves these tables emptied and role references cleared.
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
    public class MapSetPart : IImportPart
    {
        /// <summary>
        /// Only id and name are mapped; id becomes mapset_id, which maps and roles use as a
        /// reference.
        /// </summary>
        private static readonly PostgresDbEntity MapSetEntity =
            new PostgresDbEntity("mapset", "graphics.mapsets", new[]
            {
                new PostgresDbEntity.Field("id", "mapset_id", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("name", NpgsqlDbType.Varchar),
            });

        private readonly IImportContext _importContext;

        public MapSetPart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        public IEnumerable<(string, System.Func<DbConnection, IProgressObserver, CancellationToken, Task>)>
            GetOperationsHandlers()
        {
            yield return ("ImportMapSets", ImportMapSetsAsync);
        }

        private async Task ImportMapSetsAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            // Order matters: maps carry mapset_id and map_content_id, and roles carry mapset_id,
            // so these references are removed before the mapsets and map_content rows they point
            // at.
            progress.NotifyProgress("Удаление планов");
            using (var cmd = new NpgsqlCommand("delete from graphics.maps", (Npgsql.NpgsqlConnection) connection))
            {
                await  cmd.ExecuteNonQueryAsync(token);
            }
            
            // Clearing rather than deleting keeps the roles while dropping their link to a map
            // set.
            using (var cmd = new NpgsqlCommand("update operator.roles set mapset_id = null", 
                (Npgsql.NpgsqlConnection) connection))
            {
                await cmd.ExecuteNonQueryAsync(token);
            }
            
            using (var cmd = new NpgsqlCommand("delete from graphics.mapsets", 
                (Npgsql.NpgsqlConnection) connection))
            {
                await cmd.ExecuteNonQueryAsync(token);
            }
            
            // Deleted after maps, the rows that reference map_content.
            using (var cmd = new NpgsqlCommand("delete from graphics.map_content", 
                (Npgsql.NpgsqlConnection) connection))
            {
                await cmd.ExecuteNonQueryAsync(token);
            }
            
            progress.NotifyProgress("Импорт наборов планов");
            
            // Each statement above has finished before this point; if an insert later fails, those
            // deletes have already run.
            await Task.Run((() =>
            {
                using var reader = _importContext.GetEntityReader(ExportEntityType.MapSet);
                while (reader.Read())
                    if (reader.Name.Equals("mapset"))
                    {
                        var entityElement = XElement.Load(reader.ReadSubtree());
                        try
                        {
                            MapSetEntity.Insert((Npgsql.NpgsqlConnection) connection, entityElement);
                        }
                        catch (System.Exception ex)
                        {
                            IXmlLineInfo lineInfo = reader;
                            throw new ImportException(ex, ExportEntityType.MapSet.ToString(), entityElement)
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
