/*
 * Moves video devices from an old driver configuration, read from a storage tree, onto a VideoNova
 * B driver instance in two stages. TryPrepareChanges scans the driver list storage for the first
 * entry whose ObjectClass matches VnbGuid. It finds or builds the driver instance and its logic
 * device, rewires each registrator, recognize server and camera device to them, and plans one
 * hidden license object per camera. The prepared state lives in the instance fields, so
 * ImportChanges must run after a successful TryPrepareChanges on the same instance. ImportChanges
 * writes that state through the database provider and then transfers scripts.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using VersionConverter.Common;
using VersionConverter.Common.Entities;

namespace QuariVex.VideoMigration.VideoNovaB
{
    /// <summary>
    /// Values written to each device's InternalType specific parameter to mark its role under the
    /// new driver; Unknown and Driver are never written by this class.
    /// </summary>
    public enum InternalDevType
    {
        Unknown = 0,
        Driver = 1,
        Registrator = 2,
        RecognizeServer = 3,
        Camera = 4,
        AnalyticLicense = 5,
    }

    public class VideoNovaBAdapter : ICustomVideoDriverAdapter
    {
        /// <summary>
        /// Driver id whose first video driver instance supplies the socket for a newly built
        /// instance; First throws if the data context has none.
        /// </summary>
        private const int UtvDriverId = 0x70000000;

        /// <summary>
        /// Driver type that must be installed in the target database and that owns the instance
        /// every migrated device is moved to.
        /// </summary>
        private const int NewDriverId = 371;

        /// <summary>
        /// ObjectClass marking the driver list entry to migrate.
        /// </summary>
        private static readonly Guid VnbGuid = new Guid("3ED3DDC4-D9F6-4D0A-AD55-60AE050063F3");
        /// <summary>
        /// Child ObjectClass that selects recognize server setup; every other class is treated as a
        /// registrator.
        /// </summary>
        private static readonly Guid RecognizeServerGuid = new Guid("FDF4DA2A-8120-471D-99A4-A8A69BC11F3F");

        /// <summary>
        /// Existing devices to update on import; null means nothing was prepared, which is what
        /// HasChanges tests.
        /// </summary>
        private List<Device> _listToUpdate;
        /// <summary>
        /// Maps a camera Sdn to its planned license object; filled during preparation and read by
        /// key for each camera in ImportChanges.
        /// </summary>
        private Dictionary<int, Device> _cameraLicenseObjectMap;
        
        /// <summary>
        /// Set only when no instance existed, so ImportChanges inserts only what is new;
        /// _driverLogicDevice follows the same rule.
        /// </summary>
        private DriverInstance _driverInstance;
        private Device _driverLogicDevice;

        public bool HasChanges => _listToUpdate != null;
        
        public bool TryPrepareChanges(IVideoMigrationDataContext dataContext, IDatabaseProvider dbProvider,
            DbConnection connection, StorageProxy dvrListStorage, IProgressObserver progress)
        {
            // Without the target driver type installed nothing can be migrated, so preparation
            // fails and the state stays empty.
            if (!dbProvider.CheckDriverTypeInstalled(connection, NewDriverId))
            {
                return false;
            }
            
            // Only the first storage whose class matches is migrated, because the loop returns
            // from inside that match; if none matches, the method returns false.
            foreach (var storage in dvrListStorage.SubStorageNames.Select(dvrListStorage.CreateStorage))
            {
                var objectClass = storage.ReadGuid("ObjectClass", Guid.Empty);
                if (!VnbGuid.Equals(objectClass))
                {
                    storage.Dispose();
                    continue;
                }
                
                // Prefers the instance already in the database; only a newly built one is kept in
                // _driverInstance, which later decides both the insert and the extra note in the
                // progress message.
                var driverInstance = dbProvider.GetDriverInstances(connection, NewDriverId).FirstOrDefault() 
                                     ?? (_driverInstance = new DriverInstance
                                     {
                                         Din = dataContext.GetNextDriverInstanceId(),
                                         DriverId = NewDriverId,
                                         Name = "VideoNova B",
                                         Socket = dataContext.GetVideoDriverInstances(UtvDriverId).First().Socket,
                                     });

                // From here HasChanges is true, unless the ConfigMoved check below clears the
                // list.
                _listToUpdate = new List<Device>();

                var driverLogicDevice = dbProvider.GetDriverLogicDevice(connection, driverInstance.Din);
                if (driverLogicDevice == null)
                {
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
                    // ConfigMoved on an existing logic device means a previous run already
                    // migrated this configuration, so the list is cleared and nothing is prepared;
                    // the flag written below is what stops a repeat run here.
                    if (driverLogicDevice.SpecificParams.ReadBool("ConfigMoved"))
                    {
                        storage.Dispose();
                        _listToUpdate = null;
                        return false;
                    }
                    _listToUpdate.Add(driverLogicDevice);
                }
                
                driverLogicDevice.SpecificParams.WriteBool("ConfigMoved", true);

                var objectList = storage.CreateStorage("BObjList");
                int registratorsCount = 0, recognizeServersCount = 0, camerasCount = 0;

                // Credentials are read once from the driver entry and shared by every registrator,
                // defaulting to guest.
                var login = storage.ReadString("userName", "guest");
                var password = storage.ReadString("password", "guest");

                foreach (var child in objectList.SubStorageNames.Select(objectList.CreateStorage))
                using (child)
                {
                    // A zero Sdn means the child has no device to move, so it is skipped without
                    // counting.
                    var id = (int)child.ReadUnsignedLong("Sdn");
                    if (id == 0)
                    {
                        continue;
                    }
                    
                    var device = dataContext.GetVideoDriverDevice(id);
                    _listToUpdate.Add(device);

                    device.DeviceNo = driverInstance.Din;
                    device.ParentId = driverLogicDevice.Sdn;

                    if (!child.ReadGuid("ObjectClass", Guid.Empty).Equals(RecognizeServerGuid))
                    {
                        registratorsCount++;
                        InitRegistratorDevice(device, child, login, password);
                    }
                    else
                    {
                        recognizeServersCount++;
                        InitRecognizeServerDevice(device, child);
                        // Recognize servers have no camera list, so the camera loop is skipped for
                        // them.
                        continue;
                    }

                    using (var cameraList = child.CreateStorage("BObjList"))
                    foreach (var cameraStorage in cameraList.SubStorageNames.Select(cameraList.CreateStorage))
                    using (cameraStorage)
                    {
                        // Counted before the Sdn check, so a camera entry with a zero Sdn still
                        // adds to the reported count.
                        camerasCount++;
                        id = (int)cameraStorage.ReadUnsignedLong("Sdn");
                        if (id == 0)
                        {
                            continue;
                        }
                        
                        device = dataContext.GetVideoDriverDevice(id);
                        _listToUpdate.Add(device);

                        device.DeviceNo = driverInstance.Din;
                        InitCameraDevice(device, cameraStorage);
                    }
                }
                objectList.Dispose();

                // DeviceType comes from the devices as loaded, so cameras are picked by type
                // rather than by where they sat in the tree; each gets a hidden license object
                // parented to it, given a fresh Sdn now but inserted only on import.
                foreach (var cameraDevice in _listToUpdate.Where(x => x.DeviceType == (int) DevType.Camera))
                {
                    var analyticLicenseObject = new Device
                    {
                        Sdn = dataContext.GetNextDeviceId(),
                        Visible = false,
                        DeviceNo = cameraDevice.DeviceNo,
                        ParentId = cameraDevice.Sdn,
                        DeviceType = (int) DevType.VideoRegCamera,
                        Name = "AnalyticLicenseObj",
                    };

                    if (_cameraLicenseObjectMap == null)
                    {
                        _cameraLicenseObjectMap = new Dictionary<int, Device>();
                    }
                                
                    // Keyed by camera Sdn, so a repeated Sdn keeps the last object built.
                    _cameraLicenseObjectMap[cameraDevice.Sdn] = analyticLicenseObject;
                }

                // Reports registrator and camera counts, with a note on the new driver instance
                // only when one was built.
                progress.NotifyProgress(
                    $"Подготовлены изменения для перехода \"Драйвер Бастион-2 - Видео\" -> \"Бастион-2 - VideoNova B\" " +
                    $"(количество регистраторов: {registratorsCount}, камер: {camerasCount})" +
                    (_driverInstance != null
                        ? ". Новый экземпляр драйвера с названием \"" +
                          $"{_driverInstance.Name}\" подготовлен для добавления, поскольку он не был найден в целевой БД"
                        : string.Empty)
                );
            
                storage.Dispose();
                return true;
            }

            return false;
        }

        private static void InitCameraDevice(Device device, StorageProxy storage)
        {
            device.SpecificParams.WriteBool("AlarmEnabled",
                storage.ReadBool("BDvrMotion.AlarmEnabled", true)
            );

            var address = storage.ReadInteger("BDvrCamera.Input");
            // Stored input numbers are shifted down by one, so input 1 becomes address 0.
            device.Address = address - 1;
            device.SpecificParams.WriteInt("InternalType", (int)InternalDevType.Camera);
        }

        private static void InitRegistratorDevice(Device device, StorageProxy serverStorage, string login, string password)
        {
            device.SpecificParams.WriteString("Host",serverStorage.ReadString("HostName", "127.0.0.1"));
            device.SpecificParams.WriteString("Login", login);
            device.SpecificParams.WriteString("Password", password);
            device.SpecificParams.WriteInt("Port",serverStorage.ReadInteger("Port", 7000));
            device.IsActive = serverStorage.ReadBool("Connected", true);
            device.SpecificParams.WriteInt("InternalType", (int) InternalDevType.Registrator);
        }
        
        private static void InitRecognizeServerDevice(Device device, StorageProxy serverStorage)
        {
            device.SpecificParams.WriteString("Host", serverStorage.ReadString("NumberIPAddress", "127.0.0.1"));
            // Active state comes from ConnectionState, which defaults to true when absent.
            device.IsActive = serverStorage.ReadBool("ConnectionState", true);
            device.SpecificParams.WriteInt("InternalType", (int) InternalDevType.RecognizeServer);
        }

        public void ImportChanges(IDatabaseProvider dbProvider, DbConnection connection, IProgressObserver progress)
        {
            if (!HasChanges)
            {
                return;
            }

            progress.NotifyProgress("Применение изменений для перехода \"Драйвер Бастион-2 - Видео\" -> \"Бастион-2 - VideoNova B\"");

            // Inserts follow dependency order, the driver instance first and then its logic
            // device, before the devices that point to them through DeviceNo and ParentId are
            // updated.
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
                if (device.DeviceType == (int)DevType.Camera)
                {
                    // Every camera in the list has an entry, because both loops walk the same list
                    // with the same DeviceType test.
                    var analyticLicenseObject = _cameraLicenseObjectMap[device.Sdn];
                    dbProvider.InsertDevice(connection, analyticLicenseObject);
                    dbProvider.SetPermissions(connection, analyticLicenseObject.Sdn, 7, 0xFFF0);
                    dbProvider.SetPermissions(connection, analyticLicenseObject.Sdn, -66, 0xFFF0);
                    // InternalType is written after the insert and saved by the following update,
                    // so the stored row carries it.
                    analyticLicenseObject.SpecificParams.WriteInt("InternalType", (int)InternalDevType.AnalyticLicense);
                    dbProvider.UpdateDevice(connection, analyticLicenseObject);
                }
            }

            // Re-reads the instance from the database, which now holds it even when it was built
            // during preparation, to get the Din for the script transfer.
            var driverInstance = dbProvider.GetDriverInstances(connection, NewDriverId).First();
            dbProvider.TransferScripts(connection, driverInstance.Din, NewDriverId);
        }

    }
}
