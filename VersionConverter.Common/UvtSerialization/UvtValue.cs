using System;
using System.Text;

namespace VersionConverter.Common.UvtSerialization
{
    /// <summary>The value encodings of the old video driver's configuration streams (little endian).</summary>
    public static class UvtValue
    {
        public static Guid ToGuid(byte[] bytes) => new Guid(bytes);

        public static ulong ToUnsignedLong(byte[] bytes) => BitConverter.ToUInt64(bytes, 0);

        public static int ToInteger(byte[] bytes) => BitConverter.ToInt32(bytes, 0);

        public static bool ToBool(byte[] bytes) => bytes[0] != 0;

        public static string ToText(byte[] bytes) => Encoding.Unicode.GetString(bytes);
    }
}
