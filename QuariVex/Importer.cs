/*
 * Imports an export folder into the database chosen in the wizard. The static Import opens a
 * connection through the chosen provider and rejects any database whose version differs from the
 * provider's required version. It then passes the open connection to the container's IImporter.
 * ImportAsync runs every preparation operation through the main preparer and then the provider's
 * own import steps. All of them report into one root progress observer, whose step count is the
 * sum of both operation counts. Every exception ends as one FailMainOperation call.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using QuariVex;
using QuariVex.Interfaces;
using QuariVex.Interfaces.Contexts;
using VersionConverter.Common;

namespace VersionConverter
{
    /// <summary>
    /// Импорт данных: подготовка экспортированных файлов и их запись в базу данных
    /// </summary>
    public class Importer : IImporter
    {
        /// <summary>
        /// The same singleton that the container gives to the preparers, so their steps and the
        /// provider's steps share one run state.
        /// </summary>
        private readonly ImportContext _importContext;
        private readonly IMainImportPreparer _mainPreparer;
        private readonly IEnumerable<IImportPreparer> _preparers;

        public Importer(ImportContext importContext, IMainImportPreparer mainPreparer, IEnumerable<IImportPreparer> preparers)
        {
            _importContext = importContext;
            _mainPreparer = mainPreparer;
            _preparers = preparers;
        }

        /// <summary>
        /// Imports the export folder into the database chosen in the wizard. Runs synchronously;
        /// the outcome is reported only through Logger (OnMainOperationEnded or OnMainOperationFailed).
        /// </summary>
        public static void Import(string folder)
        {
            try
            {
                var provider = Program.DatabaseProviderViewModel.Provider;
                var mainPreparer = Program.Container.Resolve<IMainImportPreparer>();
                var importer = Program.Container.Resolve<IImporter>();
                // The number of steps announced to the form, one per preparation operation and one
                // per provider step. For example, 31 queued preparer operations and a provider
                // reporting 5 give 36.
                var operationsCount = mainPreparer.OperationsCount + provider.OperationsCount;

                Logger.WriteMessage("Подключение к базе данных");
                DbConnection connection;
                try
                {
                    // Import is synchronous, so the async call is blocked on. The wrapper puts a
                    // readable cause above the driver's exception, and GetMessage later shows
                    // both.
                    connection = provider.GetConnectionAsync(CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    throw new Exception("Не удалось подключиться к базе данных", ex);
                }

                // The connection is disposed when the import ends or throws, before
                // EndMainOperation or FailMainOperation runs.
                using (connection)
                {
                    Version version;
                    try
                    {
                        version = provider.GetDatabaseVersionAsync(connection, CancellationToken.None).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Не удалось определить версию базы данных", ex);
                    }
                    // An exact match is required, so both an older and a newer database version
                    // are rejected.
                    if (version != provider.RequiredDbVersion)
                        throw new Exception($"Версия базы данных {version} не поддерживается: требуется версия {provider.RequiredDbVersion}");

                    // The total is announced before the first step reports, so ProgressObserver
                    // can cap its step index at the same count.
                    Logger.StartMainOperation("Импорт данных", operationsCount);
                    importer.ImportAsync(connection, folder, Program.MigrateVideoDriver, provider,
                        new Logger.ProgressObserver(operationsCount), CancellationToken.None).GetAwaiter().GetResult();
                }

                Logger.EndMainOperation();
            }
            catch (Exception ex)
            {
                // This catches the wrapped connection and version errors, as well as any exception
                // from ImportAsync.
                Logger.FailMainOperation(GetMessage(ex));
            }
        }

        /// <summary>
        /// The messages of the exception and of its inner exceptions (e.g. the socket error under a
        /// failed connection).
        /// </summary>
        private static string GetMessage(Exception exception)
        {
            var messages = new List<string>();
            // The chain is walked from the outermost exception inwards, so the cause that the user
            // sees first is the wrapper's text.
            for (var ex = exception; ex != null; ex = ex.InnerException)
            {
                // Repeated texts in the chain are shown once.
                if (!messages.Contains(ex.Message))
                    messages.Add(ex.Message);
            }
            return string.Join(Environment.NewLine, messages);
        }

        public async Task ImportAsync(DbConnection connection, string filesDir, bool migrateVideoDriver, IDatabaseProvider dbProvider,
            IProgressObserver progress, CancellationToken token)
        {
            // The context is started before any preparer runs, because preparers read the export
            // through it.
            _importContext.Start(filesDir, migrateVideoDriver, dbProvider);
            // Preparers are singletons, so their contexts are reset at the start of every run,
            // before the first operation.
            foreach (var context in _preparers.OfType<IEntityContext>())
                context.ResetContext();

            // Steps of weight 1 one after another: a nested observer carries each step's start on
            // from the previous one.
            var overallProgress = new NestedProgressObserver(progress, 1);
            await _mainPreparer.PrepareAsync(connection, overallProgress, 1, token);

            // The flag is set only after all preparation has finished, just before the provider's
            // steps start.
            _importContext.IsImportPhase = true;
            await dbProvider.ImportAsync(connection, overallProgress, 1, token);
        }
    }
}
