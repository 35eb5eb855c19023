/*
 * Adds door zone definitions to the DZDEF table from the DoorZoneDefinition export. It inserts one
 * row per doorZoneDefinition element through a static field mapping. Nothing is deleted first, so
 * a second run attempts the same inserts again. The single handler is exposed as
 * ImportDoorZoneDefinition and runs inside one Task.Run on the connection it is given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using Oracle.ManagedDataAccess.Client;

using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.Oracle.Parts.Staff
{
    /// <summary>
    /// Хранит методы импорта точек прохода областей контроля
    /// </summary>
    public class DoorZoneDefinitionPart : IImportPart
    {
        private readonly IImportContext _importContext;

        public DoorZoneDefinitionPart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        /// <summary>
        /// Several XML names differ from their columns: sdn fills DOORNO and isInput fills INPUT. A
        /// rename on either side has to be matched in this list.
        /// </summary>
        private static readonly OracleDbEntity DoorZoneDefinitionEntity = new OracleDbEntity(
            "doorZoneDefinition", "DZDEF",
            new OracleDbEntity.Field("id", "ID", OracleDbType.Int32),
            new OracleDbEntity.Field("doorZoneNo", "DOORZONENO", OracleDbType.Int32),
            new OracleDbEntity.Field("sdn", "DOORNO", OracleDbType.Int32),
            new OracleDbEntity.Field("isInput", "INPUT", OracleDbType.Int32)
        );

        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
        {
            yield return ("ImportDoorZoneDefinition", ImportDoorZoneDefinitionAsync);
        }

        private async Task ImportDoorZoneDefinitionAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            // The progress message goes out before the work is queued. The token only prevents the
            // delegate from starting.
            progress.NotifyProgress("Импорт точек прохода областей контроля");

            await Task.Run(() =>
            {
                using (var reader = _importContext.GetEntityReader(ExportEntityType.DoorZoneDefinition))
                {
                    while (reader.Read())
                    {
                        if (reader.Name.Equals("doorZoneDefinition"))
                        {
                            var doorZoneDefinition = System.Xml.Linq.XElement.Load(reader.ReadSubtree());

                            try
                            {
                                DoorZoneDefinitionEntity.Insert((OracleConnection) connection, doorZoneDefinition);
                            }
                            catch (Exception e)
                            {
                                // Line and position are read from the outer reader after the
                                // element was loaded, so they point past its start tag.
                                var info = (IXmlLineInfo) reader;
                                throw new ImportException(e, ExportEntityType.DoorZoneDefinition.ToString(), doorZoneDefinition) {LineNumber = info.LineNumber, LinePosition = info.LinePosition};
                            }
                        }
                    }
                }
            }, token);
        }
    }
}
