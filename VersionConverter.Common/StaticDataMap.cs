/*
 * Maps driver names to the target system's fixed driver ids; one name is known, and any other name
 * throws KeyNotFoundException.
 */
using System.Collections.Generic;

namespace VersionConverter.Common
{
    /// <summary>Fixed data of the target system.</summary>
    public static class StaticDataMap
    {
        private static readonly Dictionary<string, int> DriverIds = new Dictionary<string, int>
        {
            ["Elsys"] = 0x100,
        };

        public static int GetDriverIdByName(string name)
        {
            return DriverIds[name];
        }
    }
}
