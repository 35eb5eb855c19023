using System.ComponentModel;

namespace VersionConverter.Common
{
    /// <summary>The connection settings of one database provider, with their validation errors.</summary>
    public interface IDatabaseProviderViewModel : INotifyDataErrorInfo
    {
        string Name { get; }

        IDatabaseProvider Provider { get; }

        void ValidateAll();
    }
}
