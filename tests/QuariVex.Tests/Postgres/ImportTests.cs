using System.Linq;
using QuariVex.Preparers;
using Xunit;

namespace QuariVex.Tests.Postgres
{
    public class ImportTests
    {
        [Fact]
        public void CompleteExportImportsThroughEveryStep()
        {
            using (var db = new TestDatabase().Import(TestDatabase.SampleExport))
            {
                Assert.Null(db.Failure);
                Assert.True(db.Ended);
                Assert.Equal(MainImportPreparer.GetOperationsNamesQueue().Count + 46, db.AnnouncedSteps);
                Assert.Equal(db.AnnouncedSteps, db.Steps.Count);
                Assert.StartsWith("HostPreparer", db.Steps[0]);
            }
        }
    }
}
