/*
 * Runs every registered video driver migration adapter when video driver migration is turned on,
 * and also acts as the data context those adapters read from. Each adapter receives this object,
 * the database provider and the open connection. The context methods forward to the driver
 * context, so adapters see its device and instance data and get new ids from it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using QuariVex.Interfaces;
using QuariVex.Interfaces.Contexts;
using VersionConverter.Common;
using VersionConverter.Common.Entities;

namespace QuariVex.Preparers.Drivers
{
    public class VideoMigrationPreparer : IImportPreparer, IVideoMigrationDataContext
    {
        private readonly IImportContext _importContext;
        private readonly IDriverContext _driverContext;
        private readonly IEnumerable<IVideoDriverMigrationAdapter> _migrationAdapters;


        public VideoMigrationPreparer(IImportContext importContext, IDriverContext driverContext, IEnumerable<IVideoDriverMigrationAdapter> migrationAdapters)
        {
            _importContext = importContext;
            _driverContext = driverContext;
            _migrationAdapters = migrationAdapters;
        }


        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
        {
            yield return ("PrepareVideoMigrationChanges", PrepareVideoMigrationChangesAsync);
        }


        private async Task PrepareVideoMigrationChangesAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            // When migration is off, nothing is done, and no progress message is sent.
            if (!_importContext.MigrateVideoDriver)
            {
                return;
            }

            progress.NotifyProgress("Подготовка изменений для переноса видеодрайвера");

            await Task.Run(() =>
            {
                // Adapters run one after another on the same connection, in the order the
                // collection yields them. The token is not passed to them, so once the task has
                // started it is not cancelled between adapters.
                foreach (var adapter in _migrationAdapters)
                {
                    adapter.TryPrepareChanges(this, _importContext.DbProvider, connection, progress);
                }
            }, token);
        }


        /// <summary>
        /// This and the lookups below only pass the call through to the driver context and add no
        /// logic of their own.
        /// </summary>
        public ICollection<DriverInstance> GetVideoDriverInstances(int driverId)
        {
            return _driverContext.GetVideoDriverInstances(driverId);
        }

        public Device GetVideoDriverLogicDevice(int din)
        {
            return _driverContext.GetVideoDriverLogicDevice(din);
        }

        public Device GetVideoDriverDevice(int sdn)
        {
            return _driverContext.GetVideoDriverDevice(sdn);
        }

        /// <summary>
        /// Id generation is left to the driver context, so every adapter draws new ids from the
        /// same source.
        /// </summary>
        public int GetNextDeviceId()
        {
            return _driverContext.GetNextDeviceId();
        }

        public int GetNextDriverInstanceId()
        {
            return _driverContext.GetNextDriverInstanceId();
        }
    }
}
