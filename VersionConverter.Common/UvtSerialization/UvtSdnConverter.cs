/*
 * Rewrites device numbers inside a driver's specific params. The base64 Config is decoded into a
 * writable compound storage, and every storage is walked recursively. Each stream named Sdn whose
 * value is a key of oldToNewSdns is overwritten in place with the new number as 8 bytes. The
 * result is a copy of the params holding the re-encoded Config, and the input element is left as
 * it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using OpenMcdf;

namespace VersionConverter.Common.UvtSerialization
{
    /// <summary>
    /// Converts the old video driver's Config (base64 of its compound storage) to the new device
    /// ids: every "Sdn" value, in any storage, that names an exported device gets its new sdn.
    /// </summary>
    public class UvtSdnConverter : ISpecificParamsSdnConverter
    {
        private const string SdnKey = "Sdn";

        public int DriverId => 0x70000000;

        public XElement Convert(XElement specificParams, Dictionary<int, int> oldToNewSdns, Dictionary<int, int> tempIdToSdn)
        {
            var config = specificParams?.Element("Config");
            // Missing params, a missing Config or an empty one gives null rather than a copy.
            if (string.IsNullOrEmpty(config?.Value))
                return null;

            // The bytes go into a resizable MemoryStream so that the storage can write back into
            // it; LeaveOpen keeps the stream usable for ToArray after the root is disposed.
            var data = new MemoryStream();
            var bytes = System.Convert.FromBase64String(config.Value);
            data.Write(bytes, 0, bytes.Length);
            using (var root = RootStorage.Open(data, StorageModeFlags.LeaveOpen))
            {
                ConvertSdns(root, oldToNewSdns);
            }

            var converted = new XElement(specificParams);
            converted.Element("Config").Value = System.Convert.ToBase64String(data.ToArray());
            return converted;
        }

        private static void ConvertSdns(Storage storage, Dictionary<int, int> oldToNewSdns)
        {
            // ToList takes the entries before any stream is opened and written.
            foreach (var entry in storage.EnumerateEntries().ToList())
            {
                if (entry.Type == EntryType.Storage)
                {
                    ConvertSdns(storage.OpenStorage(entry.Name), oldToNewSdns);
                    continue;
                }

                if (entry.Name != SdnKey)
                    continue;

                using (var stream = storage.OpenStream(SdnKey))
                {
                    var value = new byte[stream.Length];
                    stream.Read(value, 0, value.Length);
                    if (!oldToNewSdns.TryGetValue((int)UvtValue.ToUnsignedLong(value), out var newSdn))
                        continue;

                    stream.Position = 0;
                    stream.Write(BitConverter.GetBytes((ulong)newSdn), 0, 8);
                }
            }
        }
    }
}
