using System.Data.Common;

namespace VersionConverter.Common
{
    /// <summary>Moves the old video driver's settings to one new video system.</summary>
    public interface ICustomVideoDriverAdapter
    {
        bool HasChanges { get; }

        bool TryPrepareChanges(IVideoMigrationDataContext dataContext, IDatabaseProvider dbProvider, DbConnection connection,
            StorageProxy dvrListStorage, IProgressObserver progress);

        void ImportChanges(IDatabaseProvider dbProvider, DbConnection connection, IProgressObserver progress);
    }
}
