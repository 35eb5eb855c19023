// Stand-in for the Oracle client (Oracle.ManagedDataAccess), used because neither an Oracle server
// nor its .NET Framework client can be had here. These are the Oracle value types the provider
// reads, holding plain .NET values; reading the value of a null one throws.

using System;
using System.Globalization;

namespace Oracle.ManagedDataAccess.Types
{
    /// <summary>A number as returned in an output parameter.</summary>
    public struct OracleDecimal
    {
        private readonly decimal? _value;

        internal OracleDecimal(decimal value)
        {
            _value = value;
        }

        internal static OracleDecimal Null => default(OracleDecimal);

        public int ToInt32()
        {
            if (_value == null)
            {
                throw new InvalidOperationException("The OracleDecimal is null.");
            }

            return decimal.ToInt32(decimal.Truncate(_value.Value));
        }

        public override string ToString() =>
            _value == null ? "null" : _value.Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A character column value.</summary>
    public struct OracleString
    {
        private readonly string _value;

        internal OracleString(string value)
        {
            _value = value;
        }

        internal static OracleString Null => default(OracleString);

        public string Value => _value ?? throw new InvalidOperationException("The OracleString is null.");

        public override string ToString() => _value ?? "null";
    }

    /// <summary>A BLOB column value, held whole in memory.</summary>
    public sealed class OracleBlob
    {
        private readonly byte[] _value;

        internal OracleBlob(byte[] value)
        {
            _value = value;
        }

        public byte[] Value => (byte[])_value.Clone();
    }
}
