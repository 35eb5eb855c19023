using System.Linq;
using Xunit;

namespace QuariVex.Tests.Start
{
    public class ImporterTests
    {
        [Fact]
        public void ImportRunsThePreparerStepsInOrderThenTheProviderStepsAnnouncingEach()
        {
            using (var db = new TestDatabase().Import(TestDatabase.SampleExport))
            {
                Assert.Null(db.Failure);
                Assert.True(db.Ended);
                Assert.Equal(31 + 46, db.AnnouncedSteps);
                Assert.Equal(db.AnnouncedSteps, db.Steps.Count);
                Assert.Equal(new[]
                {
                    "Host", "Card", "DictionaryValue", "OrganizationStructure", "DictionaryValue", "Person", "AccessLevel", "Driver",
                    "Pass", "AccessLevelStructure", "MapContent", "Map", "MapDevice", "MapPolygon", "OperatorProfile", "Operator",
                    "OperatorProfilePrivileges", "Operator", "DoorZoneDefinition", "DoorZoneMessage", "BConst", "GlobalParams",
                    "PhotoIdentification", "Script", "ScriptTrigger", "ScriptAction", "(без сообщений)", "Host", "MessageProfile",
                    "RedefinedMessage", "PassNumerationSettings", "ServicePart",
                }, db.Steps.Take(32).Select(x => x.Split(':')[0].Replace("Preparer", "")));
            }
        }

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
