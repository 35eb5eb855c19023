/*
 * Moves recorder and camera settings from a stored DVR list to the driver with id NewDriverId, in
 * two phases. TryPrepareChanges finds the first sub-storage whose ObjectClass equals SecurOSGuid.
 * It finds or builds in memory a driver instance and its logic device, then rewrites the
 * referenced recorder and camera devices and collects them in _listToUpdate. ImportChanges writes
 * those pending objects to the database and then transfers scripts. The three fields carry state
 * between the phases, so TryPrepareChanges must run first, and ImportChanges does nothing while
 * _listToUpdate is null.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using VersionConverter.Common;
using VersionConverter.Common.Entities;

namespace QuariVex.VideoMigration.SecurOS
{
    public class SecurOSAdapter : ICustomVideoDriverAdapter
    {
        /// <summary>
        /// Only DVR list entries whose ObjectClass equals this value are migrated; any other entry
        /// is disposed and skipped.
        /// </summary>
        private static readonly Guid SecurOSGuid = new Guid("57B3A35F-499F-4FB6-89EA-FF675A204724");

        private const int UtvDriverId = 0x70000000;
        private const int NewDriverId = 376;

        /// <summary>
        /// Devices that ImportChanges saves with UpdateDevice; null means nothing is prepared,
        /// which is what HasChanges reports.
        /// </summary>
        private List<Device> _listToUpdate;
        /// <summary>
        /// Set only when no driver instance with NewDriverId exists yet, so that ImportChanges
        /// knows it must insert one.
        /// </summary>
        private DriverInstance _driverInstance;
        /// <summary>
        /// Set only when the driver instance had no logic device; such a device is inserted rather
        /// than updated, so it is kept out of _listToUpdate.
        /// </summary>
        private Device _driverLogicDevice;

        public bool HasChanges => _listToUpdate != null;

        public bool TryPrepareChanges(IVideoMigrationDataContext dataContext, IDatabaseProvider dbProvider, DbConnection connection, StorageProxy dvrListStorage, IProgressObserver progress)
        {
            // Without the target driver type in the database nothing can be migrated, so
            // preparation fails before any storage is read.
            if (!dbProvider.CheckDriverTypeInstalled(connection, NewDriverId))
            {
                return false;
            }

            foreach (var storage in dvrListStorage.SubStorageNames.Select(dvrListStorage.CreateStorage))
            {
                var objectClass = storage.ReadGuid("ObjectClass", Guid.Empty);
                if (!SecurOSGuid.Equals(objectClass))
                {
                    storage.Dispose();
                    continue;
                }

                // An existing instance is reused. Otherwise one is built in memory, taking its
                // Socket from the first instance of UtvDriverId, and First throws if there is
                // none.
                var driverInstance = dbProvider.GetDriverInstances(connection, NewDriverId).FirstOrDefault() 
                                     ?? (_driverInstance = new DriverInstance
                                     {
                                         Din = dataContext.GetNextDriverInstanceId(),
                                         DriverId = NewDriverId,
                                         Name = "SecurOS",
                                         Socket = dataContext.GetVideoDriverInstances(UtvDriverId).First().Socket
                                     });
                _listToUpdate = new List<Device>();

                // A logic device whose ConfigMoved flag is already set marks a finished migration.
                // Preparation then stops and resets _listToUpdate, so HasChanges is false and the
                // data is not moved twice.
                var driverLogicDevice = dbProvider.GetDriverLogicDevice(connection, driverInstance.Din);
                if (driverLogicDevice == null)
                {
                    _driverLogicDevice = driverLogicDevice = new Device
                    {
                        Sdn = dataContext.GetNextDeviceId(),
                        DeviceNo = driverInstance.Din,
                        Name = driverInstance.Name,
                        DeviceType = (int)DevType.Driver,
                        Visible = false,
                        Address = 0,
                        IsActive = true
                    };
                }
                else if (driverLogicDevice.SpecificParams.ReadBool("ConfigMoved", false))
                {
                    storage.Dispose();
                    _listToUpdate = null;
                    return false;
                }
                else
                {
                    // An existing logic device goes through UpdateDevice, so the ConfigMoved flag
                    // written below is saved.
                    _listToUpdate.Add(driverLogicDevice);
                }

                driverLogicDevice.SpecificParams.WriteBool("ConfigMoved", true);

                var dvrStorages = storage.CreateStorage("BObjList");
                int dvrCount = 0, camCount = 0;
                foreach (var dvrStorage in dvrStorages.SubStorageNames.Select(dvrStorages.CreateStorage))
                using (dvrStorage)
                {
                    // An Sdn of 0 is the default returned when the key is missing, meaning no
                    // device to map, so the entry is skipped.
                    var dvrSdn = (int)dvrStorage.ReadUnsignedLong("Sdn", 0);
                    if (dvrSdn == 0)
                    {
                        continue;
                    }

                    var dvrDevice = dataContext.GetVideoDriverDevice(dvrSdn);
                    _listToUpdate.Add(dvrDevice);
                    // Each recorder is bound to the target instance by its Din and placed under
                    // the logic device.
                    dvrDevice.DeviceNo = driverInstance.Din;
                    dvrDevice.ParentId = driverLogicDevice.Sdn;
                    dvrDevice.SpecificParams.WriteString("Host", dvrStorage.ReadString("HostName", "127.0.0.1"));
                    dvrDevice.IsActive = dvrStorage.ReadBool("Connected", true);
                    dvrCount++;

                    using (var camStorages = dvrStorage.CreateStorage("BObjList"))
                    foreach (var camStorage in camStorages.SubStorageNames.Select(camStorages.CreateStorage))
                    using (camStorage)
                    {
                        // Incremented before the Sdn check, so camCount also counts camera entries
                        // that are skipped.
                        camCount++;
                        var camSdn = (int)camStorage.ReadUnsignedLong("Sdn", 0);
                        if (camSdn == 0)
                        {
                            continue;
                        }

                        var camDevice = dataContext.GetVideoDriverDevice(camSdn);
                        _listToUpdate.Add(camDevice);
                        camDevice.SpecificParams.WriteBool("AlarmEnabled", camStorage.ReadBool("BDvrMotion.AlarmEnabled", true));
                        camDevice.Address = camStorage.ReadInteger("BDvrCamera.Input", 0);
                        camDevice.DeviceNo = driverInstance.Din;
                        var archiveRecordTimeIndex = camStorage.ReadInteger("BDvrRecording.Duration.ItemIndex", -1);

                        // Maps the stored list index to a value, for example index 3 gives 30 and
                        // index 5 gives 300. Indexes 0 and 1 both give 5, and -1 (missing key) or
                        // any other index gives 10.
                        camDevice.SpecificParams.WriteInt("ArchiveRecordTime", archiveRecordTimeIndex switch
                        {
                            0 => 5,
                            1 => 5,
                            2 => 10,
                            3 => 30,
                            4 => 60,
                            5 => 300,
                            6 => 600,
                            _ => 10
                        });
                    }

                }
                dvrStorages.Dispose();

                // The note about a new driver instance is appended only when _driverInstance is
                // set, that is, when no existing instance was found.
                progress.NotifyProgress("Подготовлены изменения для перехода \"Драйвер Бастион-2 - Видео\" -> \"Бастион-2 - SecurOS\" " +
                                        $"(количество регистраторов: {dvrCount}, камер: {camCount})" +
                                        (_driverInstance != null ? $". Новый экземпляр драйвера с названием \"{_driverInstance.Name}\" подготовлен для добавления, поскольку он не был найден в целевой БД" : string.Empty));
                storage.Dispose();
                // Only the first matching storage is processed; returning here leaves any later
                // sub-storages unread.
                return true;
            }

            // Reached when no sub-storage has an ObjectClass equal to SecurOSGuid.
            return false;
        }

        public void ImportChanges(IDatabaseProvider dbProvider, DbConnection connection, IProgressObserver progress)
        {
            if (!HasChanges)
            {
                return;
            }
            progress.NotifyProgress("Применение изменений для перехода \"Драйвер Бастион-2 - Видео\" -> \"Бастион-2 - SecurOS\"");

            // The instance is inserted before the logic device, whose DeviceNo holds the
            // instance's Din.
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

            // By now an instance exists, either from before or from the insert above, so First
            // succeeds and its Din is passed to TransferScripts.
            var driverInstance = dbProvider.GetDriverInstances(connection, NewDriverId).First();
            dbProvider.TransferScripts(connection, driverInstance.Din, NewDriverId);
        }
    }
}
