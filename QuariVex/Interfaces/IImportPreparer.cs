/*
 * Contract for preparers exposing named asynchronous steps, each taking a database connection, a
 * progress observer and a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using VersionConverter.Common;

namespace QuariVex.Interfaces
{
    public interface IImportPreparer
    {
        IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)>
            GetOperationsHandlers();
    }
}
