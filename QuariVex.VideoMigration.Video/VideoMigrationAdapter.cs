/*
 * Decides whether video driver migration applies and passes the work to injected custom adapters.
 * It finds instances of a fixed driver id, reads the first instance's logic device, and decodes
 * its Base64 "Config" parameter into a storage container. It then opens the "BObjList" storage and
 * offers it to each custom adapter in turn.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using VersionConverter.Common;
using VersionConverter.Common.Entities;

namespace QuariVex.VideoMigration.Video
{
    public class VideoMigrationAdapter : IVideoDriverMigrationAdapter
    {
        private const int UtvDriverId = 0x70000000;
        private readonly IEnumerable<ICustomVideoDriverAdapter> _customAdapters;

        public VideoMigrationAdapter(IEnumerable<ICustomVideoDriverAdapter> customAdapters)
        {
            _customAdapters = customAdapters;
        }

        public bool TryPrepareChanges(IVideoMigrationDataContext dataContext, IDatabaseProvider dbProvider,
            DbConnection connection, IProgressObserver progress)
        {
            var driverInstances = dataContext.GetVideoDriverInstances(UtvDriverId);

            // With no instances there is nothing to migrate, so the method reports false.
            if (driverInstances.Count == 0)
            {
                return false;
            }

            var logicDevice = dataContext.GetVideoDriverLogicDevice(driverInstances.First().Din);

            var packedConfig = logicDevice.SpecificParams.ReadString("Config", string.Empty);

            if (string.IsNullOrEmpty(packedConfig))
            {
                return false;
            }

            // Convert.FromBase64String throws FormatException on malformed text instead of
            // returning false.
            var cfgBlob = System.Convert.FromBase64String(packedConfig);
            var containerProxy = StorageProxy.Create(cfgBlob);
            var objListProxy = containerProxy.CreateStorage("BObjList");

            var succeeded = false;
            // Adapters are tried in enumeration order, and the first one to return true ends the
            // loop.
            foreach (var adapter in _customAdapters)
            {
                if (adapter.TryPrepareChanges(dataContext, dbProvider, connection, objListProxy, progress))
                {
                    succeeded = true;
                    break;
                }
            }

            return succeeded;
        }
    }
}
