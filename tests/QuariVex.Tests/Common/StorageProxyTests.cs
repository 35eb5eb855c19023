/*
 * Builds a compound file with CompoundConfig and reads it back through StorageProxy. Nested
 * storages are opened by name and listed through SubStorageNames, and stream values are read as
 * Guid, unsigned long, string, bool or int. When a stream is absent, the caller's default comes
 * back.
 */
using System;
using System.Linq;
using VersionConverter.Common;
using Xunit;

namespace QuariVex.Tests.Common
{
    public class StorageProxyTests
    {
        [Fact]
        public void ReadsNestedStoragesAndTypedValuesWithDefaults()
        {
            var recorderClass = Guid.NewGuid();
            var blob = CompoundConfig.Build(root =>
            {
                var recorder = root.CreateStorage("BObjList").CreateStorage("Recorder");
                // 4000000001 exceeds the int range, so Sdn is written as a ulong to test the
                // unsigned read. HostName holds non-ASCII text to test reading the UTF-16 bytes
                // that Put writes.
                recorder.Put("ObjectClass", recorderClass).Put("Sdn", 4000000001UL).Put("HostName", "видео-1").Put("Connected", false);
                recorder.CreateStorage("BObjList").CreateStorage("Camera").Put("BDvrCamera.Input", 3);
            });

            var list = StorageProxy.Create(blob).CreateStorage("BObjList");
            // Single fails unless the list holds exactly one sub-storage.
            var recorder = list.SubStorageNames.Select(list.CreateStorage).Single();
            var camera = recorder.CreateStorage("BObjList").CreateStorage("Camera");

            Assert.Equal(recorderClass, recorder.ReadGuid("ObjectClass", Guid.Empty));
            Assert.Equal(4000000001UL, recorder.ReadUnsignedLong("Sdn"));
            Assert.Equal("видео-1", recorder.ReadString("HostName", "127.0.0.1"));
            Assert.False(recorder.ReadBool("Connected", true));
            Assert.Equal(3, camera.ReadInteger("BDvrCamera.Input"));
            // Port was never written, so the default of 7000 comes back.
            Assert.Equal(7000, camera.ReadInteger("Port", 7000));
            Assert.Equal(Guid.Empty, camera.ReadGuid("ObjectClass", Guid.Empty));
            Assert.Equal(new[] { "Recorder" }, list.SubStorageNames);
        }
    }
}
