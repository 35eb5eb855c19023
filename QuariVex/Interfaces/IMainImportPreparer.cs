/*
 * Contract for a preparer that reports its operation count and runs asynchronously with a
 * per-operation weight, progress and cancellation.
 */
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using VersionConverter.Common;

namespace QuariVex.Interfaces
{
    public interface IMainImportPreparer
    {
        int OperationsCount { get; }

        Task PrepareAsync(DbConnection connection, IProgressObserver progress, double operationWeight,
            CancellationToken token);
    }
}
