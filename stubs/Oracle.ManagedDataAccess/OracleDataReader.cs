// Stand-in for the Oracle client (Oracle.ManagedDataAccess), used because neither an Oracle server
// nor its .NET Framework client can be had here. A reader walks the rows a test queued with
// OracleStatementLog.QueueResult (none otherwise), converting each value to the type asked for.
// It knows no column names.

using System;
using System.Collections;
using System.Data.Common;
using System.Globalization;
using System.Text;
using Oracle.ManagedDataAccess.Types;

namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleDataReader : DbDataReader
    {
        private readonly object[][] _rows;
        private int _position = -1;
        private bool _closed;

        internal OracleDataReader(object[][] rows)
        {
            _rows = rows;
        }

        public override int Depth => 0;

        /// <summary>
        /// The count is the length of the first queued row, and 0 when no row is queued, whereas
        /// the Oracle reader reports the query's column count even when there are no rows.
        /// </summary>
        public override int FieldCount => _rows.Length > 0 && _rows[0] != null ? _rows[0].Length : 0;

        public override bool HasRows => _rows.Length > 0;

        public override bool IsClosed => _closed;

        public override int RecordsAffected => -1;

        public override object this[int ordinal] => GetValue(ordinal);

        public override object this[string name] => throw NoNames();

        public override bool Read()
        {
            if (_closed)
            {
                throw new InvalidOperationException("The reader is closed.");
            }

            if (_position < _rows.Length)
            {
                _position++;
            }

            return _position < _rows.Length;
        }

        public override bool NextResult() => false;

        public override void Close() => _closed = true;

        public override bool IsDBNull(int ordinal)
        {
            var value = Raw(ordinal);
            return value == null || value is DBNull;
        }

        public override object GetValue(int ordinal) => Raw(ordinal) ?? DBNull.Value;

        public override int GetValues(object[] values)
        {
            var count = Math.Min(values.Length, Current.Length);
            for (var i = 0; i < count; i++)
            {
                values[i] = GetValue(i);
            }

            return count;
        }

        public override int GetInt32(int ordinal) => Convert.ToInt32(Value(ordinal), CultureInfo.InvariantCulture);

        public override string GetString(int ordinal) => Convert.ToString(Value(ordinal), CultureInfo.InvariantCulture);

        public OracleString GetOracleString(int ordinal) =>
            IsDBNull(ordinal) ? OracleString.Null : new OracleString(GetString(ordinal));

        public OracleBlob GetOracleBlob(int ordinal) => new OracleBlob(Bytes(ordinal));

        public override bool GetBoolean(int ordinal) => Convert.ToBoolean(Value(ordinal), CultureInfo.InvariantCulture);

        public override byte GetByte(int ordinal) => Convert.ToByte(Value(ordinal), CultureInfo.InvariantCulture);

        public override char GetChar(int ordinal) => Convert.ToChar(Value(ordinal), CultureInfo.InvariantCulture);

        public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(Value(ordinal), CultureInfo.InvariantCulture);

        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(Value(ordinal), CultureInfo.InvariantCulture);

        public override double GetDouble(int ordinal) => Convert.ToDouble(Value(ordinal), CultureInfo.InvariantCulture);

        public override float GetFloat(int ordinal) => Convert.ToSingle(Value(ordinal), CultureInfo.InvariantCulture);

        public override Guid GetGuid(int ordinal) => Value(ordinal) is Guid g ? g : Guid.Parse(GetString(ordinal));

        public override short GetInt16(int ordinal) => Convert.ToInt16(Value(ordinal), CultureInfo.InvariantCulture);

        public override long GetInt64(int ordinal) => Convert.ToInt64(Value(ordinal), CultureInfo.InvariantCulture);

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            return CopyOut(Bytes(ordinal), dataOffset, buffer, bufferOffset, length);
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            return CopyOut(GetString(ordinal).ToCharArray(), dataOffset, buffer, bufferOffset, length);
        }

        /// <summary>
        /// Gives the .NET type name of the current value, whereas the Oracle reader names the
        /// column's Oracle type.
        /// </summary>
        public override string GetDataTypeName(int ordinal) => GetFieldType(ordinal).Name;

        /// <summary>
        /// The type is taken from the value in the current row, so it needs a row and a null value
        /// gives object; the Oracle reader takes it from the column's metadata, with or without a
        /// row.
        /// </summary>
        public override Type GetFieldType(int ordinal) => Raw(ordinal)?.GetType() ?? typeof(object);

        public override string GetName(int ordinal) => throw NoNames();

        public override int GetOrdinal(string name) => throw NoNames();

        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        private object[] Current
        {
            get
            {
                if (_closed)
                {
                    throw new InvalidOperationException("The reader is closed.");
                }

                if (_position < 0 || _position >= _rows.Length)
                {
                    throw new InvalidOperationException("The reader is not on a row.");
                }

                return _rows[_position] ?? new object[0];
            }
        }

        private object Raw(int ordinal)
        {
            var row = Current;
            if (ordinal < 0 || ordinal >= row.Length)
            {
                throw new IndexOutOfRangeException("No column " + ordinal + " in the queued row.");
            }

            return row[ordinal];
        }

        /// <summary>The value for a typed getter, which, as in ADO.NET, refuses a null.</summary>
        private object Value(int ordinal)
        {
            if (IsDBNull(ordinal))
            {
                throw new InvalidCastException("Column " + ordinal + " is null.");
            }

            return Raw(ordinal);
        }

        private byte[] Bytes(int ordinal)
        {
            var value = Value(ordinal);
            return value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        private static long CopyOut<T>(T[] source, long dataOffset, T[] buffer, int bufferOffset, int length)
        {
            if (buffer == null)
            {
                return source.Length;
            }

            var count = (int)Math.Max(0, Math.Min(length, source.Length - dataOffset));
            Array.Copy(source, dataOffset, buffer, bufferOffset, count);
            return count;
        }

        private static NotSupportedException NoNames() =>
            new NotSupportedException("The stand-in Oracle reader has no column names; read columns by position.");
    }
}
