/*
 * Contract for the import run: takes a connection, a files directory, a video driver flag, a
 * database provider, progress and cancellation.
 */
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using VersionConverter.Common;

namespace QuariVex.Interfaces
{
    public interface IImporter
    {
        Task ImportAsync(DbConnection connection, string filesDir, bool migrateVideoDriver, IDatabaseProvider dbProvider,
            IProgressObserver progress, CancellationToken token);
    }
}
