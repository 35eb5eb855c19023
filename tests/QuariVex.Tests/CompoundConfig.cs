/*
 * Builds version 3 compound files in memory for the StorageProxy tests. Build hands the caller the
 * root storage to fill, and Put writes one stream per value and returns the storage, so several
 * values can be chained in one expression.
 */
using System;
using System.IO;
using System.Text;
using OpenMcdf;

namespace QuariVex.Tests
{
    /// <summary>Writes the old video driver's configuration as a compound file, the way StorageProxy reads it.</summary>
    public static class CompoundConfig
    {
        public static byte[] Build(Action<Storage> fill)
        {
            var stream = new MemoryStream();
            // LeaveOpen keeps the MemoryStream usable after the root is disposed. The root is
            // disposed before ToArray, so the copied bytes are the finished file.
            using (var root = RootStorage.Create(stream, OpenMcdf.Version.V3, StorageModeFlags.LeaveOpen))
            {
                fill(root);
            }

            return stream.ToArray();
        }

        public static Storage Put(this Storage storage, string key, object value)
        {
            byte[] bytes;
            // Each value type has its own byte form. A Guid is written in its 16-byte form, int
            // and ulong in BitConverter's machine byte order, and bool as a single 0 or 1 byte.
            // Anything else must be a string and is written as UTF-16, or the cast throws.
            switch (value)
            {
                case Guid g: bytes = g.ToByteArray(); break;
                case int i: bytes = BitConverter.GetBytes(i); break;
                case ulong u: bytes = BitConverter.GetBytes(u); break;
                case bool b: bytes = new[] { (byte)(b ? 1 : 0) }; break;
                default: bytes = Encoding.Unicode.GetBytes((string)value); break;
            }

            using (var s = storage.CreateStream(key))
            {
                s.Write(bytes, 0, bytes.Length);
            }

            return storage;
        }
    }
}
