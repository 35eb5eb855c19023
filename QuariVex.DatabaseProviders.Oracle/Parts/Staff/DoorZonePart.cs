/*
 * Replaces the control areas in the DOORZONE table. It calls DoorZoneEntity.Clear on the
 * connection, then inserts one row per doorZone element read from the DoorZone export. The static
 * field list pairs each XML name with a column and an Oracle type. The handler is registered as
 * ImportDoorZones, and all of its work runs in one Task.Run on the given connection.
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
    /// Хранит методы импорта областей контроля
    /// </summary>
    public class DoorZonePart : IImportPart
    {
        private readonly IImportContext _importContext;

        public DoorZonePart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        /// <summary>
        /// This mapping has no id field, unlike the other entities here. Several XML names differ
        /// from their columns, such as keepStaffCount for CALCRAMS, minPersonCount for MINPCOUNT
        /// and level for DZLEVEL, so renames have to be made here.
        /// </summary>
        private static readonly OracleDbEntity DoorZoneEntity = new OracleDbEntity(
            "doorZone", "DOORZONE",
            new OracleDbEntity.Field("doorZoneNo", "DOORZONENO", OracleDbType.Int32),
            new OracleDbEntity.Field("visible", "VISIBLE", OracleDbType.Int32),
            new OracleDbEntity.Field("reset", "RESET", OracleDbType.Int32),
            new OracleDbEntity.Field("keepStaffCount", "CALCRAMS", OracleDbType.Int32),
            new OracleDbEntity.Field("req2Cards", "REQ2CARDS", OracleDbType.Int32),
            new OracleDbEntity.Field("parent", "PARENT", OracleDbType.Int32),
            new OracleDbEntity.Field("name", "DOORZONENAME", OracleDbType.Varchar2),
            new OracleDbEntity.Field("useInWtp", "USEINWTP", OracleDbType.Int32),
            new OracleDbEntity.Field("useInPassControl", "USEINPASSCONTROL", OracleDbType.Int32),
            new OracleDbEntity.Field("minPersonCount", "MINPCOUNT", OracleDbType.Int32),
            new OracleDbEntity.Field("maxPersonCount", "MAXPCOUNT", OracleDbType.Int32),
            new OracleDbEntity.Field("level", "DZLEVEL", OracleDbType.Int32)
        );

        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
        {
            yield return ("ImportDoorZones", ImportDoorZonesAsync);
        }

        private Task ImportDoorZonesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            // The token is seen only by Task.Run before the delegate starts. Once running, the
            // clear and the inserts go on regardless.
            return Task.Run(() =>
            {
                progress.NotifyProgress("Удаление ранее добавленных областей контроля");

                // Clear is called before the export is read, so it runs even when the export holds
                // no doorZone elements. In that case the table is left in whatever state Clear
                // leaves it.
                DoorZoneEntity.Clear((OracleConnection) connection);

                progress.NotifyProgress("Импорт областей контроля");

                using (var reader = _importContext.GetEntityReader(ExportEntityType.DoorZone))
                {
                    while (reader.Read())
                    {
                        if (reader.Name.Equals("doorZone"))
                        {
                            var doorZone = System.Xml.Linq.XElement.Load(reader.ReadSubtree());

                            try
                            {
                                DoorZoneEntity.Insert((OracleConnection) connection, doorZone);
                            }
                            catch (Exception e)
                            {
                                var info = (IXmlLineInfo) reader;
                                // Line and position come from the outer reader after the doorZone
                                // subtree was consumed.
                                throw new ImportException(e, ExportEntityType.DoorZone.ToString(), doorZone) {LineNumber = info.LineNumber, LinePosition = info.LinePosition};
                            }
                        }
                    }
                }
            }, token);
        }
    }
}
