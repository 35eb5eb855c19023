/*
 * Imports workstation hosts and pass-return trigger settings from XML export readers into
 * PostgreSQL driver and script tables. It then moves instances bound to host id 0 onto a newly
 * created host. HostPart exposes three named async handlers. Each one streams elements from an
 * import-context reader and writes rows with Npgsql commands inside Task.Run. Any failure is
 * rethrown as ImportException, carrying the failing element and the reader's line position. The
 * handlers share _maxSocketId: ImportHosts records the largest socketId it reads, and FixLocalHost
 * takes the next value, so FixLocalHost picks an unused id only if ImportHosts has already run on
 * the same instance.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Npgsql;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Drivers
{
    public class HostPart : IImportPart
    {
        private readonly IImportContext _importContext;
        /// <summary>
        /// Largest socketId read so far, starting at 0; for workstations with socket ids 3, 7 and 5
        /// it ends at 7, and with no workstations it stays 0.
        /// </summary>
        private int _maxSocketId;

        public HostPart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        /// <summary>
        /// Yields name/handler pairs lazily, in the order ImportHosts, ImportPassReturn,
        /// FixLocalHost.
        /// </summary>
        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken,
            Task> Handler)> GetOperationsHandlers()
        {
            yield return ("ImportHosts", ImportHostsAsync);
            yield return ("ImportPassReturn",
                         ImportPassReturnAsync);
            yield return ("FixLocalHost", FixLocalHostAsync);
        }

        private async Task FixLocalHostAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Обновление имени локального компьютера");
            await Task.Run(() =>
            {
                // The placeholder host row is inserted only when some instance uses host 0, so the
                // new id already exists in driver.hosts when instances are moved to it; host 0 is
                // deleted only after the update has repointed every instance that used it.
                using (var command = new NpgsqlCommand(
                    @"insert into driver.hosts
  (driver_host_id, name)
select :pSocketId, 'OLD_LOCALHOST'
 where exists (select 1 from driver.instances where driver_host_id = 0);
update driver.instances set driver_host_id = :pSocketId where driver_host_id = 0;
delete from driver.hosts where driver_host_id = 0;", (NpgsqlConnection) connection))
                {
                    // The pre-increment changes the shared field, so each call consumes a fresh
                    // id: after a max socketId of 7 the first call uses 8 and a second call would
                    // use 9.
                    command.Parameters.AddWithValue("pSocketId", NpgsqlTypes.NpgsqlDbType.Integer, ++_maxSocketId);
                    command.ExecuteNonQuery();
                }
            }, token);
        }

        private async Task ImportPassReturnAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт настроек возврата пропусков");
            await Task.Run(() =>
            {
                using (var reader = _importContext.GetEntityReader(ExportEntityType.PassReturnSettings))
                {
                    while (reader.Read())
                    {
                        // Only insertTrigger elements are imported; any other node the reader
                        // stops on is ignored.
                        switch (reader.Name)
                        {
                            case "insertTrigger":
                                // Loading the subtree consumes the whole element, so the outer
                                // Read continues after it instead of revisiting its children.
                                var triggerElement = XElement.Load(reader.ReadSubtree());
                                try
                                {
                                    int triggerId;
                                    using (var command =
                                        new NpgsqlCommand(@"insert into script.triggers
  (script_device_id, type)
values
  (:pScNo, :pTriggerType) returning trigger_id", (NpgsqlConnection) connection))
                                    {
                                        command.Parameters.AddWithValue("pScNo",
                                            NpgsqlTypes.NpgsqlDbType.Integer, XmlHelper.GetInt(triggerElement, "scNo"));
                                        // Every imported trigger is stored with type 0.
                                        command.Parameters.AddWithValue("pTriggerType",
                                            NpgsqlTypes.NpgsqlDbType.Integer, 0);

                                        // The id produced by the RETURNING clause links the device
                                        // message trigger inserted next to this trigger.
                                        triggerId = (int) command.ExecuteScalar();
                                    }

                                    // The insert-select adds a row only for message types that
                                    // match the driver id, message code and the device type of
                                    // device sdn; if nothing matches, no row is inserted and the
                                    // trigger row still remains.
                                    using (var command =
                                        new NpgsqlCommand(@"insert into script.device_message_triggers
  (trigger_id, device_id, driver_message_type_id, parameters)
  select :pTriggerId, :pSdn, mt.message_type_id, :pParamValue
    from driver.message_types mt
   where mt.driver_type_id = :pDriverId
     and mt.code = :pMsgCode
     and mt.device_type_id in
         (select s.device_type_id from driver.devices s where s.device_id = :pSdn)", (NpgsqlConnection) connection))
                                    {
                                        command.Parameters.AddWithValue("pTriggerId", NpgsqlTypes.NpgsqlDbType.Integer,
                                            triggerId);
                                        command.Parameters.AddWithValue("pSdn", NpgsqlTypes.NpgsqlDbType.Integer,
                                            XmlHelper.GetInt(triggerElement, "sdn"));
                                        command.Parameters.AddWithValue("pParamValue", NpgsqlTypes.NpgsqlDbType.Varchar,
                                            XmlHelper.GetString(triggerElement, "paramValue"));
                                        command.Parameters.AddWithValue("pDriverId", NpgsqlTypes.NpgsqlDbType.Integer,
                                            XmlHelper.GetInt(triggerElement, "driverId"));
                                        command.Parameters.AddWithValue("pMsgCode", NpgsqlTypes.NpgsqlDbType.Integer,
                                            XmlHelper.GetInt(triggerElement, "msgCode"));
                                        command.ExecuteNonQuery();
                                    }
                                }
                                catch (Exception e)
                                {
                                    // The position reported is wherever the reader stands when the
                                    // error is caught, which is after the loaded element.
                                    var li = (IXmlLineInfo) reader;
                                    throw new ImportException(e, ExportEntityType.PassReturnSettings.ToString(), triggerElement)
                                    {
                                        LineNumber = li.LineNumber, LinePosition = li.LinePosition
                                    };
                                }

                                break;
                        }
                    }
                }
            }, token);
        }

        /// <summary>
        /// Maps a workstation element to driver.hosts, storing its socketId as driver_host_id and
        /// its name as a varchar.
        /// </summary>
        private static readonly PostgresDbEntity NetEntity = new PostgresDbEntity("workstation", "driver.hosts",
            new PostgresDbEntity.Field("socketId", "driver_host_id", NpgsqlTypes.NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("name", NpgsqlTypes.NpgsqlDbType.Varchar)
        );


        private async Task ImportHostsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт рабочих станций");
            await Task.Run(() =>
            {
                using (var reader = _importContext.GetEntityReader(ExportEntityType.NetbusController))
                {
                    while (reader.Read())
                    {
                        // Skips every node whose name is not workstation, including nodes with
                        // other names inside the export.
                        if (!reader.Name.Equals("workstation"))
                            continue;

                        var workstationElement = XElement.Load(reader.ReadSubtree());
                        var socketId = XmlHelper.GetInt(workstationElement, "socketId");
                        // The maximum is updated before the insert, so the socketId is counted
                        // even if that insert then throws.
                        _maxSocketId = Math.Max(_maxSocketId, socketId);

                        try
                        {
                            // Each host is inserted with the socketId from the export unchanged,
                            // which is why FixLocalHost needs the maximum to avoid reusing an id.
                            NetEntity.Insert((NpgsqlConnection) connection, workstationElement);
                        }
                        catch (Exception e)
                        {
                            var li = (IXmlLineInfo) reader;
                            throw new ImportException(e, ExportEntityType.NetbusController.ToString(), workstationElement)
                            {
                                LineNumber = li.LineNumber, LinePosition = li.LinePosition
                            };
                        }
                    }
                }
            }, token);
        }
    }
}
