/*
 * Carries video driver changes over when the import context asks for it, then removes the driver
 * instances of one fixed driver type. Each registered custom adapter that reports HasChanges
 * imports its own changes through the shared connection, in enumeration order. Only after that
 * does the delete run, so the adapters still see those instances while they work. When
 * MigrateVideoDriver is false, the operation returns at once without a progress message.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Npgsql;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Drivers
{
    public class VideoMigrationPart : IImportPart
    {
        private const int UtvDriverId = 0x70000000;
        private readonly IImportContext _importContext;
        /// <summary>
        /// Supplied by the caller. Only adapters whose HasChanges is true are invoked.
        /// </summary>
        private readonly IEnumerable<ICustomVideoDriverAdapter> _customAdapters;

        public VideoMigrationPart(IImportContext importContext, IEnumerable<ICustomVideoDriverAdapter> customAdapters)
        {
            _importContext = importContext;
            _customAdapters = customAdapters;
        }

        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
        {
            yield return ("ImportMigrationChanges", ImportVideoMigrationChangesAsync);
        }

        private async Task ImportVideoMigrationChangesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            if (!_importContext.MigrateVideoDriver)
                return;

            progress.NotifyProgress("Перенос видеодрайвера");

            await Task.Run(() =>
            {
                // Where is evaluated lazily here, so HasChanges is read at import time rather than
                // at construction.
                foreach (var adapter in _customAdapters.Where(x => x.HasChanges))
                {
                    adapter.ImportChanges(_importContext.DbProvider, connection, progress);
                }

                // The constant is interpolated into the SQL text instead of being bound as a
                // parameter. Every instances row with that driver_type_id is deleted.
                using (var cmd = new NpgsqlCommand(
                    $@"delete from driver.instances where driver_type_id = {UtvDriverId}", (NpgsqlConnection)connection))
                {
                    cmd.ExecuteNonQuery();
                }
            }, token);
        }
    }
}
