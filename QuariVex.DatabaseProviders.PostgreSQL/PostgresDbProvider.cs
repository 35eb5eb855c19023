/*
 * Imports data into a PostgreSQL database by running named import handlers in a fixed order, and
 * supplies the queries and updates that such work needs. The constructor looks up each name in the
 * descriptor's ordered list against the handlers offered by the Postgres import parts. ImportAsync
 * then runs that list on one connection and gives each step a nested progress observer. Other
 * methods read and change driver instances, devices, permissions, scripts and profiles, and draw
 * ids from sequences. Each method that takes a DbConnection casts it to NpgsqlConnection, so any
 * other connection type throws InvalidCastException.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.AttributeFilters;
using Npgsql;
using NpgsqlTypes;
using VersionConverter.Common;
using VersionConverter.Common.Entities;

namespace QuariVex.DatabaseProviders.PostgreSQL
{
    public class PostgresDbProvider : IDatabaseProvider
    {
        /// <summary>
        /// The handlers in run order, each paired with the type name of the import part that
        /// supplied it. InitOperations fills it once and it is only read afterwards; ImportAsync
        /// works on a copy.
        /// </summary>
        private List<(string PartName, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> _operations;

        public Version RequiredDbVersion { get; } = new Version(2, 1, 13);
        public string Host { get; set; } = "localhost";
        public int Port { get; set; } = 5432;
        public string DatabaseName { get; set; } = "bastion";
        public string UserName { get; set; } = "pro_bastion";
        public string Password { get; set; }
        /// <summary>
        /// Counts the queued operations, so a name listed twice in the descriptor counts twice.
        /// </summary>
        public int OperationsCount { get; private set; }


        /// <summary>
        /// Autofac's MetadataFilter attribute restricts the parts to registrations whose metadata
        /// key DbProvider equals Postgres. The constructor throws if the descriptor names an
        /// operation that none of those parts handles.
        /// </summary>
        public PostgresDbProvider([MetadataFilter("DbProvider", "Postgres")] IEnumerable<IImportPart> parts, ImportOperationsDescriptor operationsDescriptor)
        {
            InitOperations(parts, operationsDescriptor);
        }


        /// <summary>
        /// Builds _operations in two passes. The first builds a name-to-handler map from all parts.
        /// The second drains the descriptor's name queue and resolves each name against that map.
        /// The map decides which handler serves a name; the queue decides the order and any
        /// repetition.
        /// </summary>
        private void InitOperations(IEnumerable<IImportPart> parts, ImportOperationsDescriptor operationsDescriptor)
        {
            #region Операции, согласно манифесту 

            var operations = new Dictionary<string, (string operationSource, Func<DbConnection, IProgressObserver, CancellationToken, Task> operationHandler)>();

            foreach (var part in parts)
            {
                var partName = part.GetType().Name;
                foreach (var (operationName, handler) in part.GetOperationsHandlers())
                {
                    // Indexer assignment is used instead of Add, so if two parts offer the same
                    // operation name, the part enumerated later replaces the earlier one rather
                    // than throwing.
                    operations[operationName] = (partName, handler);
                }
            }

            _operations = new List<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)>();

            // Example: a queue A, B, A with handlers for both yields three entries A, B, A. A
            // queue containing C with no handler throws on C, so the constructor fails and no
            // provider is created.
            var queue = operationsDescriptor.GetOperationsNamesQueue();
            while (queue.Count > 0)
            {
                var operationName = queue.Dequeue();
                if (!operations.TryGetValue(operationName, out var operationInfo))
                    throw new Exception($"Отсутствует обработчик операции импорта (операция: \"{operationName}\")");

                _operations.Add(operationInfo);
            }

            OperationsCount = _operations.Count;


            #endregion
        }


        /// <summary>
        /// Runs the handlers one after another, awaiting each before the next starts, all on the
        /// same connection. Each step gets its own NestedProgressObserver around the caller's
        /// observer with operationWeight, and its messages are prefixed with the supplying part's
        /// type name. If a handler throws or is cancelled, the exception propagates, FinallyNotify
        /// is not called for that step and the remaining steps do not run.
        /// </summary>
        public async Task ImportAsync(DbConnection connection, IProgressObserver progress, double operationWeight, CancellationToken token)
        {
            // Copying into a fresh queue leaves _operations intact, so ImportAsync can be called
            // again with the full list.
            var operationsQueue = new Queue<(string PartName, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)>(_operations);

            while (operationsQueue.Count > 0)
            {
                var nextOperation = operationsQueue.Dequeue();
                var handler = nextOperation.Handler;

                var nestedProgress = new NestedProgressObserver(progress, operationWeight)
                {
                    ProgressMessagePrefix = nextOperation.PartName
                };

                await handler(connection, nestedProgress, token);
                // Reached only after the handler's task completes without an exception.
                nestedProgress.FinallyNotify();
            }
        }


        #region Information functions:

        /// <summary>
        /// Builds the connection string from Host, Port, UserName, Password and DatabaseName as
        /// they are at call time. It returns an open connection that the caller then owns and must
        /// dispose.
        /// </summary>
        public async Task<DbConnection> GetConnectionAsync(CancellationToken token)
        {
            var npgsqlConnection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
            {
                Host = Host, Port = Port, Username = UserName, Password = Password, Database = DatabaseName
            }.ConnectionString);

            try
            {
                await npgsqlConnection.OpenAsync(token);
            }
            catch
            {
                // Disposing on a failed or cancelled open keeps the unopened connection from
                // leaking. The bare throw then rethrows the original exception with its stack
                // trace.
                npgsqlConnection.Dispose();
                throw;
            }

            return npgsqlConnection;
        }

        /// <summary>
        /// Returns the update_version of the db_history row with the latest update_date, because
        /// row_number over descending dates gives that row revision 1. If the table is empty the
        /// scalar is null and Version.Parse throws. The stored text must also parse as a Version,
        /// for example "2.1.13".
        /// </summary>
        public async Task<Version> GetDatabaseVersionAsync(DbConnection connection, CancellationToken token)
        {
            using (var cmd = new NpgsqlCommand(
                        @"select k.update_version
  from (select t.update_version as update_version,
               row_number() over(order by t.update_date desc) as revision
          from common.db_history as t) as k
 where k.revision = 1", (NpgsqlConnection) connection))
            {
                return Version.Parse((string) await cmd.ExecuteScalarAsync(token));
            }
        }

        /// <summary>The system server: the host with the lowest id, null when there is none.</summary>
        public async Task<HostInfo> GetSystemServerInfoAsync(DbConnection connection, CancellationToken token)
        {
            // The host id is returned as HostInfo.SocketId, which is the same driver_host_id value
            // that DriverInstance.Socket holds in GetDriverInstances.
            using (var command = new NpgsqlCommand("select driver_host_id, name from driver.hosts order by driver_host_id limit 1", (NpgsqlConnection) connection))
            using (var reader = await command.ExecuteReaderAsync(token))
            {
                return await reader.ReadAsync(token) ? new HostInfo { SocketId = reader.GetInt32(0), Name = reader.GetString(1) } : null;
            }
        }

        /// <summary>
        /// Each call advances driver.devices_device_id_seq, and PostgreSQL does not give the value
        /// back if the transaction rolls back, so ids can have gaps. nextval returns bigint, and
        /// Convert.ToInt32 throws OverflowException above Int32.MaxValue.
        /// </summary>
        public async Task<int> GetNextDeviceIdAsync(DbConnection connection, CancellationToken token)
        {
            using (var command = new NpgsqlCommand("select nextval('driver.devices_device_id_seq')", (NpgsqlConnection) connection))
            {
                return Convert.ToInt32(await command.ExecuteScalarAsync(token));
            }
        }

        /// <summary>
        /// Works like GetNextDeviceIdAsync, but for the instance sequence. InsertDriverInstance
        /// writes driver_instance_id explicitly from Din, so an id drawn here can serve as that
        /// value.
        /// </summary>
        public async Task<int> GetNextDriverInstanceIdAsync(DbConnection connection, CancellationToken token)
        {
            using (var command =
                        new NpgsqlCommand("select nextval('driver.instances_driver_instance_id_seq')", (NpgsqlConnection) connection))
            {
                return Convert.ToInt32(await command.ExecuteScalarAsync(token));
            }
        }

        /// <summary>
        /// Draws from the ops group sequence with the same gap and overflow behaviour as the other
        /// nextval calls.
        /// </summary>
        public async Task<int> GetNextOpsGroupIdAsync(DbConnection connection, CancellationToken token)
        {
            using (var command = new NpgsqlCommand("select nextval('driver.ops_groups_ops_group_id_seq')", (NpgsqlConnection) connection))
            {
                return Convert.ToInt32(await command.ExecuteScalarAsync(token));
            }
        }

        /// <summary>
        /// Looks up the staff profile type for a driver type id. If several rows match,
        /// ExecuteScalar returns the first row read, and the query has no ordering.
        /// </summary>
        public async Task<int> GetDriverProfileTypeAsync(DbConnection connection, int driverId, CancellationToken token)
        {
            using (var command = new NpgsqlCommand("select staff_profile_type_id from staff.profile_types where driver_type_id = :pDriverId", (NpgsqlConnection) connection))
            {
                command.Parameters.AddWithValue("pDriverId", driverId);
                var result = await command.ExecuteScalarAsync(token);
                // No matching profile type yields 0 rather than an exception.
                return result != null ? Convert.ToInt32(result) : 0;
            }
        }

        /// <summary>
        /// count(1) comes back as bigint, hence the cast to long. The result is true when at least
        /// one driver.types row has this id. This method runs synchronously, unlike the async
        /// lookups above.
        /// </summary>
        public bool CheckDriverTypeInstalled(DbConnection connection, int driverId)
        {
            using (var command = new NpgsqlCommand("select count(1) from driver.types where driver_type_id = :pDriverId", (NpgsqlConnection) connection))
            {
                command.Parameters.AddWithValue("pDriverId", NpgsqlDbType.Integer, driverId);
                return (long) command.ExecuteScalar() != 0;
            }
        }

        /// <summary>
        /// Returns every instance of the given driver type, with Din read from driver_instance_id
        /// and Socket from driver_host_id. DriverId is copied from the argument rather than read
        /// from the row. When there are no instances the result is an empty list, not null.
        /// </summary>
        public ICollection<DriverInstance> GetDriverInstances(DbConnection connection, int driverId)
        {
            using (var command = new NpgsqlCommand(@"select d.driver_instance_id, d.driver_host_id, d.name
        from driver.instances d
            where d.driver_type_id = :pDriverId", (NpgsqlConnection) connection))
            {
                command.Parameters.AddWithValue("pDriverId", NpgsqlDbType.Integer, driverId);
                using (var reader = command.ExecuteReader())
                {
                    var instances = new List<DriverInstance>();

                    // The HasRows check only shortens the path; the read loop would return the
                    // same empty list.
                    if (!reader.HasRows)
                        return instances;

                    while (reader.Read())
                    {
                        var instance = new DriverInstance
                        {
                            Din = reader.GetInt32(0),
                            Socket = reader.GetInt32(1),
                            Name = reader.GetString(2),
                            DriverId = driverId
                        };

                        instances.Add(instance);
                    }

                    return instances;
                }
            }
        }

        /// <summary>
        /// Fetches the instance's root device, the one with no parent. Returns null when there is
        /// none. If several roots exist, the first row read is returned, and the query has no
        /// ordering.
        /// </summary>
        public Device GetDriverLogicDevice(DbConnection connection, int din)
        {
            using (var command = new NpgsqlCommand(@"select s.device_id,
       s.address,
       s.active,
       s.parent_device_id,
       s.name,
       s.device_type_id,
       s.driver_instance_id,
       s.visible,
       s.specific_params
  from driver.devices s
 where s.driver_instance_id = :pDin
   and s.parent_device_id is null", (NpgsqlConnection) connection))
            {
                command.Parameters.AddWithValue("pDin", NpgsqlDbType.Integer, din);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.HasRows || !reader.Read())
                        return null;

                    // The select list above must keep the column order that ReadDeviceFull reads
                    // by index.
                    return ReadDeviceFull(reader);
                }
            }
        }

        /// <summary>
        /// Maps one row of the nine-column device select by ordinal: 0 device_id, 1 address, 2
        /// active, 3 parent_device_id, 4 name, 5 device_type_id, 6 driver_instance_id, 7 visible, 8
        /// specific_params. Only columns 3 and 8 are checked for NULL; a NULL in any other column
        /// makes the typed getter throw.
        /// </summary>
        private static Device ReadDeviceFull(NpgsqlDataReader reader)
        {
            var sdn = reader.GetInt32(0);
            var address = reader.GetInt32(1);
            var isActive = reader.GetBoolean(2);
            int? parent = null;
            if (!reader.IsDBNull(3))
                parent = reader.GetInt32(3);
            var name = reader.GetString(4);
            var deviceTypeId = reader.GetInt32(5);
            var driverInstanceId = reader.GetInt32(6);
            var isVisible = reader.GetBoolean(7);

            // DeviceNo carries driver_instance_id, the same field that UpdateDevice and
            // InsertDevice write back to that column.
            var device = new Device
            {
                Sdn = sdn,
                Address = address,
                IsActive = isActive,
                DeviceNo = driverInstanceId,
                DeviceType = deviceTypeId,
                Name = name,
                ParentId = parent,
                Visible = isVisible
            };

            // When specific_params is NULL, Load is skipped and SpecificParams stays as the Device
            // constructor left it.
            if (!reader.IsDBNull(8))
                device.SpecificParams.Load(reader.GetString(8));

            return device;
        }
        #endregion


        #region Modifications

        #region Devices

        /// <summary>
        /// Updates the row matching device.Sdn: address, active, visible, instance, parent and
        /// specific params. Name and device_type_id are left unchanged. If no row has that id,
        /// nothing changes and no error is raised.
        /// </summary>
        public void UpdateDevice(DbConnection connection, Device device)
        {
            using (var command = new NpgsqlCommand(@"update driver.devices as s
   set address            = :pAddress,
       active           = :pActive,
       visible          = :pVisible,
       driver_instance_id = :pDriverId,
       parent_device_id = :pParent,
       specific_params = :pSp
 where s.device_id = :pSdn", (NpgsqlConnection) connection))
            {
                command.Parameters.AddWithValue("pSdn", NpgsqlDbType.Integer, device.Sdn);
                command.Parameters.AddWithValue("pAddress", NpgsqlDbType.Integer, device.Address);
                command.Parameters.AddWithValue("pActive", NpgsqlDbType.Boolean, device.IsActive);
                command.Parameters.AddWithValue("pVisible", NpgsqlDbType.Boolean, device.Visible);
                command.Parameters.AddWithValue("pDriverId", NpgsqlDbType.Integer, device.DeviceNo);
                // A null ParentId must be sent as DBNull.Value. The cast to object gives both
                // branches of the conditional the same type.
                command.Parameters.AddWithValue("pParent", NpgsqlDbType.Integer, device.ParentId == null ? DBNull.Value : (object) device.ParentId);
                // The text from Save is sent typed as jsonb, so PostgreSQL parses it and rejects
                // anything that is not valid JSON.
                command.Parameters.AddWithValue("pSp", NpgsqlDbType.Jsonb, device.SpecificParams.Save());

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// device_id comes from device.Sdn rather than a column default, so the caller supplies the
        /// id, for example one drawn by GetNextDeviceIdAsync. Because the command runs with
        /// ExecuteNonQuery, the returned device_id is not read.
        /// </summary>
        public void InsertDevice(DbConnection connection, Device device)
        {
            using (var command =
                new NpgsqlCommand(@"insert into driver.devices (device_id, driver_instance_id, name, device_type_id, visible, address, active, parent_device_id, specific_params)
   values (:pSdn, :pDeviceNo, :pSubdevName, :pSubdevType, :pVisible, :pAddress, :pActive, :pParentId, :pSp) returning device_id", (NpgsqlConnection) connection))
            {
                command.Parameters.AddWithValue("pSdn", NpgsqlDbType.Integer, device.Sdn);
                command.Parameters.AddWithValue("pDeviceNo", NpgsqlDbType.Integer, device.DeviceNo);
                command.Parameters.AddWithValue("pSubdevName", NpgsqlDbType.Text, device.Name);
                command.Parameters.AddWithValue("pSubdevType", NpgsqlDbType.Integer, device.DeviceType);
                command.Parameters.AddWithValue("pVisible", NpgsqlDbType.Boolean, device.Visible);
                command.Parameters.AddWithValue("pAddress", NpgsqlDbType.Integer, device.Address);
                command.Parameters.AddWithValue("pActive", NpgsqlDbType.Boolean, device.IsActive);
                command.Parameters.AddWithValue("pParentId", NpgsqlDbType.Integer, device.ParentId == null ? DBNull.Value : (object) device.ParentId);
                command.Parameters.AddWithValue("pSp", NpgsqlDbType.Jsonb, device.SpecificParams.Save());

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds one row linking a device, an operator role and an action code. It is a plain
        /// insert, so calling it twice with the same values inserts two rows unless a table
        /// constraint rejects the second.
        /// </summary>
        public void SetPermissions(DbConnection connection, int sdn, int profile, int actionCode)
        {
            using (var command =
                new NpgsqlCommand(@"insert into operator.device_permissions (device_id, operator_role_id, action_code) values (:pSdn, :pProfileid, :pActionCode)", (NpgsqlConnection) connection))
            {
                command.Parameters.AddWithValue("pSdn", NpgsqlDbType.Integer, sdn);
                command.Parameters.AddWithValue("pProfileid", NpgsqlDbType.Integer, profile);
                command.Parameters.AddWithValue("pActionCode", NpgsqlDbType.Integer, actionCode);

                command.ExecuteNonQuery();
            }
        }

        #endregion


        #region Driver Instances
        /// <summary>
        /// Inserts the instance with its id, driver type, host and name all taken from the caller's
        /// object.
        /// </summary>
        public void InsertDriverInstance(DbConnection connection, DriverInstance driverInstance)
        {
            const string sqlQuery = @"insert into driver.instances
  (driver_instance_id, driver_type_id, driver_host_id, name)
values
  (:pDin, :pDriverTypeId, :pSocketId, :pName)";

            using (var command = new NpgsqlCommand(sqlQuery, (NpgsqlConnection) connection))
            {
                command.Parameters.AddWithValue("pDin", NpgsqlDbType.Integer, driverInstance.Din);
                command.Parameters.AddWithValue("pDriverTypeId", NpgsqlDbType.Integer, driverInstance.DriverId);
                command.Parameters.AddWithValue("pSocketId", NpgsqlDbType.Integer, driverInstance.Socket);
                command.Parameters.AddWithValue("pName", NpgsqlDbType.Text, driverInstance.Name);
                command.ExecuteNonQuery();
            }
        }
        #endregion


        #region Scripts

        /// <summary>
        /// Moves a driver instance's actions and triggers over to a new driver type. The two checks
        /// run first and delete rows whose action or message type has no counterpart in the new
        /// driver; only then are the remaining rows repointed. Without this order, the update
        /// subqueries in TransferActions and TransferTriggers would find no match for those rows
        /// and set their type column to NULL.
        /// </summary>
        public void TransferScripts(DbConnection connection, int newDriverDin, int newDriverId)
        {
            var npgsqlConnection = (NpgsqlConnection) connection;
            // The connection is cast once here, and the private helpers take NpgsqlConnection
            // directly.
            CheckActions(npgsqlConnection, newDriverDin, newDriverId);
            CheckTriggers(npgsqlConnection, newDriverDin, newDriverId);

            var devicesWithActions = GetDevicesWithScripts(npgsqlConnection, newDriverDin);
            if (devicesWithActions.Count != 0)
                TransferActions(npgsqlConnection, devicesWithActions, newDriverId);

            var devicesWithTriggers = GetDevicesWithTriggers(npgsqlConnection, newDriverDin);
            if (devicesWithTriggers?.Count != 0)
                TransferTriggers(npgsqlConnection, devicesWithTriggers, newDriverId);
        }


        /// <summary>
        /// Collects action type ids, keeps those with no equivalent in the new driver, and deletes
        /// this instance's actions that use them. Two types are equivalent when they share
        /// device_type_id and code and the candidate belongs to newDriverId. For example, an old
        /// type of device type 5 matches a new-driver type of device type 5 with the same code; if
        /// no such type exists, the old id goes on the delete list.
        /// </summary>
        private static void CheckActions(NpgsqlConnection connection, int din, int newDriverId)
        {
            var unmatchedActionTypeIds = new List<int>();
            var actionTypeIds = new List<int>();

            #region Выбираем все действия для набора КТС

            using (var command =
                new NpgsqlCommand(@"SELECT distinct  sa.action_type_id
FROM script.actions sa 
LEFT JOIN driver.devices AS dev 
ON dev.device_id = sa.target_device_id and dev.driver_instance_id = :pDin", connection))
            {
                command.Parameters.AddWithValue("pDin", NpgsqlDbType.Integer, din);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var actionTypeId = reader.GetInt32(0);
                        actionTypeIds.Add(actionTypeId);
                    }
                }
            }

            #endregion

            #region Для каждого экземпляра драйвера - проверяем наличие тип действия в базе

            // With no action type ids, both the lookup and the delete are skipped.
            if (actionTypeIds.Count != 0)
            {
                using (var command =
                    new NpgsqlCommand(@"select mnew.action_type_id
          from driver.action_types as mnew,(select  device_type_id dt, code mc from driver.action_types as mold where mold.action_type_id = :pActId) as temp
            where mnew.device_type_id = dt
              and mnew.code = mc
              and mnew.driver_type_id = :pNewDriverId", connection))
                {
                    command.Parameters.AddWithValue("pNewDriverId", NpgsqlDbType.Integer, newDriverId);
                    // One command is reused for every type by changing only the parameter value.
                    // Each reader is disposed before the next execution, because a connection can
                    // have only one open reader.
                    var actionTypeIdParameter = command.Parameters.Add("pActId", NpgsqlDbType.Integer);
                    foreach (var actionTypeId in actionTypeIds)
                    {
                        actionTypeIdParameter.Value = actionTypeId;
                        using (var reader = command.ExecuteReader())
                        {
                            // Any returned row counts as a match; only an empty result marks the
                            // type as unmatched.
                            if (!reader.Read())
                            {
                                #region Если загружаемый драйвер не поддерживает действия, заведенные в базе, то запоминаем список идентификаторов для удаления

                                unmatchedActionTypeIds.Add(actionTypeId);

                                #endregion
                            }
                        }
                    }
                }

                #endregion

                #region Эти действия удаляем. 

                if (unmatchedActionTypeIds.Count > 0)
                {
                    // The USING join limits the delete to actions whose target device belongs to
                    // instance din, so actions of the same type on other instances stay.
                    using (var command =
                        new NpgsqlCommand(@"delete from script.actions as sact USING driver.devices as d
                    where sact.action_type_id = :pMsgID and d.device_id = sact.target_device_id and d.driver_instance_id = :pDin", connection))
                    {
                        command.Parameters.AddWithValue("pDin", NpgsqlDbType.Integer, din);
                        var actionTypeIdParameter = command.Parameters.Add("pMsgID", NpgsqlDbType.Integer);
                        foreach (var actionTypeId in unmatchedActionTypeIds)
                        {
                            actionTypeIdParameter.Value = actionTypeId;
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Follows the same steps as CheckActions for message triggers. Each message type id is
        /// matched by device_type_id and code against the new driver's message types. Triggers on
        /// this instance's devices whose type has no match are deleted.
        /// </summary>
        private static void CheckTriggers(NpgsqlConnection connection, int din, int newDriverId)
        {
            #region Триггеры

            var unmatchedMessageTypeIds = new List<int>();
            var messageTypeIds = new List<int>();

            #region Выбираем все триггеры для набора КТС

            using (var command =
                new NpgsqlCommand(@"SELECT distinct  mt.driver_message_type_id
FROM script.device_message_triggers mt 
LEFT JOIN driver.devices AS dev 
ON dev.device_id = mt.device_id and dev.driver_instance_id = :pDin", connection))
            {
                command.Parameters.AddWithValue("pDin", NpgsqlDbType.Integer, din);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var messageTypeId = reader.GetInt32(0);
                        messageTypeIds.Add(messageTypeId);
                    }
                }
            }

            #endregion

            #region Для каждого экземпляра драйвера - проверяем наличие триггера в базе

            if (messageTypeIds.Count != 0)
            {
                using (var command =
                    new NpgsqlCommand(@"select mnew.message_type_id
          from driver.message_types as mnew,(select  device_type_id dt, code mc from driver.message_types as mold where mold.message_type_id = :pId) as temp
            where mnew.device_type_id = dt
              and mnew.code = mc
              and mnew.driver_type_id = :pNewDriverId", connection))
                {
                    command.Parameters.AddWithValue("pNewDriverId", NpgsqlDbType.Integer, newDriverId);
                    var messageTypeIdParameter = command.Parameters.Add("pId", NpgsqlDbType.Integer);
                    foreach (var messageTypeId in messageTypeIds)
                    {
                        messageTypeIdParameter.Value = messageTypeId;
                        using (var reader = command.ExecuteReader())
                        {
                            // An empty lookup result puts the message type on the delete list.
                            if (!reader.Read())
                            {
                                #region Если загружаемый драйвер не поддерживает триггер, заведенный в базе, то запоминаем список идентификаторов для удаления

                                unmatchedMessageTypeIds.Add(messageTypeId);

                                #endregion
                            }
                        }
                    }
                }

                #endregion

                #region Эти триггеры удаляем. 

                if (unmatchedMessageTypeIds.Count > 0)
                {
                    using (var command =
                        new NpgsqlCommand(@"delete from script.device_message_triggers as mt USING driver.devices as d
                    where mt.driver_message_type_id = :pMsgID and d.device_id = mt.device_id and d.driver_instance_id = :pDin", connection))
                    {
                        command.Parameters.AddWithValue("pDin", NpgsqlDbType.Integer, din);
                        var messageTypeIdParameter = command.Parameters.Add("pMsgID", NpgsqlDbType.Integer);
                        foreach (var messageTypeId in unmatchedMessageTypeIds)
                        {
                            messageTypeIdParameter.Value = messageTypeId;
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }

            #endregion

            #endregion
        }

        /// <summary>
        /// Lists the distinct devices of instance driverDin that are the target of at least one
        /// action; the inner join on driver.devices does the filtering.
        /// </summary>
        private static List<int> GetDevicesWithScripts(NpgsqlConnection connection, int driverDin)
        {
            var deviceIds = new List<int>();

            using (var command =
                new NpgsqlCommand(@"select distinct sc.target_device_id
  from script.actions as sc, driver.devices as s
 where s.device_id = sc.target_device_id
   and s.driver_instance_id = :pDin", connection))
            {
                command.Parameters.AddWithValue("pDin", NpgsqlDbType.Integer, driverDin);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var sdn = reader.GetInt32(0);
                        deviceIds.Add(sdn);
                    }
                }
            }

            return deviceIds;
        }

        /// <summary>
        /// For each device, replaces every action's action_type_id with the new driver's type that
        /// has the same device_type_id and code. It issues one UPDATE per device through a single
        /// reused command, and an empty collection returns at once.
        /// </summary>
        private static void TransferActions(NpgsqlConnection connection, IReadOnlyCollection<int> devicesSdn, int newDriverId)
        {
            if (devicesSdn?.Count == 0)
                return;

            using (var command =
                new NpgsqlCommand(@"update script.actions as sc
   set action_type_id =
       (select snew.action_type_id
          from driver.action_types snew, driver.action_types sold
         where snew.device_type_id = sold.device_type_id
           and snew.code = sold.code
           and sold.action_type_id = sc.action_type_id
           and snew.driver_type_id = :pNewDriverId)
 where sc.target_device_id = :pSdn", connection))
            {
                command.Parameters.AddWithValue("pNewDriverId", NpgsqlDbType.Integer, newDriverId);
                var sdnParameter = command.Parameters.Add("pSdn", NpgsqlDbType.Integer);
                foreach (var sdn in devicesSdn)
                {
                    sdnParameter.Value = sdn;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Lists the distinct devices of instance driverDin that have at least one message trigger,
        /// filtered by the same kind of join as GetDevicesWithScripts.
        /// </summary>
        private static List<int> GetDevicesWithTriggers(NpgsqlConnection connection, int driverDin)
        {
            var deviceIds = new List<int>();

            using (var command =
                new NpgsqlCommand(@"select distinct mt.device_id
  from script.device_message_triggers mt, driver.devices s
 where s.device_id = mt.device_id
   and s.driver_instance_id = :pDin", connection))
            {
                command.Parameters.AddWithValue("pDin", NpgsqlDbType.Integer, driverDin);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var sdn = reader.GetInt32(0);
                        deviceIds.Add(sdn);
                    }
                }
            }

            return deviceIds;
        }

        /// <summary>
        /// Repoints each listed device's triggers to the new driver's message type with the same
        /// device_type_id and code, issuing one UPDATE per device.
        /// </summary>
        private static void TransferTriggers(NpgsqlConnection connection, IReadOnlyCollection<int> devicesSdn, int newDriverId)
        {
            if (devicesSdn?.Count == 0)
                return;

            using (var command =
                new NpgsqlCommand(@"update script.device_message_triggers as mt
   set driver_message_type_id =
       (select mnew.message_type_id
          from driver.message_types as mnew, driver.message_types as mold
         where mnew.device_type_id = mold.device_type_id
           and mnew.code = mold.code
           and mold.message_type_id = mt.driver_message_type_id
           and mnew.driver_type_id = :pNewDriverId)
 where mt.device_id = :pSdn", connection))
            {
                command.Parameters.AddWithValue("pNewDriverId", NpgsqlDbType.Integer, newDriverId);
                var sdnParameter = command.Parameters.Add("pSdn", NpgsqlDbType.Integer);
                foreach (var sdn in devicesSdn)
                {
                    sdnParameter.Value = sdn;
                    command.ExecuteNonQuery();
                }
            }
        }

        #endregion


        #region Messages

        /// <summary>
        /// Returns all message profiles ordered by ascending priority, with a NULL name read as an
        /// empty string. The read runs synchronously inside Task.Run, so the token can only prevent
        /// the work if it is cancelled before the task starts.
        /// </summary>
        public async Task<IEnumerable<MessageProfile>> GetMessageProfilesAsync(DbConnection connection, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                var list = new List<MessageProfile>();
                using (var command =
                    new NpgsqlCommand(@"select priority,
       name,
       font_color,
       back_color,
       sound_repeat,
       message_profile_id
  from driver.message_profiles
 order by priority", (NpgsqlConnection) connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var profile = new MessageProfile
                            {
                                Priority = reader.GetInt32(0),
                                Name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                FontColor = reader.GetInt32(2),
                                BackColor = reader.GetInt32(3),
                                SoundRepeat = reader.GetInt32(4),
                                Id = reader.GetInt32(5)
                            };

                            list.Add(profile);
                        }
                    }
                }

                return list;
            }, token);
        }

        /// <summary>
        /// Finds a profile of the given type whose name equals profileName ignoring case, because
        /// lower is applied to both sides; "Admin" and "ADMIN" match. Returns null when nothing
        /// matches. With several matches, the first row read is returned.
        /// </summary>
        public async Task<int?> GetExistedProfileIdAsync(DbConnection connection, int profileTypeId, string profileName, CancellationToken token)
        {
            using (var command =
                new NpgsqlCommand(
                    @"select staff_profile_id
  from staff.profiles
 where staff_profile_type_id = :pProfileTypeId
   and lower(name) = lower(:pName)", (NpgsqlConnection) connection))
            {
                command.Parameters.AddWithValue("pProfileTypeId", NpgsqlDbType.Integer, profileTypeId);
                command.Parameters.AddWithValue("pName", NpgsqlDbType.Text, profileName);
                var result = await command.ExecuteScalarAsync(token);
                return result != null ? Convert.ToInt32(result) : (int?) null;
            }
        }

        /// <summary>
        /// Draws the next staff profile id from its sequence, with the same gap and Int32 overflow
        /// behaviour as GetNextDeviceIdAsync.
        /// </summary>
        public async Task<int> GetNextProfileIdAsync(DbConnection connection, CancellationToken token)
        {
            using (var command =
                new NpgsqlCommand("select nextval('staff.profiles_staff_profile_id_seq')", (NpgsqlConnection) connection))
            {
                return Convert.ToInt32(await command.ExecuteScalarAsync(token));
            }
        }

        #endregion

        #region Operators

        /// <summary>
        /// Formats the current connection settings as command-line options, inserting each value
        /// as-is without quoting. With the default settings the string starts with
        /// --user=pro_bastion and ends with --dataBase=bastion --host=localhost --port=5432.
        /// </summary>
        public string GetArgumentsForDriverTypeUpdater()
        {
            return $"--user={UserName} --password={Password} --dataBase={DatabaseName} --host={Host} " + $"--port={Port}";
        }
        #endregion
        #endregion
    }
}
