/*
 * Runs the Oracle video migration part against a connection that records each statement, then
 * checks the recorded inserts and updates instead of reading a database. Before the run, rows are
 * queued against text fragments of the queries the import issues: socket, sequence, driver and
 * message trigger lookups. The test writes a Domination export, starts the import context on it,
 * runs the main preparer, sets the import phase and then runs the part's handler, in that order.
 * Afterwards it finds statements by their text and their pSdn, pDriverId and similar parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oracle.ManagedDataAccess.Client;
using QuariVex.DatabaseProviders.Oracle;
using QuariVex.Interfaces;
using VersionConverter;
using VersionConverter.Common;
using Xunit;
using static QuariVex.Tests.Video.VideoExport;

namespace QuariVex.Tests.Video
{
    public class OracleVideoMigrationTests
    {
        [Fact]
        public async Task OnTheOracleStandInDominationWritesANewInstanceItsDevicesAndLicences()
        {
            // Cleared first, so statements and queued rows left by another test can't break the
            // Single lookups below.
            OracleStatementLog.Clear();
            // Port 1 matches the socketId 1 that Write gives the old video driver.
            OracleStatementLog.QueueResult("FROM NET ORDER BY SOCKETPORT", new object[] { 1, "SERVER" });
            OracleStatementLog.QueueResult("SQ_DEVICES.NEXTVAL", new object[] { 10m });
            // Starting the subdevid sequence at 1000 gives the ids VideoExport expects: logic
            // device 1000, recorder 1001, camera 1002.
            OracleStatementLog.QueueResult("SQ_SUBDEVID.NEXTVAL", new object[] { 1000m });
            OracleStatementLog.QueueResult("SQ_OPSGROUP.NEXTVAL", new object[] { 50m });
            foreach (var _ in Enumerable.Range(0, 4))
                OracleStatementLog.QueueResult("FROM DRIVERS WHERE DRIVERNO", new object[] { 1m });
            // No instance of the new type before the import; the one just inserted when read back.
            OracleStatementLog.QueueResult("where d.driverno = :pDriverId");
            OracleStatementLog.QueueResult("where d.driverno = :pDriverId", new object[] { 30, 1, "Domination" });
            // The camera has a message trigger, which moves to the new driver's message type.
            OracleStatementLog.QueueResult("select distinct mt.sdn", new object[] { Camera });

            // The camera's input 2 becomes address 1, checked below: Domination stores input minus
            // one.
            var folder = Write(Config(new Guid("F6727591-A24B-4b7e-AE47-F0F878962523"), system =>
                system.Child("Dvr", OldRecorder).Put("HostName", "10.0.0.5").Child("Cam", OldCamera).Put("BDvrCamera.Input", 2)));
            var progress = new Logger.ProgressObserver(1);
            using (var container = Program.BuildContainer())
            {
                var context = container.Resolve<ImportContext>();
                var provider = container.Resolve<OracleDbProvider>();
                using (var connection = await provider.GetConnectionAsync(CancellationToken.None))
                {
                    // The context is started before preparation, and IsImportPhase is set only
                    // after it; Single throws unless the part has exactly one operation handler.
                    context.Start(folder, true, provider);
                    await container.Resolve<IMainImportPreparer>().PrepareAsync(connection, progress, 1, CancellationToken.None);
                    context.IsImportPhase = true;
                    await new DatabaseProviders.Oracle.Parts.Drivers.VideoMigrationPart(context, container.Resolve<IEnumerable<ICustomVideoDriverAdapter>>())
                        .GetOperationsHandlers().Single().Handler(connection, progress, CancellationToken.None);
                }
            }
            // Removed only after the container and connection are disposed.
            Directory.Delete(folder, true);

            var log = OracleStatementLog.Statements;
            // Finds the one statement starting with the fragment whose pSdn equals the given id.
            OracleStatement Single(string fragment, int sdn) =>
                log.Single(x => x.CommandText.StartsWith(fragment) && Equals(x.GetParameterValue("pSdn"), sdn));
            // Specific params go out as a byte array, decoded as ASCII so the JSON text can be
            // searched.
            string Params(OracleStatement x) => Encoding.ASCII.GetString((byte[])x.GetParameterValue("pSp"));

            var instance = log.Single(x => x.CommandText.Contains("insert into devices"));
            Assert.Equal(370, instance.GetParameterValue("pDriverId"));
            var din = instance.GetParameterValue("pDin");
            // Subdevice type 0 is the inserted logic device, linked to the new instance through
            // pDeviceNo.
            var logic = log.Single(x => x.CommandText.StartsWith("insert into subdevid (") && Equals(x.GetParameterValue("pSubdevType"), 0));
            Assert.Equal(din, logic.GetParameterValue("pDeviceNo"));
            Assert.Contains("\"ConfigMoved\":true", Params(logic));
            // The recorder keeps its id and is updated, not inserted; its parent becomes the logic
            // device's sdn.
            var recorder = Single("update subdevid", Recorder);
            Assert.Equal(logic.GetParameterValue("pSdn"), recorder.GetParameterValue("pParent"));
            Assert.Contains("\"Host\":\"10.0.0.5\"", Params(recorder));
            Assert.Equal(1, Single("update subdevid", Camera).GetParameterValue("pAddress"));
            // Type 37 is the licence added under the camera, with two permission rows for its sdn.
            var licence = log.Single(x => x.CommandText.StartsWith("insert into subdevid (") && Equals(x.GetParameterValue("pSubdevType"), 37));
            Assert.Equal(Camera, licence.GetParameterValue("pParentId"));
            Assert.Equal(2, log.Count(x => x.CommandText.Contains("subdevid_permissions") && Equals(x.GetParameterValue("pSdn"), licence.GetParameterValue("pSdn"))));
            // The old driver's devices are removed by its driver number.
            Assert.Contains(log, x => x.CommandText == $"delete from DEVICES where DRIVERNO = {UtvDriverId}");
            // The new message type matches the old one's device type, code and message type.
            var trigger = log.Single(x => x.CommandText.StartsWith("update device_message_trigger"));
            Assert.Equal(Camera, trigger.GetParameterValue("pSdn"));
            Assert.Contains("and mnew.messagetype = mold.messagetype", trigger.CommandText);
        }
    }
}
