using System;
using System.IO;
using System.Xml.Linq;
using OpenMcdf;
using Xunit;

namespace QuariVex.Tests.Video
{
    /// <summary>
    /// A copy of the sample export with the old video driver (0x70000000) listed first, imported into
    /// a fresh database whose device ids start at 1000: its logic device gets 1000, the recorder 1001
    /// with camera 1002, the recognition server 1003. The Config names them by their old sdns (701-703),
    /// which the driver's sdn converter turns into the new ones. The camera carries a script action and a message trigger
    /// of the old driver's types, with counterparts of the new driver's type.
    /// </summary>
    internal static class VideoExport
    {
        public const int UtvDriverId = 0x70000000;
        public const int Recorder = 1001, Camera = 1002, Server = 1003;
        public const int OldRecorder = 701, OldCamera = 702, OldServer = 703;
        private const int OldActionType = 9000, OldMessageType = 9100;

        public static TestDatabase Import(bool migrate, Action<Storage> config, int newDriverId, string arrangeSql = "")
        {
            var db = new TestDatabase(migrate);
            db.Execute(db.Name, $@"select setval('driver.devices_device_id_seq', 1000, false);
insert into driver.action_types values ({OldActionType}, {UtvDriverId}, 1, 5), ({OldActionType + 1}, {newDriverId}, 1, 5);
insert into driver.message_types values ({OldMessageType}, {UtvDriverId}, 1, 3, 'old'), ({OldMessageType + 1}, {newDriverId}, 1, 3, 'new');
insert into script.actions (target_device_id, script_device_id, action_type_id, execution_order) values ({Camera}, 0, {OldActionType}, 1);
insert into script.device_message_triggers (trigger_id, device_id, driver_message_type_id) values (0, {Camera}, {OldMessageType});
{arrangeSql}");
            var folder = Write(config);
            try
            {
                return db.Import(folder);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>The root's BObjList: a storage of another system, then one of the given class that fill completes.</summary>
        public static Action<Storage> Config(Guid objectClass, Action<Storage> fill) => root =>
        {
            var list = root.CreateStorage("BObjList");
            list.CreateStorage("Other").Put("ObjectClass", Guid.NewGuid());
            fill(list.CreateStorage("System").Put("ObjectClass", objectClass));
        };

        /// <summary>A child of the storage's BObjList (created on first use) with its Sdn.</summary>
        public static Storage Child(this Storage storage, string name, int sdn)
        {
            var list = storage.TryOpenStorage("BObjList", out var existing) ? existing : storage.CreateStorage("BObjList");
            return list.CreateStorage(name).Put("Sdn", (ulong)sdn);
        }

        public static string Param(this TestDatabase db, int sdn, string key) =>
            db.Scalar($"select specific_params::jsonb ->> '{key}' from driver.devices where device_id = {sdn}") as string;

        public static object Column(this TestDatabase db, int sdn, string column) =>
            db.Scalar($"select {column} from driver.devices where device_id = {sdn}");

        /// <summary>
        /// Asserts what every adapter does: one instance of the new type, its logic device marked
        /// ConfigMoved, the recorder under that logic device, the camera on the instance, the scripts
        /// moved to the new types and the old instance gone with its devices. Returns the instance's din.
        /// </summary>
        public static int AssertMoved(TestDatabase db, int newDriverId)
        {
            Assert.Null(db.Failure);
            Assert.Equal(1L, db.Count("driver.instances", $"driver_type_id = {newDriverId}"));
            Assert.Equal(0L, db.Count("driver.instances", $"driver_type_id = {UtvDriverId}"));
            Assert.Equal(0L, db.Count("driver.devices", "driver_instance_id not in (select driver_instance_id from driver.instances)"));
            var din = Convert.ToInt32(db.Scalar($"select driver_instance_id from driver.instances where driver_type_id = {newDriverId}"));
            var logic = Convert.ToInt32(db.Scalar($"select device_id from driver.devices where driver_instance_id = {din} and parent_device_id is null"));
            Assert.Equal("true", db.Param(logic, "ConfigMoved"));
            Assert.Equal(din, db.Column(Recorder, "driver_instance_id"));
            Assert.Equal(logic, db.Column(Recorder, "parent_device_id"));
            Assert.Equal(din, db.Column(Camera, "driver_instance_id"));
            Assert.Equal(OldActionType + 1, db.Scalar($"select action_type_id from script.actions where target_device_id = {Camera}"));
            Assert.Equal(OldMessageType + 1, db.Scalar($"select driver_message_type_id from script.device_message_triggers where device_id = {Camera}"));
            return din;
        }

        public static string Write(Action<Storage> config)
        {
            var folder = TestDatabase.CopySampleExport();
            var manifestPath = Path.Combine(folder, "Drivers", "Drivers.xml");
            var manifest = XElement.Load(manifestPath);
            manifest.AddFirst(new XElement("driver", new XAttribute("name", "Video"), new XAttribute("driverId", UtvDriverId)));
            manifest.Save(manifestPath);

            var driver = new XElement("driver", new XAttribute("id", 7), new XAttribute("name", "Видео"), new XAttribute("socketId", 1), new XAttribute("oldSdn", 700),
                Device("Регистратор", 2, 1, OldRecorder, Device("Камера 1", 1, 1, OldCamera)),
                Device("Сервер распознавания", 3, 2, OldServer),
                new XElement("SpecificParams", new XElement("SpecificParams",
                    new XElement("Config", Convert.ToBase64String(CompoundConfig.Build(config))))));
            Directory.CreateDirectory(Path.Combine(folder, "Drivers", "Video"));
            new XElement("driverList", driver).Save(Path.Combine(folder, "Drivers", "Video", "Driver.xml"));
            return folder;
        }

        private static XElement Device(string name, int devType, int address, int oldSdn, params XElement[] children) =>
            new XElement("device", new XAttribute("name", name), new XAttribute("devType", devType), new XAttribute("visible", true),
                new XAttribute("address", address), new XAttribute("oldSdn", oldSdn), children);
    }
}
