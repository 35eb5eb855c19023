using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Oracle.ManagedDataAccess.Client;
using QuariVex.DatabaseProviders.Oracle;
using QuariVex.Interfaces;
using VersionConverter.Common;

namespace QuariVex.Tests.Oracle
{
    /// <summary>
    /// The sample export prepared once by the program's own preparers with the Oracle provider as
    /// the context's DbProvider, then imported once by every step of the provider built by the
    /// program's container, over the stand-in client. Rows are queued only where a preparer or a
    /// step reads something and would fail without it.
    /// </summary>
    public sealed class OracleImportFixture : IDisposable
    {
        /// <summary>The statements of the import phase (provider.ImportAsync), oldest first.</summary>
        public readonly IReadOnlyList<OracleStatement> Statements;

        private readonly string _preparedFolder;

        public OracleImportFixture()
        {
            OracleStatementLog.Clear();
            // HostPreparer needs the server's NET row; the sequences give the new ids.
            OracleStatementLog.QueueResult("FROM NET ORDER BY SOCKETPORT", new object[] { 1, "SERVER" });
            OracleStatementLog.QueueResult("SQ_DEVICES.NEXTVAL", new object[] { 10m });
            OracleStatementLog.QueueResult("SQ_SUBDEVID.NEXTVAL", new object[] { 1000m });
            OracleStatementLog.QueueResult("SQ_OPSGROUP.NEXTVAL", new object[] { 50m });
            // One message profile in the database, of the exported priority 15.
            OracleStatementLog.QueueResult("FROM PRIORS", new object[] { 15, "Сообщение", 0, 0, 0, 0, 0, 7 });
            // The pass-return trigger's id, returned by its insert.
            OracleStatementLog.QueueResult("RETURNING TRIGGER_ID", new object[] { 501 });

            try
            {
                using (var container = Program.BuildContainer())
                {
                    var context = container.Resolve<ImportContext>();
                    var provider = container.Resolve<OracleDbProvider>();
                    using (var connection = provider.GetConnectionAsync(CancellationToken.None).GetAwaiter().GetResult())
                    {
                        context.Start(TestDatabase.SampleExport, false, provider);
                        _preparedFolder = context.PreparedFolder;
                        container.Resolve<IMainImportPreparer>()
                            .PrepareAsync(connection, new NullProgress(), 1, CancellationToken.None).GetAwaiter().GetResult();
                        var preparationCount = OracleStatementLog.Statements.Count;

                        context.IsImportPhase = true;
                        provider.ImportAsync(connection, new NullProgress(), 1, CancellationToken.None).GetAwaiter().GetResult();
                        Statements = OracleStatementLog.Statements.Skip(preparationCount).ToList();
                    }
                }
            }
            finally
            {
                OracleStatementLog.Clear();
            }
        }

        public void Dispose()
        {
            if (_preparedFolder != null && Directory.Exists(_preparedFolder))
                Directory.Delete(_preparedFolder, true);
        }

        private class NullProgress : IProgressObserver
        {
            public void NotifyProgress(string message) { }
            public void NotifyProgress(double progress, string message) { }
        }
    }
}
