using System;
using System.IO;
using Xunit;

namespace QuariVex.Tests.Postgres
{
    /// <summary>Imports of a copy of the sample export with one file changed, each into a fresh database.</summary>
    public class ModifiedExportTests
    {
        [Fact]
        public void UnmappedDeviceGroupIsSkippedAndLaterGroupsLand()
        {
            // The first of Orion's two groups gets an owner the export does not have.
            var folder = Change(Path.Combine("Drivers", "Orion", "DeviceGroup.xml"), "ownerOldSdn=\"106\"", "ownerOldSdn=\"999\"");
            try
            {
                using (var db = new TestDatabase())
                {
                    db.Execute(db.Name, PostgresImportFixture.ReferenceRows);
                    db.Import(folder);
                    Assert.Null(db.Failure);
                    var rows = Convert.ToString(db.Scalar(@"select string_agg(o.name || ' > ' || m.name, ';' order by m.name collate ""C"")
  from driver.device_group_contents c join driver.devices o on o.device_id = c.owner_device_id join driver.devices m on m.device_id = c.member_device_id"));
                    Assert.Equal("Раздел 2 (склад) > Реле 1 (сирена);Раздел 2 (склад) > Шлейф 2 (склад)", rows);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ASecondImportNamesEachScriptCopyAndPutsItUnderItsOwnDatabasesExternalCommands()
        {
            // Script 1 gets a third trigger profile list, so two copies besides the script itself.
            var folder = Change("ScriptTriggers.xml", "</scriptTriggerList>",
                "<scriptTrigger reactId=\"4\" scNo=\"1\" enabledProfileList=\"2\" sdn=\"202\" devType=\"31\" msgCode=\"10\" paramValue=\"\" /></scriptTriggerList>");
            try
            {
                using (var first = new TestDatabase())
                    Assert.Null(first.Import(TestDatabase.SampleExport).Failure);

                using (var db = new TestDatabase())
                {
                    // In this database "Внешние команды" is instance 50.
                    db.Execute(db.Name, @"delete from driver.instances where driver_type_id = 5;
insert into driver.instances (driver_instance_id, driver_type_id, driver_host_id, name) values (50, 5, 1, 'Внешние команды');
insert into driver.devices (driver_instance_id, name, device_type_id, address, visible, active) values (50, 'Внешние команды', 0, 0, true, true);");
                    db.Import(folder);
                    Assert.Null(db.Failure);
                    Assert.Equal("Открыть проходную;Открыть проходную2;Открыть проходную3;Тревога в офисе", Convert.ToString(db.Scalar(
                        @"select string_agg(s.name, ';' order by s.name collate ""C"") from driver.devices s join driver.devices p on p.device_id = s.parent_device_id
 where s.driver_instance_id = 50 and p.driver_instance_id = 50 and p.device_type_id = 0 and s.device_type_id = 46")));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>A copy of the sample export whose file has its one occurrence of a text replaced.</summary>
        private static string Change(string file, string text, string replacement)
        {
            var folder = TestDatabase.CopySampleExport();
            var path = Path.Combine(folder, file);
            var content = File.ReadAllText(path);
            Assert.Equal(1, content.Split(new[] { text }, StringSplitOptions.None).Length - 1);
            File.WriteAllText(path, content.Replace(text, replacement));
            return folder;
        }
    }
}
