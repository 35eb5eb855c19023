using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace VersionConverter.Common
{
    /// <summary>One group of a provider's import steps, each found by its operation name.</summary>
    public interface IImportPart
    {
        IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers();
    }
}
