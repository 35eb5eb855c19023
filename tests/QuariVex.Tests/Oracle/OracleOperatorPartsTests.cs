/*
 * Runs the Oracle import parts that OracleDbProviderModule registers, checking the statements they
 * send to an Oracle connection. Each test builds an Autofac container around its own
 * ImportContext, which is started on a fresh temporary export folder. The test writes prepared
 * entity files through that context and switches it to the import phase. It then collects the
 * named handlers of every resolved IImportPart and awaits the ones it needs in a fixed order.
 * Assertions read the shared OracleStatementLog, which is why the class sits in the
 * "OracleStatementLog" collection: xUnit runs the tests of one collection one after another, never
 * in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Autofac;
using Oracle.ManagedDataAccess.Client;
using QuariVex.DatabaseProviders.Oracle;
using VersionConverter.Common;
using Xunit;

namespace QuariVex.Tests.Oracle
{
    /// <summary>The Oracle operator parts and the script part, run against the stand-in Oracle client's statement log.</summary>
    [Collection("OracleStatementLog")]
    public class OracleOperatorPartsTests : IDisposable
    {
        /// <summary>
        /// A Guid in "N" format gives each test instance its own folder, because xUnit builds a new
        /// instance of the class for every test and the folders must not clash.
        /// </summary>
        private readonly string _exportFolder = Path.Combine(Path.GetTempPath(), "QuariVexOracleOperators_" + Guid.NewGuid().ToString("N"));
        private readonly ImportContext _context = new ImportContext();
        private readonly IContainer _container;

        public OracleOperatorPartsTests()
        {
            Directory.CreateDirectory(_exportFolder);
            // Start runs before the container is built and before any entity writer is requested.
            // Dispose later deletes the PreparedFolder that the started context reports.
            _context.Start(_exportFolder, false, null);

            var builder = new ContainerBuilder();
            builder.RegisterModule<OracleDbProviderModule>();
            // Registering this exact instance means the parts resolved from the container read the
            // files written through _context and see the IsImportPhase value the tests set later.
            builder.RegisterInstance(_context).As<IImportContext>();
            _container = builder.Build();
        }

        public void Dispose()
        {
            // The container goes first so that no part still holds the context while its folders
            // are removed. Both deletes are recursive.
            _container.Dispose();
            Directory.Delete(_exportFolder, true);
            Directory.Delete(_context.PreparedFolder, true);
        }

        [Fact]
        public void ProviderBuiltByModuleHasHandlerForEveryDescriptorOperation()
        {
            var provider = _container.Resolve<OracleDbProvider>();

            // Compares only counts: the number of operation names in the descriptor's queue
            // against the number of operations the module-built provider holds.
            Assert.Equal(new ImportOperationsDescriptor().GetOperationsNamesQueue().Count, provider.OperationsCount);
        }

        [Fact]
        public async Task OperatorStepsWriteProfilesOperatorsAndPrivileges()
        {
            // Prepared files, written the way the 005 operator preparers write them.
            Write(ExportEntityType.Operators_Profiles, "operProfileList",
                new XElement("operProfile", new XAttribute("PROFILEID", 103), new XAttribute("PROFILENAME", "Охрана"),
                    new XAttribute("AUTOSWITCH", 1), new XAttribute("MSGVIEWFLAGS", 17), new XAttribute("MAPSETID", 4),
                    new XAttribute("bp_can_show_personal_data_in_search", true)));
            // Profile 104 names 103 as its EXISTEDPROFILEID, so the second profile is written with
            // the first one's settings as its base.
            Write(ExportEntityType.Operators_ProfilePrivileges, "operatorProfiles",
                new XElement("operProfile", new XAttribute("PROFILEID", 104), new XAttribute("PROFILENAME", "Охрана 2"),
                    new XAttribute("AUTOSWITCH", 1), new XAttribute("EXISTEDPROFILEID", 103)));
            // The two operators point at profiles 103 and 104. The newAdminOperatorName element
            // supplies "q2", the name the default administrator gets further down.
            Write(ExportEntityType.Operators, "operList",
                new XElement("oper", new XAttribute("id", 105), new XAttribute("profileId", 103), new XAttribute("name", "guard"),
                    new XAttribute("password", "pw1"), new XAttribute("level", 10)),
                new XElement("oper", new XAttribute("id", 106), new XAttribute("profileId", 104), new XAttribute("name", "guard2"),
                    new XAttribute("password", "pw2"), new XAttribute("level", 20)),
                new XElement("newAdminOperatorName", "q2"));
            // OperPriv is read raw from the export folder.
            new XElement("opPrivList", new XElement("opPriv", new XAttribute("priority", 50), new XAttribute("groupId", 3),
                new XAttribute("code", 12))).Save(Path.Combine(_exportFolder, "OperPriv.xml"));
            // Set only after every prepared file is written, so the handlers read complete files
            // as import-phase input.
            _context.IsImportPhase = true;

            // ToDictionary throws on a repeated name, so two parts offering a handler with the
            // same name would fail the test here.
            var handlers = _container.Resolve<IEnumerable<IImportPart>>()
                .SelectMany(x => x.GetOperationsHandlers())
                .ToDictionary(x => x.Name, x => x.Handler);
            // The log is static and shared, so it is emptied to keep earlier statements out of
            // this test's assertions.
            OracleStatementLog.Clear();
            using (var connection = new OracleConnection("Data Source=stand-in"))
            {
                connection.Open();
                // The order matters: each clear step runs before its import, profiles go in before
                // the operators that reference them, and privileges come last.
                foreach (var step in new[] { "ClearOperatorsProfiles", "ImportOperatorsProfiles", "ClearOperators", "ImportOperators", "ImportOperatorsPrivileges" })
                    await handlers[step](connection, new NullProgress(), CancellationToken.None);
            }

            var log = OracleStatementLog.Statements;
            // Each clear step must issue exactly one DELETE, and both bind 0 to their id
            // parameter.
            Assert.Equal(0, Single(log, "DELETE FROM OPERPROFILE").GetParameterValue("pProfileId"));
            Assert.Equal(0, Single(log, "DELETE FROM OPERS").GetParameterValue("pOperNo"));

            var profiles = log.Where(x => x.CommandText.StartsWith("INSERT INTO OPERPROFILE (")).ToList();
            // Values are compared as boxed objects, so the parameters must hold int values; a long
            // or decimal 103 would not equal the int 103.
            Assert.Equal(new object[] { 103, 104 }, profiles.Select(x => x.GetParameterValue("pPROFILEID")));
            Assert.Equal(new object[] { "Охрана", "Охрана 2" }, profiles.Select(x => x.GetParameterValue("pPROFILENAME")));
            Assert.Equal(1, profiles[0].GetParameterValue("pAUTOSWITCH"));
            Assert.Equal(17, profiles[0].GetParameterValue("pMSGVIEWFLAGS"));
            Assert.Equal(4, profiles[0].GetParameterValue("pMAPSETID"));
            // The single FROM DUAL statement binds profile id 7, the same id the default
            // administrator's row binds below.
            Assert.Equal(7, Single(log, "FROM DUAL").GetParameterValue("pProfileId"));
            Assert.Equal("ATDPRO", Single(log, "UPPER(PROFILENAME)").GetParameterValue("pProfileName"));
            // The result is discarded: Single alone asserts that exactly one statement sets
            // MAPSETID from the smallest map set.
            Single(log, "SET MAPSETID = (SELECT MIN(MAPSETID) FROM MAPSETS)");

            var operators = log.Where(x => x.CommandText.StartsWith("INSERT INTO OPERS (")).ToList();
            Assert.Equal(new object[] { 105, 106 }, operators.Select(x => x.GetParameterValue("pOPERNO")));
            Assert.Equal(new object[] { 103, 104 }, operators.Select(x => x.GetParameterValue("pPROFILEID")));
            Assert.Equal(new object[] { "guard", "guard2" }, operators.Select(x => x.GetParameterValue("pNAME")));
            Assert.Equal(new object[] { "pw1", "pw2" }, operators.Select(x => x.GetParameterValue("pPASSWORD")));

            // No operator 1 at level 99 came with the export, so the default administrator is added.
            var admin = Single(log, ":pCanConfirmRequests");
            // Operator 1 goes in under profile 7, with the name taken from newAdminOperatorName
            // and the password "q".
            Assert.Equal(new object[] { 1, 7, "q2", "q" },
                new[] { "pOperNo", "pProfileId", "pName", "pPassword" }.Select(admin.GetParameterValue));
            // The role row is written for the same operator 1 as the administrator.
            Assert.Equal(1, Single(log, "INSERT INTO UT_USER_ROLES").GetParameterValue("pOperNo"));

            // The values 50, 3 and 12 come from the raw OperPriv.xml in the export folder, not
            // from a prepared file.
            var privilege = Single(log, "UPDATE OPERPRIV");
            Assert.Equal(new object[] { 50, 3, 12 },
                new[] { "pPriority", "pGroupId", "pCode" }.Select(privilege.GetParameterValue));
            // Every statement that has parameters must bind them by name, so the order of
            // placeholders in the SQL need not match the order of the parameters.
            Assert.All(log.Where(x => x.Parameters.Count > 0), x => Assert.True(x.BindByName));
        }

        [Fact]
        public async Task EachImportPutsTheScriptsUnderTheExternalCommandsOfItsOwnDatabase()
        {
            // One script, 1013, with an empty shortcut, is enough to produce one SUBDEVID insert
            // per import.
            Write(ExportEntityType.script, "scriptList",
                new XElement("script", new XAttribute("scNo", 1013), new XAttribute("name", "Открыть проходную"), new XAttribute("shortcut", "")));
            _context.IsImportPhase = true;
            var importScripts = _container.Resolve<IEnumerable<IImportPart>>()
                .SelectMany(x => x.GetOperationsHandlers()).Single(x => x.Name == "ImportScripts").Handler;

            // Two imports, into databases whose "Внешние команды" driver and device differ.
            OracleStatementLog.Clear();
            // Each pass queues the driver-instance and parent-device lookup results before opening
            // a new connection and running the handler. This way the first run sees (10, 100) and
            // the second sees (20, 200).
            foreach (var (din, sdn) in new[] { (10, 100), (20, 200) })
            {
                OracleStatementLog.QueueResult("WHERE DRIVERNO = 5", new object[] { din });
                OracleStatementLog.QueueResult("SUBDEVICETYPE = 0", new object[] { sdn });
                using (var connection = new OracleConnection("Data Source=stand-in"))
                {
                    connection.Open();
                    await importScripts(connection, new NullProgress(), CancellationToken.None);
                }
            }

            // The inserts must carry each run's own pair in order. Values looked up during the
            // first import must not carry over into the second.
            Assert.Equal(new[] { new object[] { 10, 100 }, new object[] { 20, 200 } },
                OracleStatementLog.Statements.Where(x => x.CommandText.StartsWith("insert into SUBDEVID"))
                    .Select(x => new[] { x.GetParameterValue("pDin"), x.GetParameterValue("pParent") }));
            // Emptying the log again keeps this test's statements out of later tests in the same
            // collection.
            OracleStatementLog.Clear();
        }

        /// <summary>
        /// Wraps the given elements in one root element and writes them through the context's
        /// writer for the entity type. Disposing the writer finishes the file before any handler
        /// reads it.
        /// </summary>
        private void Write(ExportEntityType entityType, string root, params XElement[] elements)
        {
            using (var writer = _context.GetEntityWriter(entityType))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement(root);
                foreach (var element in elements)
                    element.WriteTo(writer);
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        /// <summary>
        /// Fails unless exactly one logged statement contains the fragment, and returns that
        /// statement so its parameters can be checked.
        /// </summary>
        private static OracleStatement Single(IEnumerable<OracleStatement> log, string fragment) =>
            Assert.Single(log, x => x.CommandText.Contains(fragment));

        /// <summary>
        /// Progress observer that discards both kinds of notification, because the handlers need
        /// one but the tests check no progress.
        /// </summary>
        private class NullProgress : IProgressObserver
        {
            public void NotifyProgress(string message) { }
            public void NotifyProgress(double progress, string message) { }
        }
    }
}
