/*
 * Declares how a video driver adapter prepares migration changes over a database connection,
 * returning a boolean.
 */
using System.Data.Common;

namespace VersionConverter.Common
{
    public interface IVideoDriverMigrationAdapter
    {
        bool TryPrepareChanges(IVideoMigrationDataContext dataContext, IDatabaseProvider dbProvider, DbConnection connection,
            IProgressObserver progress);
    }
}
