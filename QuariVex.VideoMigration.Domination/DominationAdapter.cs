/*
 * Migrates recorder and camera settings from a legacy storage tree into device records for driver
 * type 370, in two phases. TryPrepareChanges opens the first sub-storage whose ObjectClass matches
 * the GUID. It finds or creates a driver instance and a driver logic device, rewrites the recorder
 * and camera devices, and builds one hidden license device per camera, keeping all of this in
 * fields. ImportChanges later writes that state through the database provider and transfers
 * scripts. Registration makes the adapter a single instance, so the fields set by the first call
 * are still there for the second.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Autofac;
using VersionConverter.Common;
using VersionConverter.Common.Entities;

namespace QuariVex.VideoMigration.Domination
{
    /// <summary>
    /// Custom driver adapter for "Driver Bastion-2 - Video" to "Bastion-2 - Domination" transition
    /// </summary>
    public class DominationAdapter: ICustomVideoDriverAdapter
    {
        /// <summary>
        /// Compared with each DVR storage's ObjectClass; only a storage carrying this value is
        /// migrated.
        /// </summary>
        private static readonly Guid DominationGuid = new Guid("F6727591-A24B-4b7e-AE47-F0F878962523");
        /// <summary>
        /// An existing instance of this driver supplies the Socket for a newly created Domination
        /// instance.
        /// </summary>
        private const int UtvDriverId = 0x70000000;
        /// <summary>
        /// Must be installed for any migration to happen, and is used both to look up and to create
        /// the instance.
        /// </summary>
        private const int NewDriverId = 370;
        private const int CameraDeviceType = 1;
        private const int CameraAnalyticLicenseDeviceType = 37;

        /// <summary>
        /// Stays null until a matching storage is prepared. It then holds the existing logic
        /// device, if there is one, followed by recorders and cameras in the order they were
        /// visited.
        /// </summary>
        private List<Device> _listToUpdate;
        /// <summary>
        /// Maps a camera Sdn to its license device. ImportChanges looks up every camera of
        /// _listToUpdate here.
        /// </summary>
        private Dictionary<int, Device> _cameraLicenseObjectMap;
        /// <summary>
        /// Set only when the target database has no instance of the new driver, so ImportChanges
        /// inserts it.
        /// </summary>
        private DriverInstance _driverInstance;
        /// <summary>
        /// Set only when no logic device exists yet; otherwise the existing one is updated through
        /// _listToUpdate.
        /// </summary>
        private Device _driverLogicDevice;

        public bool HasChanges => _listToUpdate != null;

        /// <summary>.Prepares changes <see cref="ICustomVideoDriverAdapter.TryPrepareChanges"/></summary>
        public bool TryPrepareChanges(IVideoMigrationDataContext dataContext, IDatabaseProvider dbProvider,
            DbConnection connection, StorageProxy dvrListStorage, IProgressObserver progress)
        {
            // Missing driver, nothing to do
            if (!dbProvider.CheckDriverTypeInstalled(connection, NewDriverId)) return false;

            StorageProxy objectStorage;
            // Select is lazy, so storages after the first match are never opened; non-matching
            // ones are disposed at once.
            foreach (var storage in dvrListStorage.SubStorageNames.Select(dvrListStorage.CreateStorage))
            {
                var objectClass = storage.ReadGuid("ObjectClass", Guid.Empty);
                if (!DominationGuid.Equals(objectClass))
                {
                    storage.Dispose();
                    continue;
                }

                // Reuses the first existing instance. Otherwise it reserves a new Din and copies
                // Socket from the first legacy instance, and First throws if there is none.
                var driver = dbProvider.GetDriverInstances(connection, NewDriverId).FirstOrDefault() ?? (_driverInstance = 
                    new DriverInstance
                    {
                        Din = dataContext.GetNextDriverInstanceId(),
                        DriverId = NewDriverId,
                        Name = "Domination",
                        Socket = dataContext.GetVideoDriverInstances(UtvDriverId).First().Socket
                    });

                // From here on HasChanges is true unless the ConfigMoved branch resets it.
                _listToUpdate = new List<Device>();
                    
                var driverLogicDevice = dbProvider.GetDriverLogicDevice(connection, driver.Din);
                if (driverLogicDevice == null)
                {
                    _driverLogicDevice = driverLogicDevice = new Device
                    {
                        Sdn = dataContext.GetNextDeviceId(),
                        DeviceNo = driver.Din,
                        Name = driver.Name,
                        DeviceType = (int)DevType.Driver,
                        Visible = false,
                        Address = 0,
                        IsActive = true
                    };
                }
                else
                {
                    // A logic device already marked ConfigMoved means the migration ran before.
                    // Clearing the list makes HasChanges false, so ImportChanges does nothing.
                    if (driverLogicDevice.SpecificParams.ReadBool("ConfigMoved", false))
                    {
                        storage.Dispose();
                        _listToUpdate = null;
                        return false;
                    }

                    // The existing logic device goes into the update list so that the ConfigMoved
                    // flag written below is saved.
                    _listToUpdate.Add(driverLogicDevice);
                }

                driverLogicDevice.SpecificParams.WriteBool("ConfigMoved", true);

                objectStorage = storage.CreateStorage("BObjList");
                var totalDvrCount = 0;
                var totalCameraCount = 0;
                // Credentials are read once from the DVR-list storage and copied to every
                // recorder, defaulting to "guest".
                var login = storage.ReadString("userName", "guest");
                var password = storage.ReadString("password", "guest");
                foreach (var recorderStorage in objectStorage.SubStorageNames.Select(objectStorage.CreateStorage))
                using (recorderStorage)
                {

                    // An Sdn of 0 has no matching device and is skipped without being counted.
                    var recorderSdn = (int)recorderStorage.ReadUnsignedLong("Sdn");
                    if (recorderSdn == 0) continue;

                    var recorderDevice = dataContext.GetVideoDriverDevice(recorderSdn);
                    _listToUpdate.Add(recorderDevice);
                    recorderDevice.DeviceNo = driver.Din;
                    // Recorders are moved under the new driver's logic device and instance number.
                    recorderDevice.ParentId = driverLogicDevice.Sdn;
                        
                    recorderDevice.SpecificParams.WriteString("Host", recorderStorage.ReadString("HostName", "127.0.0.1"));
                    recorderDevice.SpecificParams.WriteString("Login", login);
                    recorderDevice.SpecificParams.WriteString("Password", password);
                    recorderDevice.SpecificParams.WriteInt("Port", recorderStorage.ReadInteger("Port", 7000));
                    recorderDevice.IsActive = recorderStorage.ReadBool("Connected", true);
                    totalDvrCount++;

                    using (var camerasStorage = recorderStorage.CreateStorage("BObjList"))
                    foreach (var cameraStorage in camerasStorage.SubStorageNames.Select(camerasStorage.CreateStorage))
                    using (cameraStorage)
                    {
                        // Counted before the Sdn check, so camera entries with Sdn 0 are included
                        // in the reported total.
                        totalCameraCount++;
                        var cameraSdn = (int)cameraStorage.ReadUnsignedLong("Sdn");
                        if (cameraSdn == 0) continue;

                        var cameraDevice = dataContext.GetVideoDriverDevice(cameraSdn);
                        _listToUpdate.Add(cameraDevice);
                        cameraDevice.SpecificParams.WriteBool("AlarmEnabled", cameraStorage.ReadBool("BDvrMotion.AlarmEnabled", true));
                        var channelNum = cameraStorage.ReadInteger("BDvrCamera.Input", 0);
                        // Input is 1-based and Address 0-based, so Input 3 gives Address 2; a
                        // missing Input gives -1.
                        cameraDevice.Address = channelNum - 1;
                        cameraDevice.DeviceNo = driver.Din;
                    }
                }
                objectStorage.Dispose();

                // Assign each camera an analytic license object
                foreach (var cameraDevice in _listToUpdate.Where(x => x.DeviceType == CameraDeviceType))
                {
                    // Only entries with DeviceType 1 get a license, each with its own new Sdn and
                    // the camera as parent.
                    var licenseDevice = new Device
                    {
                        Sdn = dataContext.GetNextDeviceId(),
                        Visible = false, 
                        DeviceNo = cameraDevice.DeviceNo,
                        ParentId = cameraDevice.Sdn,
                        DeviceType = CameraAnalyticLicenseDeviceType,
                        Name = "AnalyticLicenseObj"
                    };
                    
                    // Created lazily, so it stays null when no camera was found.
                    if (_cameraLicenseObjectMap == null)
                        _cameraLicenseObjectMap = new Dictionary<int, Device>();
                    _cameraLicenseObjectMap[cameraDevice.Sdn] = licenseDevice;
                }

                // The message names the new instance only when one had to be created.
                progress.NotifyProgress("Подготовлены изменения для перехода \"Драйвер Бастион-2 - Видео\" -> " +
                                        "\"Бастион-2 - Domination\" " +
                                        $"(количество регистраторов: {totalDvrCount}, камер: {totalCameraCount})" +
                                        $"{(_driverInstance != null ? $". Новый экземпляр драйвера с названием \"{_driverInstance.Name}\" подготовлен для добавления, " +
                                                                            $"поскольку он не был найден в целевой БД" : string.Empty)}");
                // Only the first matching storage is processed.
                storage.Dispose();
                return true;
            }
            // Reached when no sub-storage carries the GUID.
            return false;
        }

        ///<summary>.Imports changes <see cref="ICustomVideoDriverAdapter.ImportChanges"/></summary>
        public void ImportChanges(IDatabaseProvider dbProvider, DbConnection connection, IProgressObserver progress)
        {
            if (!HasChanges)
                return;
            progress.NotifyProgress("Применение изменений для перехода \"Драйвер Бастион-2 - Видео\" -> \"Бастион-2 - Domination\"");

            // The instance and logic device are inserted before the devices that reference the
            // instance's Din and the logic device's Sdn.
            if (_driverInstance != null)
                dbProvider.InsertDriverInstance(connection, _driverInstance);

            if (_driverLogicDevice != null)
                dbProvider.InsertDevice(connection, _driverLogicDevice);

            foreach (var device in _listToUpdate)
            {
                dbProvider.UpdateDevice(connection, device);
                // Uses the same DeviceType test as the license loop in TryPrepareChanges, so every
                // camera here has a map entry.
                if (device.DeviceType == CameraDeviceType)
                {
                    var licenseDevice = _cameraLicenseObjectMap[device.Sdn];
                    dbProvider.InsertDevice(connection, licenseDevice);
                    // Each license device gets the same 0xFFF0 value for the ids 7 and -66.
                    dbProvider.SetPermissions(connection, licenseDevice.Sdn, 7, 0xFFF0);
                    dbProvider.SetPermissions(connection, licenseDevice.Sdn, -66, 0xFFF0);
                }
            }

            // The instance is read back from the database so that both a reused and a
            // just-inserted instance work. First throws if neither exists.
            var driver = dbProvider.GetDriverInstances(connection, NewDriverId).First();
            dbProvider.TransferScripts(connection, driver.Din, NewDriverId);
        }
    }

    /// <summary>Required by Autofac .Net to perform dependency injection.</summary>
    public class Registration : Module
    {
        /// <summary><see cref="Module.Load"/></summary>
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            // SingleInstance keeps one adapter, so state prepared by TryPrepareChanges is what
            // ImportChanges sees.
            builder.RegisterType<DominationAdapter>().AsImplementedInterfaces().SingleInstance();
        }
    }
}
