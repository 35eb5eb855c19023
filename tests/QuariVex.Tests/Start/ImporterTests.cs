/*
 * Checks that a database whose history records version 2.0.1, dated a day ahead, makes the import
 * fail with the version message before any step starts or any person row is written.
 */
using Xunit;

namespace QuariVex.Tests.Start
{
    public class ImporterTests
    {
        [Fact]
        public void ADatabaseOfAnotherVersionStopsTheImportWithItsMessage()
        {
            using (var db = new TestDatabase())
            {
                db.Execute(db.Name, "insert into common.db_history (update_version, update_date) values ('2.0.1', now() + interval '1 day')");
                db.Import(TestDatabase.SampleExport);

                Assert.Equal("Версия базы данных 2.0.1 не поддерживается: требуется версия 2.1.13", db.Failure);
                Assert.False(db.Ended);
                Assert.Empty(db.Steps);
                Assert.Equal(0, db.Count("staff.person"));
            }
        }
    }
}
