/*
 * Implements the Oracle database provider for an import: it opens Oracle connections, reads the
 * schema version and server info, allocates ids from sequences, reads and writes devices, driver
 * instances and permissions, and moves scripts and triggers from one set of subdevices to another
 * driver. The constructor builds an ordered list of import handlers from the injected parts and
 * the descriptor's queue of operation names. ImportAsync later runs that list in sequence on a
 * single connection, with nested progress reporting. Query methods take a connection from the
 * caller, cast it to OracleConnection, and never open or dispose it. Most async methods wrap
 * blocking ADO.NET calls in Task.Run.
 */
using Autofac.Features.AttributeFilters;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VersionConverter.Common;
using VersionConverter.Common.Entities;

namespace QuariVex.DatabaseProviders.Oracle
{
    using SubOperation = ValueTuple<string, Func<DbConnection, IProgressObserver, CancellationToken, Task>>;

    /// <summary>
    /// Oracle implementation of IDatabaseProvider. An instance holds the connection settings and
    /// the handler list fixed at construction, so the same operation order is replayed on every
    /// ImportAsync call.
    /// </summary>
    public class OracleDbProvider : IDatabaseProvider
    {
        /// <summary>
        /// Handlers in execution order, each paired with the type name of the part that supplied
        /// it. InitOperations fills it once, and after that it is only read.
        /// </summary>
        private List<SubOperation> _operations;

        /// <summary> Требуемая версия БД </summary>
        public Version RequiredDbVersion { get; } = new Version(2, 1, 9);

        /// <summary> IP-адрес или доменное имя Oracle сервера </summary>
        public string Host { get; set; } = "localhost";

        /// <summary> Порт, прослушиваемый сервером </summary>
        public int Port { get; set; } = 1521;

        /// <summary> Сервис Oracle </summary>
        public string ServiceName { get; set; } = "XE";

        /// <summary> Логин Oracle </summary>
        public string UserName { get; set; } = "PRO_BASTION";

        /// <summary> Пароль Oracle </summary>
        public string Password { get; set; }

        /// <summary> Количество операций </summary>
        public int OperationsCount { get; private set; }

        /// <summary>
        /// Autofac's MetadataFilter injects only the IImportPart registrations whose "DbProvider"
        /// metadata equals "Oracle". Construction throws if the descriptor names an operation that
        /// none of these parts handles.
        /// </summary>
        public OracleDbProvider([MetadataFilter("DbProvider", "Oracle")] IEnumerable<IImportPart> parts, ImportOperationsDescriptor operationsDescriptor)
        {
            // Runs at construction, so a missing handler is detected before any connection is
            // opened.
            InitOperations(parts, operationsDescriptor);
        }

        /// <summary>
        /// Works in two phases: first it maps every operation name exposed by the parts to its
        /// handler, then it walks the descriptor's queue and looks each name up in that map to fix
        /// the execution order.
        /// </summary>
        private void InitOperations(IEnumerable<IImportPart> parts, ImportOperationsDescriptor operationsDescriptor)
        {
            // When two parts expose the same operation name, the later part in enumeration order
            // overwrites the earlier entry, so the last one wins.
            var operations = new Dictionary<string, SubOperation>();
            foreach (var part in parts)
            {
                // The part's runtime type name becomes the progress message prefix in ImportAsync.
                var partName = part.GetType().Name;
                foreach (var (name, handler) in part.GetOperationsHandlers())
                {
                    operations[name] = (partName, handler);
                }
            }

            _operations = new List<SubOperation>();
            // The descriptor's queue decides the order, not the parts. For example, a queue of
            // "B","A" runs B's handler before A's whichever part supplies them, and a name queued
            // twice is added twice and runs twice.
            var operationsNames = operationsDescriptor.GetOperationsNamesQueue();
            while (operationsNames.Count > 0)
            {
                var operationName = operationsNames.Dequeue();
                // An unknown name aborts construction with an exception instead of silently
                // skipping a step.
                if (!operations.TryGetValue(operationName, out var operationInfo))
                {
                    throw new Exception($"Отсутствует обработчик операции импорта (операция: \"{operationName}\")");
                }
                _operations.Add(operationInfo);
            }

            // Equals the number of handlers ImportAsync will run, repeats included.
            OperationsCount = _operations.Count;
        }

        /// <summary>
        /// Runs the handlers one after another on the same connection, each one awaited before the
        /// next starts. Every step gets its own NestedProgressObserver built with the same
        /// operationWeight and prefixed with the part name. If a handler throws, the exception
        /// propagates, FinallyNotify is skipped for that step and the remaining handlers do not
        /// run.
        /// </summary>
        public async Task ImportAsync(DbConnection connection, IProgressObserver progress, double operationWeight, CancellationToken token)
        {
            // The handlers are copied into a new queue, so dequeuing leaves _operations intact for
            // later imports.
            var operationsQueue = new Queue<SubOperation>(_operations);

            while (operationsQueue.Count > 0)
            {
                var (partName, handler)  = operationsQueue.Dequeue();
                var nestedProgress = new NestedProgressObserver(progress, operationWeight)
                {
                    ProgressMessagePrefix = partName,
                };

                await handler(connection, nestedProgress, token);
                
                // Final notification for this step. It is reached only when the handler completed
                // without throwing.
                nestedProgress.FinallyNotify();
            }
        }

        /// <summary> Получение соединения с Oracle </summary>
        /// <param name="token"> Токен отмены </param>
        /// <returns> Соединение с Oracle </returns>
        public async Task<DbConnection> GetConnectionAsync(CancellationToken token)
        {
            // The token only keeps the work from starting. Once Open is running, cancelling does
            // not interrupt it.
            return await Task.Run(() =>
            {
                // The data source uses Oracle's host:port/service form; with the defaults it
                // becomes localhost:1521/XE. Pooling is off, so each call opens its own physical
                // session, and disposing the connection closes that session.
                var builder = new OracleConnectionStringBuilder
                {
                    DataSource = $"{Host}:{Port}/{ServiceName}",
                    UserID = UserName,
                    Password = Password,
                    ValidateConnection = true,
                    SelfTuning = false,
                    Pooling = false
                };

                var connection = new OracleConnection(builder.ConnectionString);

                // On success the caller owns the returned connection and must dispose it.
                try
                {
                    connection.Open();
                }
                catch
                {
                    // A connection that failed to open is disposed here, and the bare throw
                    // rethrows the original exception with its stack intact.
                    connection.Dispose();
                    throw;
                }
                return connection;
            }, token);
        }

        /// <summary> Получение версии БД Oracle </summary>
        /// <param name="connection"> Соединение с БД </param>
        /// <param name="token"> Токен отмены </param>
        /// <returns> Версия БД </returns>
        public Task<Version> GetDatabaseVersionAsync(DbConnection connection, CancellationToken token)
        {
            // The query takes the newest db_history row for product BASTION, matched
            // case-insensitively. Rows are ordered by updatedate descending, and a tie goes to the
            // higher id, so two rows with the same date return the version of the later id.
            return Task.Run(() =>
            {
                using (var command =
                    new OracleCommand(
    @"select q.version
  from (select h.version,
               row_number() over(order by updatedate desc, id desc) as num
          from db_history h
         where upper(productname) = upper('BASTION')) q
 where q.num = 1",
                        (OracleConnection)connection))
                {
                    // If no row matches, ExecuteScalar returns null and Version.Parse throws. A
                    // text that does not parse as a version, in the form of RequiredDbVersion
                    // 2.1.9, throws as well.
                    return Version.Parse((string)command.ExecuteScalar());
                }
            }, token);
        }

        /// <summary> Проверка того, что АПК "Бастион-2" был запущен на схеме до импорта </summary>
        /// <param name="connection">Соединение с сервером БД</param>
        /// <param name="token">Токен отмены</param>
        /// <returns> Задача </returns>
        public async Task CheckStateAsync(DbConnection connection, CancellationToken token)
        {
            // The only check is whether GetSystemServerInfoAsync finds any row in NET. An empty
            // table means the schema has not yet been prepared by running the system on it, so
            // this throws.
            if (await GetSystemServerInfoAsync(connection, token) == null)
            {
                throw new Exception("Не найдена информация о сервере системы. До импорта данных необходимо один раз запустить АПК \"Бастион-2\" на выбранной схеме для её подготовки");
            }
        }

        /// <summary> Получение информации о сервере системы </summary>
        /// <param name="connection">Соединение с сервером БД</param>
        /// <param name="token">Токен отмены</param>
        /// <returns> Информация о сервере системы </returns>
        public Task<HostInfo> GetSystemServerInfoAsync(DbConnection connection, CancellationToken token)
        {
            return Task.Run(() =>
            {
                // Rows are ordered by SOCKETPORT, so when there are several the one with the
                // lowest port is returned: ports 3 and 1 give port 1.
                using (var command = new OracleCommand("SELECT SOCKETPORT, COMPNAME FROM NET ORDER BY SOCKETPORT", (OracleConnection)connection))
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        // Null signals an empty NET table, and CheckStateAsync turns it into an
                        // error.
                        return null;
                    }

                    return new HostInfo
                    {
                        SocketId = reader.GetInt32(0),
                        Name = reader.GetString(1)
                    };
                }
            }, token);
        }

        #region Generation

        /// <summary> Получение Id последовательности подустройств </summary>
        /// <param name="connection"> Соединение с БД </param>
        /// <param name="token"> Токен отмены </param>
        /// <returns> Id для устройства </returns>
        public Task<int> GetNextDeviceIdAsync(DbConnection connection, CancellationToken token)
        {
            return Task.Run(() =>
            {
                // Allocates from SQ_SUBDEVID. NEXTVAL advances the sequence on every call, so each
                // call consumes a value even if the caller never uses it. Convert.ToInt32 turns
                // the Oracle NUMBER into an int.
                using (var command = new OracleCommand("SELECT SQ_SUBDEVID.NEXTVAL FROM DUAL", (OracleConnection)connection))
                {
                    return Convert.ToInt32(command.ExecuteScalar());
                }
            }, token);
        }

        /// <summary> Получение id устройства, который является драйвером из последовательности </summary>
        /// <param name="connection"> Соединение с БД </param>
        /// <param name="token"> Токен отмены </param>
        /// <returns> Id для устройства, которое является драйвером </returns>
        public Task<int> GetNextDriverInstanceIdAsync(DbConnection connection, CancellationToken token)
        {
            return Task.Run(() =>
            {
                // Allocates from SQ_DEVICES. Like the other sequence reads, each call permanently
                // consumes one value.
                using (var command = new OracleCommand("SELECT SQ_DEVICES.NEXTVAL FROM DUAL", (OracleConnection)connection))
                {
                    return Convert.ToInt32(command.ExecuteScalar());
                }
            }, token);
        }

        /// <summary> Получение id профиля из последовательности </summary>
        /// <param name="connection"> Соединение с БД </param>
        /// <param name="token"> Токен отмены </param>
        /// <returns> Профиль </returns>
        public Task<int> GetNextOpsGroupIdAsync(DbConnection connection, CancellationToken token)
        {
            return Task.Run(() =>
            {
                // Allocates from SQ_OPSGROUP, one value consumed per call.
                using (var command = new OracleCommand("SELECT SQ_OPSGROUP.NEXTVAL FROM DUAL", (OracleConnection)connection))
                {
                    return Convert.ToInt32(command.ExecuteScalar());
                }
            }, token);
        }

        #endregion

        #region Instances

        /// <summary> Получение типа профиля драйвера </summary>
        /// <param name="connection"> Соединение с БД </param>
        /// <param name="driverId"> Id драйвера </param>
        /// <param name="token"> Токен отмены </param>
        /// <returns> id типа профиля драйвера </returns>
        public Task<int> GetDriverProfileTypeAsync(DbConnection connection, int driverId, CancellationToken token)
        {
            return Task.Run(() =>
            {
                using (var command =
                    new OracleCommand("SELECT PT_ID FROM PROFILE_TYPE WHERE PT_DRIVERID = :pDriverId", (OracleConnection)connection) { BindByName = true })
                {
                    command.Parameters.Add("pDriverId", OracleDbType.Int32, driverId, ParameterDirection.Input);
                    // ExecuteScalar takes the first column of the first row. If no profile type
                    // matches the driver, it returns null, and Convert.ToInt32 then yields 0. If
                    // several match, whichever row Oracle returns first is used.
                    return Convert.ToInt32(command.ExecuteScalar());
                }
            }, token);
        }

        /// <summary> Проверка установленного типа драйвера на сервере </summary>
        /// <param name="connection"> Соединение с БД </param>
        /// <param name="driverId"> id Драйвера </param>
        /// <returns> True (Тип драйвера установлен), иначе - false </returns>
        public bool CheckDriverTypeInstalled(DbConnection connection, int driverId)
        {
            // Runs synchronously, without Task.Run, on the caller's thread.
            using (var command =
                new OracleCommand("SELECT COUNT(1) FROM DRIVERS WHERE DRIVERNO = :pDriverId", (OracleConnection)connection) { BindByName = true })
            {
                command.Parameters.Add("pDriverId", OracleDbType.Int32, driverId, ParameterDirection.Input);
                // COUNT comes back as an Oracle NUMBER, which the provider returns as decimal,
                // hence the cast. Any count above zero means the driver type is installed.
                return (decimal)command.ExecuteScalar() != 0;
            }
        }

        /// <summary> Получение списка дрйверов нужного типа </summary>
        /// <param name="connection"> Соединение с БД </param>
        /// <param name="driverId"> Id драйвера списка </param>
        /// <returns> Список драйверов  </returns>
        public ICollection<DriverInstance> GetDriverInstances(DbConnection connection, int driverId)
        {
            // Lists every devices row bound to the given driver number.
            using (var command = new OracleCommand(
                @"select d.deviceportno, d.socketport, d.devicename
        from devices d
            where d.driverno = :pDriverId", (OracleConnection)connection)
            { BindByName = true })
            {
                command.Parameters.Add("pDriverId", OracleDbType.Int32, driverId, ParameterDirection.Input);

                using (var reader = command.ExecuteReader())
                {
                    var instances = new List<DriverInstance>();
                    // Returns an empty list, never null, when the driver has no instances.
                    if (!reader.HasRows)
                    {
                        return instances;
                    }
                    while (reader.Read())
                    {
                        // Each row becomes an instance tagged with the queried driver id. For
                        // example, row (5, 1, 'X') for driver 7 gives Din 5, Socket 1, Name 'X'
                        // and DriverId 7.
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

        /// <summary> Получить логическое устройство, исходя из известного DIN, которое является драйвером </summary>
        /// <param name="connection"> Соединение с БД </param>
        /// <param name="din"> DIN устройства </param>
        /// <returns> Устройство </returns>
        public Device GetDriverLogicDevice(DbConnection connection, int din)
        {
            // Reads only the root subdevice, the one with a null parentid, of the given device
            // number, with the nine columns ReadDeviceFull expects in this exact order.
            using (var command = new OracleCommand(
                @"select s.sdn,
       s.address,
       s.isactive,
       s.parentid,
       s.subdevicename,
       s.subdevicetype,
       s.deviceno,
       s.visible,
       s.specificparams_new
  from subdevid s
 where s.deviceno = :pDin
   and s.parentid is null", (OracleConnection)connection)
            { BindByName = true })
            {
                command.Parameters.Add("pDin", OracleDbType.Int32, din, ParameterDirection.Input);
                using (var reader = command.ExecuteReader())
                {
                    // Null means no root subdevice exists. If several do, only the first row
                    // returned is read.
                    if (!reader.HasRows || !reader.Read())
                    {
                        return null;
                    }
                    return ReadDeviceFull(reader);
                }
            }
        }

        /// <summary>
        /// Maps the current row by ordinal, so its column positions must stay in step with the
        /// select list in GetDriverLogicDevice.
        /// </summary>
        private static Device ReadDeviceFull(OracleDataReader reader)
        {
            var sdn = reader.GetInt32(0);
            var address = reader.GetInt32(1);
            // The flags are stored as integers and any non-zero value counts as true, so 2 reads
            // as active.
            var active = reader.GetInt32(2) != 0;
            int? parentId = null;
            // parentid may be NULL. It is checked first because GetInt32 throws on a NULL column.
            if (!reader.IsDBNull(3))
            {
                parentId = reader.GetInt32(3);
            }
            var name = reader.GetOracleString(4).Value;
            var deviceType = reader.GetInt32(5);
            var deviceNo = reader.GetInt32(6);
            var visible = reader.GetInt32(7) != 0;

            var device = new Device
            {
                Sdn = sdn,
                Address = address,
                IsActive = active,
                DeviceNo = deviceNo,
                DeviceType = deviceType,
                Name = name,
                ParentId = parentId,
                Visible = visible
            };
            // The specific-parameters blob holds text in code page 1251, the same code page
            // UpdateDevice and InsertDevice use when writing it. A NULL blob leaves SpecificParams
            // untouched.
            if (!reader.IsDBNull(8))
            {
                var specificParams = Encoding.GetEncoding(1251).GetString(reader.GetOracleBlob(8).Value);
                device.SpecificParams.Load(specificParams);
            }
            return device;
        }

        #endregion

        #region SubDevices

        /// <summary> Обновление устройства </summary>
        /// <param name="connection"> Соединение с БД </param>
        /// <param name="device"> Обновляемое устройство </param>
        public void UpdateDevice(DbConnection connection, Device device)
        {
            // Updates every stored column except name and type, keyed by sdn. If no row has that
            // sdn, nothing changes and no error is raised.
            using (var command =
                new OracleCommand(
                    @"update subdevid s
   set s.address            = :pAddress,
       s.isactive           = :pActive,
       s.parentid           = :pParent,
       s.deviceno           = :pDevno,
       s.visible            = :pVisible,
       s.specificparams_new = :pSp
 where s.sdn = :pSdn", (OracleConnection)connection)
                    { BindByName = true })
            {
                // Because BindByName is set, parameters bind by name, and the order of these Add
                // calls need not follow the SQL text.
                command.Parameters.Add("pSdn", OracleDbType.Int32, device.Sdn, ParameterDirection.Input);
                command.Parameters.Add("pAddress", OracleDbType.Int32, device.Address, ParameterDirection.Input);
                command.Parameters.Add("pActive", OracleDbType.Int32, device.IsActive ? 1 : 0, ParameterDirection.Input);
                command.Parameters.Add("pVisible", OracleDbType.Int32, device.Visible ? 1 : 0, ParameterDirection.Input);
                command.Parameters.Add("pDevno", OracleDbType.Int32, device.DeviceNo, ParameterDirection.Input);
                // A null ParentId is written as SQL NULL, which makes the device a root that
                // GetDriverLogicDevice can find.
                command.Parameters.Add("pParent", OracleDbType.Int32, device.ParentId ?? (object)DBNull.Value, ParameterDirection.Input);
                // Parameters are serialised and encoded as code page 1251 bytes, the encoding
                // ReadDeviceFull decodes with, so a write followed by a read gives back the same
                // text.
                command.Parameters.Add("pSp", OracleDbType.Blob, Encoding.GetEncoding(1251).GetBytes(device.SpecificParams.Save()), ParameterDirection.Input);
                
                command.ExecuteNonQuery();
            }
        }

        /// <summary> Вставка устройства </summary>
        /// <param name="connection"> Соединение с БД </param>
        /// <param name="device"> Вставляемое устройство </param>
        public void InsertDevice(DbConnection connection, Device device)
        {
            // Writes all nine columns, including name and type, which UpdateDevice leaves alone.
            // The sdn comes from the caller; nothing here draws it from a sequence.
            using (var command = new OracleCommand(
                @"insert into subdevid (sdn, deviceno, subdevicename, subdevicetype, visible, address, isactive, parentid, specificparams_new)
   values (:pSdn, :pDeviceNo, :pSubdevName, :pSubdevType, :pVisible, :pAddress, :pActive, :pParentId, :pSp)", (OracleConnection)connection) { BindByName = true })
            {
                command.Parameters.Add("pSdn", OracleDbType.Int32, device.Sdn, ParameterDirection.Input);
                command.Parameters.Add("pDeviceNo", OracleDbType.Int32, device.DeviceNo, ParameterDirection.Input);
                command.Parameters.Add("pSubdevName", OracleDbType.NVarchar2, device.Name, ParameterDirection.Input);
                command.Parameters.Add("pSubdevType", OracleDbType.Int32, device.DeviceType, ParameterDirection.Input);
                command.Parameters.Add("pVisible", OracleDbType.Int32, device.Visible ? 1 : 0, ParameterDirection.Input);
                command.Parameters.Add("pAddress", OracleDbType.Int32, device.Address, ParameterDirection.Input);
                command.Parameters.Add("pActive", OracleDbType.Int32, device.IsActive ? 1 : 0, ParameterDirection.Input);
                command.Parameters.Add("pParentId", OracleDbType.Int32, device.ParentId ?? (object)DBNull.Value, ParameterDirection.Input);
                command.Parameters.Add("pSp", OracleDbType.Blob, Encoding.GetEncoding(1251).GetBytes(device.SpecificParams.Save()), ParameterDirection.Input);
                
                command.ExecuteNonQuery();
            }
        }

        /// <summary> Установка прав профилю на устройства</summary>
        /// <param name="connection"> Соединение с БД </param>
        /// <param name="sdn"> Sdn устройства </param>
        /// <param name="profile"> Id профиля </param>
        /// <param name="actionCode"> Код действия </param>
        public void SetPermissions(DbConnection connection, int sdn, int profile, int actionCode)
        {
            // Inserts one permission row per call. Nothing here checks for an existing row with
            // the same sdn, profile and action code.
            using (var command = new OracleCommand(@"insert into subdevid_permissions (sdn, profileid, actioncode) values (:pSdn, :pProfileid, :pActionCode)", (OracleConnection)connection) { BindByName = true })
            {
                command.Parameters.Add("pSdn", OracleDbType.Int32, sdn, ParameterDirection.Input);
                command.Parameters.Add("pProfileid", OracleDbType.NVarchar2, profile, ParameterDirection.Input);
                command.Parameters.Add("pActionCode", OracleDbType.Int32, actionCode, ParameterDirection.Input);

                command.ExecuteNonQuery();
            }
        }

        #endregion

        #region DriverInstance

        /// <summary> Вставка драйверва устройства </summary>
        /// <param name="connection"> Соединение с БД </param>
        /// <param name="driverInstance"> Вставляемый драйвер устройства </param>
        public void InsertDriverInstance(DbConnection connection, DriverInstance driverInstance)
        {
            // Stores the instance's Din in deviceportno, the same column GetDriverInstances reads
            // back as Din.
            using (var command =
                new OracleCommand(
                    @"insert into devices
  (deviceportno, socketport, devicename, driverno)
values
  (:pDin, :pSocketId, :pName, :pDriverId)", (OracleConnection)connection) { BindByName = true })
            {
                command.Parameters.Add("pDin", OracleDbType.Int32, driverInstance.Din, ParameterDirection.Input);
                command.Parameters.Add("pSocketId", OracleDbType.Int32, driverInstance.Socket, ParameterDirection.Input);
                command.Parameters.Add("pName", OracleDbType.NVarchar2, driverInstance.Name, ParameterDirection.Input);
                command.Parameters.Add("pDriverId", OracleDbType.Int32, driverInstance.DriverId, ParameterDirection.Input);
                command.ExecuteNonQuery();
            }
        }

        /// <summary> Перенос скриптов с драйвера устройства на драйвер устройства нужного типа </summary>
        /// <param name="connection"> Соединение с БД </param>
        /// <param name="newDriverDin"> DIN драйвера устройства, с которого переносятся скрипты </param>
        /// <param name="newDriverId"> id драйвера устройства нужного типа, куда переносится </param>
        public void TransferScripts(DbConnection connection, int newDriverDin, int newDriverId)
        {
            // The DIN argument selects the subdevices whose script and trigger links are moved,
            // and newDriverId is the driver whose actions and message types they are repointed to.
            var oraConnection = (OracleConnection)connection;

            // The checks run first. They delete links whose action or message type has no
            // counterpart under the target driver, so the correlated subqueries in the transfer
            // updates then find a match for every remaining link instead of yielding NULL.
            CheckActions(oraConnection, newDriverDin, newDriverId);
            CheckTriggers(oraConnection, newDriverDin, newDriverId);

            // Collected after the checks, so only subdevices that still have script links are
            // included. For example, if subdevices 100 and 101 use action 10 and the target
            // driver's action with the same devtype and actioncode is 25, both links end up
            // pointing at 25.
            var devicesWithActions = GetDevicesWithScripts(oraConnection, newDriverDin);
            if (devicesWithActions.Count != 0)
            {
                TransferActions(oraConnection, devicesWithActions, newDriverId);
            }

            // Triggers are handled the same way as scripts, after their own check has pruned
            // message types that have no counterpart.
            var devicesWithTriggers = GetDevicesWithTriggers(oraConnection, newDriverDin);
            if (devicesWithTriggers?.Count != 0)
            {
                TransferTriggers(oraConnection, devicesWithTriggers, newDriverId);
            }
        }

        /// <summary>
        /// For each subdevice, repoints every trigger to the target driver's message type that has
        /// the same device type, message code and message type. The update is built once and
        /// executed once per sdn, with only pSdn changing.
        /// </summary>
        private static void TransferTriggers(OracleConnection connection, IReadOnlyCollection<int> devicesSdn, int newDriverId)
        {
            // An empty list returns before any command is created.
            if (devicesSdn != null && devicesSdn.Count == 0)
            {
                return;
            }

            using (var command =
                new OracleCommand(
                    @"update device_message_trigger mt
   set mt.msgtype_id =
       (select mnew.id
          from msgtypes mnew, msgtypes mold
         where mnew.devicetype = mold.devicetype
           and mnew.messagecode = mold.messagecode
           and mnew.messagetype = mold.messagetype
           and mold.id = mt.msgtype_id
           and mnew.driverid= :pNewDriverId)
 where mt.sdn = :pSdn", connection) { BindByName = true })
            {
                command.Parameters.Add("pNewDriverId", OracleDbType.Int32, newDriverId, ParameterDirection.Input);
                var pSdn = command.Parameters.Add("pSdn", OracleDbType.Int32, ParameterDirection.Input);

                foreach (var sdn in devicesSdn)
                {
                    pSdn.Value = sdn;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// For each subdevice, repoints every script link to the target driver's action that has
        /// the same devtype and actioncode. One command is reused across all sdns.
        /// </summary>
        private static void TransferActions(OracleConnection connection, IReadOnlyCollection<int> devicesSdn, int newDriverId)
        {
            // An empty list returns before any command is created.
            if (devicesSdn != null && devicesSdn.Count == 0)
            {
                return;
            }

            using (var command =
                new OracleCommand(
                    @"update sccont sc
   set sc.actionno =
       (select snew.actionno
          from scaction snew, scaction sold
         where snew.devtype = sold.devtype
           and snew.actioncode = sold.actioncode
           and sold.actionno = sc.actionno
           and snew.driverno = :pNewDriverId)
 where sc.subdeviceno = :pSdn", connection) { BindByName = true })
            {
                command.Parameters.Add("pNewDriverId", OracleDbType.Int32, newDriverId, ParameterDirection.Input);
                var pSdn = command.Parameters.Add("pSdn", OracleDbType.Int32, ParameterDirection.Input);
                foreach (var sdn in devicesSdn)
                {
                    pSdn.Value = sdn;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the distinct sdns of subdevices under the given DIN that have at least one
        /// trigger, so a subdevice with several triggers appears once.
        /// </summary>
        private static List<int> GetDevicesWithTriggers(OracleConnection connection, int driverDin)
        {
            var result = new List<int>();
            using (var command = new OracleCommand(
                @"select distinct mt.sdn
    from device_message_trigger mt, subdevid s
    where s.sdn = mt.sdn
    and s.deviceno = :pDin", connection)
            { BindByName = true })
            {
                command.Parameters.Add("pDin", OracleDbType.Int32, driverDin, ParameterDirection.Input);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var sdn = reader.GetInt32(0);
                        result.Add(sdn);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the distinct sdns of subdevices under the given DIN that have at least one
        /// script link in sccont.
        /// </summary>
        private static List<int> GetDevicesWithScripts(OracleConnection connection, int driverDin)
        {
            var result = new List<int>();
            using (var command = new OracleCommand(
                @"select distinct sc.subdeviceno
  from sccont sc, subdevid s
 where s.sdn = sc.subdeviceno
   and s.deviceno = :pDin", connection)
            { BindByName = true })
            {
                command.Parameters.Add("pDin", OracleDbType.Int32, driverDin, ParameterDirection.Input);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var sdn = reader.GetInt32(0);
                        result.Add(sdn);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the actions used by script links on the DIN's subdevices, looks up a counterpart
        /// for each under the target driver, and deletes the links of every action that has none.
        /// </summary>
        private static void CheckActions(OracleConnection connection, int din, int newDriverId)
        {
            var deleteList = new List<int>();
            var actionList = new List<int>();
            using (var command = new OracleCommand(
                @"select distinct sc.actionno
  from sccont sc, subdevid s
 where s.sdn = sc.subdeviceno
   and s.deviceno = :pDin", connection)
            { BindByName = true })
            {
                command.Parameters.Add("pDin", OracleDbType.Int32, din, ParameterDirection.Input);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var actionId = reader.GetInt32(0);
                        actionList.Add(actionId);
                    }
                }
            }

            if (actionList.Count != 0)
            {
                // For one old action, searches for a target-driver action with the same devtype
                // and actioncode. For example, if actions 10 and 11 are in use and only 10 has a
                // match, 11 goes to deleteList.
                using (var lookupCmd = new OracleCommand(
                        @"select mnew.actionno
          from scaction  mnew,(select  devtype dt, actioncode mc from scaction  mold where mold.actionno = :pActId)
            where mnew.devtype = dt
              and mnew.actioncode = mc
              and mnew.driverno = :pNewDriverId",
                    connection)
                { BindByName = true })
                {
                    lookupCmd.Parameters.Add("pNewDriverId", OracleDbType.Int32, newDriverId, ParameterDirection.Input);
                    var pActId = lookupCmd.Parameters.Add("pActId", OracleDbType.Int32, ParameterDirection.Input);

                    foreach (var actionId in actionList)
                    {
                        pActId.Value = actionId;
                        // Only whether a row exists matters here; its value is not read.
                        using (var reader = lookupCmd.ExecuteReader())
                        {
                            if (!reader.Read())
                            {
                                deleteList.Add(actionId);
                            }
                        }
                    }
                }

                if (deleteList.Count > 0)
                {
                    // Deletes links only on subdevices of this DIN, so the same action used under
                    // other devices is left untouched.
                    using (var command = new OracleCommand(
                        @"delete from sccont sc 
                    where exists(select * from  subdevid s
                    where s.sdn = sc.subdeviceno and sc.actionno = :pMsgID  and s.deviceno = :pDin)", connection)
                    { BindByName = true })
                    {
                        command.Parameters.Add("pDin", OracleDbType.Int32, din, ParameterDirection.Input);
                        var pMsgID = command.Parameters.Add("pMsgID", OracleDbType.Int32, ParameterDirection.Input);

                        foreach (var actionId in deleteList)
                        {
                            pMsgID.Value = actionId;
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the message types used by triggers on the DIN's subdevices, looks up a counterpart
        /// for each under the target driver, and deletes the triggers of every message type that
        /// has none.
        /// </summary>
        private static void CheckTriggers(OracleConnection connection, int din, int newDriverId)
        {
            var deleteList = new List<int>();
            var messageTypeIds = new List<int>();
            using (var command = new OracleCommand(
                @"select distinct mt.msgtype_id
from device_message_trigger mt, subdevid s
 where s.sdn = mt.sdn
   and s.deviceno = :pDin", connection)
            { BindByName = true })
            {
                command.Parameters.Add("pDin", OracleDbType.Int32, din, ParameterDirection.Input);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var messageTypeId = reader.GetInt32(0);
                        messageTypeIds.Add(messageTypeId);
                    }
                }
            }

            if (messageTypeIds.Count != 0)
            {
                // A counterpart must match on all three of devicetype, messagecode and
                // messagetype. A message type with no such row goes to deleteList.
                using (var lookupCmd = new OracleCommand(
                        @"select mnew.id
          from msgtypes mnew,(select messagetype mt, devicetype dt, messagecode mc from msgtypes mold where mold.id = :pId )
            where mnew.devicetype = dt
              and mnew.messagecode = mc
              and mnew.messagetype = mt
              and mnew.driverid = :pNewDriverId",
                    connection)
                { BindByName = true })
                {
                    lookupCmd.Parameters.Add("pNewDriverId", OracleDbType.Int32, newDriverId, ParameterDirection.Input);
                    var pId = lookupCmd.Parameters.Add("pId", OracleDbType.Int32, ParameterDirection.Input);

                    foreach (var messageTypeId in messageTypeIds)
                    {
                        pId.Value = messageTypeId;
                        using (var reader = lookupCmd.ExecuteReader())
                        {
                            if (!reader.Read())
                            {
                                deleteList.Add(messageTypeId);
                            }
                        }
                    }
                }

                if (deleteList.Count > 0)
                {
                    // Deletes triggers only on subdevices of this DIN, one message type per
                    // execution of the reused command.
                    using (var command = new OracleCommand(
                        @"delete  from device_message_trigger mt where exists (select * from subdevid d
                    where mt.msgtype_id = :pMsgID and d.sdn = mt.sdn and d.deviceno = :pDin)", connection)
                    { BindByName = true })
                    {
                        command.Parameters.Add("pDin", OracleDbType.Int32, din, ParameterDirection.Input);
                        var pMsgID = command.Parameters.Add("pMsgID", OracleDbType.Int32, ParameterDirection.Input);
                        foreach (var messageTypeId in deleteList)
                        {
                            pMsgID.Value = messageTypeId;
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        #endregion

        #region Operations

        /// <summary>
        /// Reads all message priority profiles, sorted by ascending PRIORITY, and returns an empty
        /// list if PRIORS has no rows.
        /// </summary>
        public async Task<IEnumerable<MessageProfile>> GetMessageProfilesAsync(DbConnection connection, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                var result = new List<MessageProfile>();

                using (var command = new OracleCommand(@"SELECT PRIORITY,
       NAME,
       FONTCOLOR,
       BACKCOLOR,
       SOUNDREPEAT,
       EXTENDEDMESSAGE,
       USEVARS,
       ID
  FROM PRIORS
 ORDER BY PRIORITY", (OracleConnection)connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A NULL name becomes an empty string. The two flags are true only for
                        // exactly 1, so 2 reads as false, unlike the non-zero test in
                        // ReadDeviceFull. The other columns must not be NULL, because GetInt32
                        // throws on NULL.
                        var profile = new MessageProfile
                        {
                            Priority = reader.GetInt32(0),
                            Name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                            FontColor = reader.GetInt32(2),
                            BackColor = reader.GetInt32(3),
                            SoundRepeat = reader.GetInt32(4),
                            ExtendedMessage = reader.GetInt32(5) == 1,
                            UseVars = reader.GetInt32(6) == 1,
                            Id = reader.GetInt32(7)
                        };
                        result.Add(profile);
                    }
                }
                return result;
            }, token);
        }

        #endregion
    }
}
