/*
 * Streams the access level structure export and inserts each accessLevelStructure element as one
 * staff.pacclev row through the shared field mapping. The single operation it yields does the XML
 * reading and the inserts inside Task.Run on the caller's connection. A row that fails stops the
 * loop and is rethrown as an ImportException carrying the element and the reader's position.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Npgsql;
using NpgsqlTypes;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Staff
    {
    /// <summary>
    /// Imports the rows of staff.pacclev, each linking an access level to a subdevice and a block
    /// number.
    /// </summary>
    public class AccessLevelStructurePart : IImportPart
        {
        /// <summary>
        /// Supplies the export reader, which is opened only when the operation runs, not in the
        /// constructor.
        /// </summary>
        private readonly IImportContext _importContext;

        public AccessLevelStructurePart(IImportContext importContext)
            {
            _importContext = importContext;
            }

        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
            {
            yield return ("ImportAccessLevelStructure", ImportAccessLevelStructureAsync);
            }

        /// <summary>
        /// Maps the XML "sdn", "accessLevelId" and "blockNo" elements to subdeviceno, accesslevel
        /// and blockno.
        /// </summary>
        private static readonly PostgresDbEntity AccessLevelStructureEntity = new PostgresDbEntity(
            "accessLevelStructure",
            "staff.pacclev",
            new PostgresDbEntity.Field("sdn", "subdeviceno", NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("accessLevelId", "accesslevel", NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("blockNo", "blockno", NpgsqlDbType.Integer));

        /// <summary>
        /// Only inserts and never deletes first, so rows that already exist stay, and running this
        /// again adds the same rows a second time.
        /// </summary>
        public async Task ImportAccessLevelStructureAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
            {
            progress.NotifyProgress("Импорт состава уровней доступа");

            // The token goes only to Task.Run, so it can cancel the task before it starts but is
            // not checked between rows.
            await Task.Run(() =>
                {
                    using (var xmlReader = _importContext.GetEntityReader(ExportEntityType.AccessLevelStructures))
                        {
                        while (xmlReader.Read())
                            {
                            if (xmlReader.Name.Equals("accessLevelStructure"))
                                {
                                // After ReadSubtree the reader sits on the element's end tag and
                                // the next Read moves past it, so each element is loaded once.
                                XElement element = XElement.Load(xmlReader.ReadSubtree());

                                try
                                    {
                                    // Rows inserted before a failing element are not removed here.
                                    AccessLevelStructureEntity.Insert((NpgsqlConnection) connection, element);
                                    }
                                catch (Exception e)
                                    {
                                    // The position is taken after the element was consumed, so it
                                    // points near the element's end rather than its start.
                                    var lineInfo = (IXmlLineInfo) xmlReader;
                                    throw new ImportException(e, ExportEntityType.AccessLevelStructures.ToString(), element)
                                        {LineNumber = lineInfo.LineNumber, LinePosition = lineInfo.LinePosition};
                                    }
                                }
                            }
                        }
                }, token);
            }
        }
    }
