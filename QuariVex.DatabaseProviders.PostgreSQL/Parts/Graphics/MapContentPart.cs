/*
 * Imports map images: each mapContent element from the MapContent export is passed to a shared
 * PostgresDbEntity mapping that inserts it into graphics.map_content. The handler, exposed as
 * ImportMapContent, reports progress and then runs the read-insert loop on a pool thread. An
 * exception from an insert ends the import, wrapped as an ImportException with the element and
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
    public class MapContentPart : IImportPart
    {
        /// <summary>
        /// Static and shared by all instances; it maps XML child names to graphics.map_content
        /// columns and types, and blobContent gets the base64 decoder, so its text must be valid
        /// base64 to become the bytea content.
        /// </summary>
        private static readonly PostgresDbEntity MapContentEntity =
            new PostgresDbEntity("mapContent", "graphics.map_content", new[]
            {
                new PostgresDbEntity.Field("id", "map_content_id", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("name", NpgsqlDbType.Varchar),
                new PostgresDbEntity.Field("format", NpgsqlDbType.Varchar),
                new PostgresDbEntity.Field("fileName", "filename", NpgsqlDbType.Varchar),
                new PostgresDbEntity.Field("blobContent", "content", NpgsqlDbType.Bytea, System.Convert.FromBase64String)
            });

        private readonly IImportContext _importContext;

        public MapContentPart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        public IEnumerable<(string, System.Func<DbConnection, IProgressObserver, CancellationToken, Task>)>
            GetOperationsHandlers()
        {
            yield return ("ImportMapContent", ImportMapContentAsync);
        }

        private async Task ImportMapContentAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
           
            progress.NotifyProgress("Импорт изображений планов");
            
            await Task.Run((() =>
            {
                // An export with no mapContent elements inserts nothing and ends without error.
                using var reader = _importContext.GetEntityReader(ExportEntityType.MapContent);
                while (reader.Read())
                    if (reader.Name.Equals("mapContent"))
                    {
                        var entityElement = XElement.Load(reader.ReadSubtree());
                        try
                        {
                            // The cast sits inside the try, so a connection that is not an
                            // NpgsqlConnection surfaces as an ImportException on the first
                            // element.
                            MapContentEntity.Insert((Npgsql.NpgsqlConnection) connection, entityElement);
                        }
                        catch (System.Exception ex)
                        {
                            IXmlLineInfo lineInfo = reader;
                            throw new ImportException(ex, ExportEntityType.MapContent.ToString(), entityElement)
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
