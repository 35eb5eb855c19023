/*
 * The target database as the import uses it. It supplies the connection and the version check,
 * runs its own import steps after preparation, and offers the queries and writes used by preparers
 * and video adapters. Importer calls GetConnectionAsync first, then GetDatabaseVersionAsync, and
 * ImportAsync last, all on the same connection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using VersionConverter.Common.Entities;

namespace VersionConverter.Common
{
    /// <summary>The target database: its connection, its import steps and the queries the preparers and video adapters need.</summary>
    public interface IDatabaseProvider
    {
        /// <summary>
        /// Importer compares this for exact equality with the database's version before any step
        /// runs.
        /// </summary>
        Version RequiredDbVersion { get; }

        /// <summary>
        /// Added to the main preparer's operation count to give the total number of steps shown to
        /// the user.
        /// </summary>
        int OperationsCount { get; }

        /// <summary>
        /// Runs after all preparation, with the same root observer, so its steps continue the step
        /// numbering that the preparers began.
        /// </summary>
        Task ImportAsync(DbConnection connection, IProgressObserver progress, double operationWeight, CancellationToken token);

        /// <summary>
        /// Importer disposes the returned connection when the import ends.
        /// </summary>
        Task<DbConnection> GetConnectionAsync(CancellationToken token);

        Task<Version> GetDatabaseVersionAsync(DbConnection connection, CancellationToken token);

        Task<HostInfo> GetSystemServerInfoAsync(DbConnection connection, CancellationToken token);

        Task<int> GetNextDeviceIdAsync(DbConnection connection, CancellationToken token);

        Task<int> GetNextDriverInstanceIdAsync(DbConnection connection, CancellationToken token);

        Task<int> GetNextOpsGroupIdAsync(DbConnection connection, CancellationToken token);

        Task<int> GetDriverProfileTypeAsync(DbConnection connection, int driverId, CancellationToken token);

        Task<IEnumerable<MessageProfile>> GetMessageProfilesAsync(DbConnection connection, CancellationToken token);

        bool CheckDriverTypeInstalled(DbConnection connection, int driverId);

        ICollection<DriverInstance> GetDriverInstances(DbConnection connection, int driverId);

        Device GetDriverLogicDevice(DbConnection connection, int din);

        void UpdateDevice(DbConnection connection, Device device);

        void InsertDevice(DbConnection connection, Device device);

        void SetPermissions(DbConnection connection, int sdn, int profile, int actionCode);

        void InsertDriverInstance(DbConnection connection, DriverInstance driverInstance);

        void TransferScripts(DbConnection connection, int newDriverDin, int newDriverId);
    }
}
