/*
 * Moves video settings for the driver type NewDriverId from an old settings storage into a target
 * database. TryPrepareChanges finds the DVR sub-storage whose ObjectClass equals IntellectGuid. It
 * reuses or creates the driver instance and its hidden logic device, then walks the nested server
 * and camera storages and copies their settings onto devices taken from the data context. The
 * prepared objects stay in instance fields until ImportChanges, which must be called afterwards,
 * inserts the new ones and updates the rest. A ConfigMoved flag on the logic device stops the same
 * configuration from being moved twice.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using VersionConverter.Common;
using VersionConverter.Common.Entities;
using VersionConverter.Common.UvtSerialization;

namespace QuariVex.VideoMigration.Intellect
{
    public class IntellectAdapter : ICustomVideoDriverAdapter
    {
        private const int UtvDriverId = 0x70000000;
        private const int NewDriverId = 368;

        //Guid Интеллекта в DvrList.lst
        private static readonly Guid IntellectGuid = new Guid("5f459943-92a0-4cfb-9ac4-1da0f7ccdb2a");

        /// <summary>
        /// Non-null only after a matching storage has been prepared, so it also serves as the
        /// HasChanges flag.
        /// </summary>
        private List<Device> _listToUpdate = null;
        /// <summary>
        /// Set only when the target database has no instance of NewDriverId yet; ImportChanges
        /// inserts it.
        /// </summary>
        private DriverInstance _driverInstance = null;
        /// <summary>
        /// Set only when the logic device has to be created; ImportChanges inserts it instead of
        /// updating it.
        /// </summary>
        private Device _driverLogicDevice = null;

        public bool HasChanges => _listToUpdate != null;

        public bool TryPrepareChanges(IVideoMigrationDataContext dataContext, IDatabaseProvider dbProvider, DbConnection connection, StorageProxy dvrListStorage, IProgressObserver progress)
        {
            //Если драйвер Интеллекта не установлен - вернуться
            if (!dbProvider.CheckDriverTypeInstalled(connection, NewDriverId))
            {
                return false;
            }

            // Select is lazy, so each sub-storage is opened only when it is reached. The method
            // returns at the first match, so any later Intellect storages are never opened.
            foreach (var dvrStorage in dvrListStorage.SubStorageNames.Select(n => dvrListStorage.CreateStorage(n)))
            {
                var objectClass = dvrStorage.ReadGuid("ObjectClass", Guid.Empty);
                if (!IntellectGuid.Equals(objectClass))
                {
                    //Не Интеллект - пропустить
                    dvrStorage.Dispose();
                    continue;
                }

                // A newly built instance is also kept in _driverInstance for insertion. Its Socket
                // is copied from the first data-context instance of UtvDriverId, and First throws
                // if there is none.
                var driverInstance = dbProvider.GetDriverInstances(connection, NewDriverId).FirstOrDefault() ??
                    (_driverInstance = new DriverInstance
                    {
                        Din = dataContext.GetNextDriverInstanceId(),
                        DriverId = NewDriverId,
                        Name = "Интеллект",
                        Socket = dataContext.GetVideoDriverInstances(UtvDriverId).First().Socket
                    });
                _listToUpdate = new List<Device>();

                //Получить драйвер логики из целевой бд
                var driverLogicDevice = dbProvider.GetDriverLogicDevice(connection, driverInstance.Din);
                if (driverLogicDevice == null)
                {
                    // A new logic device is not added to _listToUpdate, because ImportChanges
                    // inserts it separately.
                    driverLogicDevice = _driverLogicDevice = new Device
                    {
                        Sdn = dataContext.GetNextDeviceId(),
                        DeviceNo = driverInstance.Din,
                        Name = driverInstance.Name,
                        DeviceType = (int)DevType.Driver,
                        Visible = false,
                        Address = 0,
                        IsActive = true,
                    };
                }
                else
                {
                    // The configuration was already moved. Clearing the list makes HasChanges
                    // false, so ImportChanges will do nothing.
                    if (driverLogicDevice.SpecificParams.ReadBool("ConfigMoved", false))
                    {
                        dvrStorage.Dispose();
                        _listToUpdate = null;
                        return false;
                    }
                    _listToUpdate.Add(driverLogicDevice);
                }
                // The flag is set on both paths and reaches the database through either the insert
                // or the update.
                driverLogicDevice.SpecificParams.WriteBool("ConfigMoved", true);

                var bClientServerEngineStorage = dvrStorage.CreateStorage("BObjList");
                int dvrCount = 0;
                int camCount = 0;

                foreach (var bServerEngineStorage in bClientServerEngineStorage.SubStorageNames.Select(n => bClientServerEngineStorage.CreateStorage(n)))
                using (bServerEngineStorage)
                {
                    // Zero means no Sdn. Such a server is skipped along with its cameras and is
                    // not counted in dvrCount.
                    uint uvtSdn = (uint)bServerEngineStorage.ReadUnsignedLong("Sdn", 0);
                    if (uvtSdn == 0)
                    {
                        continue;
                    }

                    var serverEngineDevice = dataContext.GetVideoDriverDevice((int)uvtSdn);
                    _listToUpdate.Add(serverEngineDevice);
                    // Moves the server onto the target driver instance and places it under the
                    // logic device.
                    serverEngineDevice.DeviceNo = driverInstance.Din;
                    serverEngineDevice.ParentId = driverLogicDevice.Sdn;
                    serverEngineDevice.SpecificParams.WriteString("Host", bServerEngineStorage.ReadString("HostName", "127.0.0.1"));
                    serverEngineDevice.IsActive = bServerEngineStorage.ReadBool("Connected", true);
                    dvrCount++;

                    //Вложенный BObjList. У каждого хранилища ServerEngine этот есть только один
                    using (var bCameraStorage = bServerEngineStorage.CreateStorage("BObjList"))
                    foreach (var btvDeviceStorage in bCameraStorage.SubStorageNames.Select(n => bCameraStorage.CreateStorage(n)))
                    using (btvDeviceStorage)
                    {
                        // Counted before the Sdn check, so cameras skipped for a zero Sdn are
                        // still included in camCount.
                        camCount++;

                        uint deviceSdn = (uint)btvDeviceStorage.ReadUnsignedLong("Sdn", 0);
                        if (deviceSdn == 0)
                        {
                            continue;
                        }

                        var videoDevice = dataContext.GetVideoDriverDevice((int)deviceSdn);
                        _listToUpdate.Add(videoDevice);
                        videoDevice.SpecificParams.WriteBool("AlarmEnabled", btvDeviceStorage.ReadBool("BDvrMotion.AlarmEnabled", true));
                        videoDevice.Address = btvDeviceStorage.ReadInteger("BDvrCamera.Input", 0);
                        videoDevice.DeviceNo = driverInstance.Din;
                        string archiveRecordStream = btvDeviceStorage.ReadString("ThreadRecordArchive", ".");
                        // A missing value and an empty stored value both end up as ".".
                        if (string.IsNullOrEmpty(archiveRecordStream))
                        {
                            archiveRecordStream = ".";
                        }
                        videoDevice.SpecificParams.WriteString("ArchiveRecordStream", archiveRecordStream);

                        //Длительность записи по индексу. По умолчанию 10 с.
                        int itemIndex = btvDeviceStorage.ReadInteger("BDvrRecording.Duration.ItemIndex", -1);
                        int duration;
                        // For example, ItemIndex 3 gives 30 seconds. A missing value reads as -1
                        // and falls to the default of 10. Indices 0 and 1 both give 5.
                        switch (itemIndex)
                        {
                            case 0: duration = 5; break;
                            case 1: duration = 5; break;
                            case 2: duration = 10; break;
                            case 3: duration = 30; break;
                            case 4: duration = 60; break;
                            case 5: duration = 300; break;
                            case 6: duration = 600; break;
                            default: duration = 10; break;
                        }
                        videoDevice.SpecificParams.WriteInt("ArchiveRecordTime", duration);
                    }
                }
                // Disposed by hand because this storage is not wrapped in a using block.
                bClientServerEngineStorage.Dispose();

                progress.NotifyProgress("Подготовлены изменения для перехода \"Драйвер Бастион-2 - Видео\" -> \"Бастион-2 - Интеллект\" " +
                    $"(количество регистраторов: {dvrCount}, камер: {camCount})" +
                    (_driverInstance != null ? $". Новый экземпляр драйвера с названием \"{_driverInstance.Name}\" подготовлен для добавления, поскольку он не был найден в целевой БД" : string.Empty));

                dvrStorage.Dispose();
                // Only the first matching storage is prepared.
                return true;
            }
            // No sub-storage had the Intellect class, so nothing was prepared.
            return false;
        }

        public void ImportChanges(IDatabaseProvider dbProvider, DbConnection connection, IProgressObserver progress)
        {
            // Preparation failed, was aborted by ConfigMoved, or never ran.
            if (!HasChanges)
            {
                return;
            }

            progress.NotifyProgress("Применение изменений для перехода \"Драйвер Бастион-2 - Видео\" -> \"Бастион-2 - Интеллект\"");
            // The instance is inserted before the logic device, which stores its Din in DeviceNo.
            // Updates come only after both inserts.
            if (_driverInstance != null)
            {
                dbProvider.InsertDriverInstance(connection, _driverInstance);
            }
            if (_driverLogicDevice != null)
            {
                dbProvider.InsertDevice(connection, _driverLogicDevice);
            }
            foreach (var device in _listToUpdate)
            {
                dbProvider.UpdateDevice(connection, device);
            }
            // First succeeds because the instance either already existed or was just inserted.
            // Scripts are transferred for that instance's Din.
            var driverInstance = dbProvider.GetDriverInstances(connection, NewDriverId).First();
            dbProvider.TransferScripts(connection, driverInstance.Din, NewDriverId);
        }
    }
}
