using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenMcdf;
using VersionConverter.Common.UvtSerialization;

namespace VersionConverter.Common
{
    /// <summary>
    /// The old video driver's configuration: a compound file whose storages nest the object lists,
    /// and whose streams hold one value each, named by its key. A missing value gives the default.
    /// </summary>
    public class StorageProxy : IDisposable
    {
        private readonly Storage _storage;
        private readonly RootStorage _root;

        private StorageProxy(Storage storage, RootStorage root)
        {
            _storage = storage;
            _root = root;
        }

        public static StorageProxy Create(byte[] data)
        {
            var root = RootStorage.Open(new MemoryStream(data, false));
            return new StorageProxy(root, root);
        }

        public IEnumerable<string> SubStorageNames =>
            _storage.EnumerateEntries().Where(x => x.Type == EntryType.Storage).Select(x => x.Name).ToList();

        public StorageProxy CreateStorage(string name)
        {
            return new StorageProxy(_storage.OpenStorage(name), null);
        }

        public Guid ReadGuid(string key, Guid defaultValue)
        {
            return Read(key, UvtValue.ToGuid, defaultValue);
        }

        public ulong ReadUnsignedLong(string key, ulong defaultValue = 0)
        {
            return Read(key, UvtValue.ToUnsignedLong, defaultValue);
        }

        public int ReadInteger(string key, int defaultValue = 0)
        {
            return Read(key, UvtValue.ToInteger, defaultValue);
        }

        public bool ReadBool(string key, bool defaultValue)
        {
            return Read(key, UvtValue.ToBool, defaultValue);
        }

        public string ReadString(string key, string defaultValue)
        {
            return Read(key, UvtValue.ToText, defaultValue);
        }

        public void Dispose()
        {
            _root?.Dispose();
        }

        private T Read<T>(string key, Func<byte[], T> convert, T defaultValue)
        {
            // An entry name holds at most 31 characters, so a longer dotted key (e.g.
            // BDvrRecording.Duration.ItemIndex) is a path: storages named by its leading parts.
            var storage = _storage;
            var parts = key.Length > 31 ? key.Split('.') : new[] { key };
            for (var i = 0; i < parts.Length - 1 && storage != null; i++)
                storage = storage.TryOpenStorage(parts[i], out var child) ? child : null;

            if (storage == null || !storage.TryOpenStream(parts[parts.Length - 1], out var stream))
                return defaultValue;

            using (stream)
            {
                var bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                return convert(bytes);
            }
        }
    }
}
