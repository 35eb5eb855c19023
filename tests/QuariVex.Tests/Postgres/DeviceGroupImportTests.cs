using System;
using System.IO;
using Xunit;

namespace QuariVex.Tests.Postgres
{
    public class DeviceGroupImportTests
    {
        [Fact]
        public void UnmappedDeviceGroupIsSkippedAndLaterGroupsLand()
        {
            var folder = Path.Combine(Path.GetTempPath(), "QuariVexExport_" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(TestDatabase.SampleExport, "*", SearchOption.AllDirectories))
            {
                var target = folder + file.Substring(TestDatabase.SampleExport.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            try
            {
                // The first of Orion's two groups gets an owner the export does not have.
                var groups = Path.Combine(folder, "Drivers", "Orion", "DeviceGroup.xml");
                var text = File.ReadAllText(groups);
                Assert.Equal(1, text.Split(new[] { "ownerOldSdn=\"106\"" }, StringSplitOptions.None).Length - 1);
                File.WriteAllText(groups, text.Replace("ownerOldSdn=\"106\"", "ownerOldSdn=\"999\""));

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
    }
}
