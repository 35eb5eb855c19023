/*
 * Imports a generated export into a test database for each video system and checks where its
 * recorders, cameras and servers end up. The object class in the system storage decides the target
 * driver id: Intellect 368, VideoNovaB 371, Domination 370 and SecurOS 376. Each migrating test
 * calls AssertMoved for the checks shared by all systems, then checks the specific params its
 * adapter writes. Two tests cover the cases where nothing moves: the migrate flag off, and a logic
 * device already marked ConfigMoved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using OpenMcdf;
using QuariVex.VideoMigration.Domination;
using QuariVex.VideoMigration.Intellect;
using QuariVex.VideoMigration.VideoNovaB;
using VersionConverter.Common;
using Xunit;
using static QuariVex.Tests.Video.VideoExport;

namespace QuariVex.Tests.Video
{
    public class VideoMigrationTests
    {
        /// <summary>
        /// ObjectClass values written into the system storage; each one selects the adapter that
        /// moves the export.
        /// </summary>
        private static readonly Guid Intellect = new Guid("5f459943-92a0-4cfb-9ac4-1da0f7ccdb2a");
        private static readonly Guid SecurOS = new Guid("57B3A35F-499F-4FB6-89EA-FF675A204724");
        private static readonly Guid VideoNovaB = new Guid("3ED3DDC4-D9F6-4D0A-AD55-60AE050063F3");
        private static readonly Guid RecognizeServer = new Guid("FDF4DA2A-8120-471D-99A4-A8A69BC11F3F");
        private static readonly Guid Domination = new Guid("F6727591-A24B-4b7e-AE47-F0F878962523");

        // An instance 500 of the given type and, when params are given, its logic device 900.
        private static string Existing(int driverId, string logicParams = null) =>
            $"insert into driver.instances values (500, {driverId}, 1, 'existing');" +
            (logicParams == null ? "" : $"insert into driver.devices values (900, 500, 'existing', 0, 0, false, true, null, '{logicParams}');");

        // Recorder 1001 with camera 1002 below the system storage, as Intellect, SecurOS and Domination read them.
        private static Action<Storage> Recorders(Guid objectClass, Action<Storage> recorder, Action<Storage> camera) =>
            Config(objectClass, system =>
            {
                // HostName becomes the recorder's Host param, and Connected false makes the device
                // inactive.
                var dvr = system.Child("Dvr", OldRecorder).Put("HostName", "10.0.0.5").Put("Connected", false);
                // Tests pass null here when the recorder needs nothing beyond these defaults.
                recorder?.Invoke(dvr);
                // Each camera gets AlarmEnabled false and input 3 before the test's own settings,
                // so an empty action still yields a full camera.
                camera(dvr.Child("Cam", OldCamera).Put("BDvrMotion.AlarmEnabled", false).Put("BDvrCamera.Input", 3));
            });

        // BDvrRecording.Duration.ItemIndex is too long for one entry name, so it is stored as a path.
        private static void Duration(Storage camera, int index) =>
            camera.CreateStorage("BDvrRecording").CreateStorage("Duration").Put("ItemIndex", index);

        [Fact]
        public void IntellectMovesRecordersToANewInstanceWithArchiveSettings()
        {
            // ThreadRecordArchive becomes ArchiveRecordStream, and duration index 3 becomes
            // ArchiveRecordTime 30 (index 4 gives 60 in the SecurOS test).
            using (var db = Import(true, Recorders(Intellect, null,
                cam => Duration(cam.Put("ThreadRecordArchive", "low"), 3)), 368))
            {
                AssertMoved(db, 368);
                Assert.Equal("Интеллект", db.Scalar("select name from driver.instances where driver_type_id = 368"));
                Assert.Equal("10.0.0.5", db.Param(Recorder, "Host"));
                // Follows from Connected false in Recorders.
                Assert.Equal(false, db.Column(Recorder, "active"));
                // Intellect keeps input 3 as address 3, while VideoNovaB and Domination store 2.
                Assert.Equal(3, db.Column(Camera, "address"));
                Assert.Equal("false", db.Param(Camera, "AlarmEnabled"));
                Assert.Equal("low", db.Param(Camera, "ArchiveRecordStream"));
                Assert.Equal("30", db.Param(Camera, "ArchiveRecordTime"));
            }
        }

        [Fact]
        public void SecurOSReusesTheExistingInstanceAndLogicDevice()
        {
            // Instance 500 of type 376 already exists with logic device 900, so both should be
            // reused.
            using (var db = Import(true, Recorders(SecurOS, null, cam => Duration(cam, 4)), 376,
                Existing(376, "{\"Kept\": \"yes\"}")))
            {
                // AssertMoved returns the instance's din, and 500 shows that no second instance
                // was created.
                Assert.Equal(500, AssertMoved(db, 376));
                // The existing logic device keeps params that the migration does not set.
                Assert.Equal("yes", db.Param(900, "Kept"));
                Assert.Equal("10.0.0.5", db.Param(Recorder, "Host"));
                Assert.Equal(3, db.Column(Camera, "address"));
                Assert.Equal("60", db.Param(Camera, "ArchiveRecordTime"));
            }
        }

        [Fact]
        public void VideoNovaBMovesRecordersAndRecognitionServersAndAddsCameraLicences()
        {
            var config = Config(VideoNovaB, system =>
            {
                // System-level credentials become the recorder's Login and Password.
                system.Put("userName", "admin").Put("password", "secret");
                system.Child("Dvr", OldRecorder).Put("HostName", "10.0.0.5").Put("Port", 8000)
                    .Child("Cam", OldCamera).Put("BDvrCamera.Input", 3);
                // The recognition server is found by its own ObjectClass, and its NumberIPAddress
                // becomes Host.
                system.Child("Srv", OldServer).Put("ObjectClass", RecognizeServer).Put("NumberIPAddress", "10.0.0.9").Put("ConnectionState", false);
            });
            using (var db = Import(true, config, 371))
            {
                var din = AssertMoved(db, 371);
                // Each device kind gets its own InternalType: 2 recorder, 4 camera, 3 server and 5
                // licence.
                Assert.Equal(new[] { "10.0.0.5", "admin", "secret", "8000", "2" }, new[] { "Host", "Login", "Password", "Port", "InternalType" }.Select(k => db.Param(Recorder, k)));
                Assert.Equal(2, db.Column(Camera, "address"));
                Assert.Equal("4", db.Param(Camera, "InternalType"));
                Assert.Equal("10.0.0.9", db.Param(Server, "Host"));
                Assert.Equal("3", db.Param(Server, "InternalType"));
                Assert.Equal(din, db.Column(Server, "driver_instance_id"));
                // The licence is a type 37 device named AnalyticLicenseObj under the camera, with
                // one permission row for that role and action code.
                var licence = Convert.ToInt32(db.Scalar($"select device_id from driver.devices where device_type_id = 37 and parent_device_id = {Camera} and name = 'AnalyticLicenseObj'"));
                Assert.Equal("5", db.Param(licence, "InternalType"));
                Assert.Equal(1L, db.Count("operator.device_permissions", $"device_id = {licence} and operator_role_id = -66 and action_code = 65520"));
            }
        }

        [Fact]
        public void DominationInsertsOnlyItsLogicDeviceUnderTheExistingInstance()
        {
            // The camera action is empty, so the camera keeps only the defaults from Recorders.
            var config = Recorders(Domination, dvr => dvr.Put("Port", 8000), cam => { });
            // Existing(370) inserts no logic device, so one must be added under instance 500.
            using (var db = Import(true, config, 370, Existing(370)))
            {
                Assert.Equal(500, AssertMoved(db, 370));
                // With no credentials in the config, Login and Password fall back to guest.
                Assert.Equal(new[] { "10.0.0.5", "guest", "guest", "8000" }, new[] { "Host", "Login", "Password", "Port" }.Select(k => db.Param(Recorder, k)));
                Assert.Equal(2, db.Column(Camera, "address"));
                Assert.Equal("false", db.Param(Camera, "AlarmEnabled"));
                Assert.Equal(1L, db.Count("driver.devices", $"device_type_id = 37 and parent_device_id = {Camera}"));
            }
        }

        [Fact]
        public void WithTheFlagOffTheVideoDriverIsImportedAsItIs()
        {
            // With migrate false the export is imported unchanged under the old driver.
            using (var db = Import(false, Recorders(Intellect, null, cam => { }), 368))
            {
                Assert.Null(db.Failure);
                Assert.Equal(0L, db.Count("driver.instances", "driver_type_id in (368, 370, 371, 376)"));
                var din = db.Scalar($"select driver_instance_id from driver.instances where driver_type_id = {UtvDriverId}");
                Assert.Equal(din, db.Column(Camera, "driver_instance_id"));
                // No specific params are taken from the config, so Host stays null.
                Assert.Null(db.Param(Recorder, "Host"));
                // Address 1 comes from the export's device attribute, not from the camera input.
                Assert.Equal(1, db.Column(Camera, "address"));
                Assert.Equal(0L, db.Count("driver.devices", "device_type_id = 37"));
                // The script action keeps the old driver's action type.
                Assert.Equal(9000, db.Scalar($"select action_type_id from script.actions where target_device_id = {Camera}"));
            }
        }

        [Theory]
        [InlineData("5f459943-92a0-4cfb-9ac4-1da0f7ccdb2a", 368, typeof(IntellectAdapter))]
        [InlineData("3ED3DDC4-D9F6-4D0A-AD55-60AE050063F3", 371, typeof(VideoNovaBAdapter))]
        [InlineData("F6727591-A24B-4b7e-AE47-F0F878962523", 370, typeof(DominationAdapter))]
        public void ALogicDeviceAlreadyMarkedConfigMovedMakesTheAdapterPrepareNothing(string objectClass, int driverId, Type adapterType)
        {
            // The existing logic device is already ConfigMoved, so the migration must leave
            // everything as it is.
            using (var db = Import(true, Recorders(new Guid(objectClass), null, cam => { }), driverId, Existing(driverId, "{\"ConfigMoved\": true}")))
            {
                Assert.Null(db.Failure);
                // The adapter is taken from the container that ran the import, so its HasChanges
                // reflects this run.
                var adapter = Program.Container.Resolve<IEnumerable<ICustomVideoDriverAdapter>>().Single(x => x.GetType() == adapterType);
                Assert.False(adapter.HasChanges);
                // Only the existing logic device 900 belongs to instance 500, so nothing was moved
                // to it.
                Assert.Equal(1L, db.Count("driver.devices", "driver_instance_id = 500"));
                Assert.Equal(9000, db.Scalar($"select action_type_id from script.actions where target_device_id = {Camera}"));
            }
        }
    }
}
