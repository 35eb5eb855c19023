/*
 * Runs a whole import through Program with the Oracle provider chosen and checks that it stops at
 * the database version check. The test hooks the Logger failure and end events and rebuilds the
 * program container. It then picks the provider offered under the name "Oracle" and imports the
 * sample export. The finally block unhooks the static events and disposes the container, so later
 * tests neither receive these handlers nor share this container.
 */
using System.Linq;
using Autofac;
using Oracle.ManagedDataAccess.Client;
using VersionConverter;
using VersionConverter.Common;
using Xunit;

namespace QuariVex.Tests.Oracle
{
    [Collection("OracleStatementLog")]
    public class OracleWizardTests
    {
        [Fact]
        public void ImportWithOracleStopsAtTheVersionCheckAndShowsWhy()
        {
            string failure = null;
            var ended = false;
            Logger.MainOperationFailed onFailed = x => failure = x;
            Logger.MainOperationEndedHandler onEnded = () => ended = true;
            Logger.OnMainOperationFailed += onFailed;
            Logger.OnMainOperationEnded += onEnded;
            OracleStatementLog.Clear();
            // Program.Container is static, so a fresh one is built here for this test alone.
            Program.Container = Program.BuildContainer();
            try
            {
                // The wizard's choice among the offered providers, by name.
                var offered = Program.Container.Resolve<System.Collections.Generic.IEnumerable<IDatabaseProviderViewModel>>().ToList();
                Assert.Contains(offered, x => x.Name == "PostgreSQL");
                Program.DatabaseProviderViewModel = offered.Single(x => x.Name == "Oracle");
                Program.MigrateVideoDriver = false;

                Importer.Import(TestDatabase.SampleExport);
            }
            finally
            {
                Logger.OnMainOperationFailed -= onFailed;
                Logger.OnMainOperationEnded -= onEnded;
                Program.Container.Dispose();
            }

            // The end event never fires, the failure text starts with the version message, and the
            // log holds exactly one statement, the db_history query.
            Assert.False(ended);
            Assert.StartsWith("Не удалось определить версию базы данных", failure);
            // Only the version query reached the stand-in.
            Assert.Contains("db_history", Assert.Single(OracleStatementLog.Statements).CommandText);
        }
    }
}
