using System.Collections.Generic;
using VersionConverter.Common.Entities;

namespace VersionConverter.Common
{
    /// <summary>The prepared video driver data that the migration adapters read.</summary>
    public interface IVideoMigrationDataContext
    {
        ICollection<DriverInstance> GetVideoDriverInstances(int driverId);

        Device GetVideoDriverLogicDevice(int din);

        Device GetVideoDriverDevice(int sdn);

        int GetNextDeviceId();

        int GetNextDriverInstanceId();
    }
}
