// Stand-in for the Oracle client (Oracle.ManagedDataAccess), used because neither an Oracle server
// nor its .NET Framework client can be had here. Parameters only hold their values; the values are
// copied into OracleStatementLog when a command runs.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>
    /// This enum has eight members, numbered from 1; the Oracle enum has many more with other
    /// numbers, so the numeric values do not match.
    /// </summary>
    public enum OracleDbType
    {
        Blob = 1,
        Clob,
        Date,
        Int32,
        Int64,
        NVarchar2,
        Single,
        Varchar2,
    }

    public sealed class OracleParameter : DbParameter, IDisposable
    {
        /// <summary>
        /// The constructor is internal, so parameters come only from the collection's Add methods
        /// or from CreateParameter; the Oracle class has public constructors.
        /// </summary>
        internal OracleParameter()
        {
        }

        public OracleDbType OracleDbType { get; set; }

        public override DbType DbType { get; set; } = DbType.Object;

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public override bool IsNullable { get; set; }

        public override string ParameterName { get; set; }

        public override int Size { get; set; }

        public override string SourceColumn { get; set; }

        public override bool SourceColumnNullMapping { get; set; }

        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;

        public override object Value { get; set; }

        public override void ResetDbType()
        {
            DbType = DbType.Object;
        }

        public void Dispose()
        {
        }

        public override string ToString() => ParameterName;
    }

    public sealed class OracleParameterCollection : DbParameterCollection
    {
        private readonly List<OracleParameter> _items = new List<OracleParameter>();

        internal OracleParameterCollection()
        {
        }

        public OracleParameter Add(string name, OracleDbType dbType, object value, ParameterDirection direction)
        {
            return AddItem(new OracleParameter { ParameterName = name, OracleDbType = dbType, Value = value, Direction = direction });
        }

        public OracleParameter Add(string name, OracleDbType dbType, ParameterDirection direction)
        {
            return AddItem(new OracleParameter { ParameterName = name, OracleDbType = dbType, Direction = direction });
        }

        /// <summary>An input parameter whose type follows the value's .NET type.</summary>
        public OracleParameter Add(string name, object value)
        {
            return AddItem(new OracleParameter { ParameterName = name, OracleDbType = TypeOf(value), Value = value });
        }

        public override int Count => _items.Count;

        public override object SyncRoot => ((ICollection)_items).SyncRoot;

        public override int Add(object value)
        {
            _items.Add((OracleParameter)value);
            return _items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (var value in values)
            {
                Add(value);
            }
        }

        public override void Clear() => _items.Clear();

        public override bool Contains(object value) => value is OracleParameter p && _items.Contains(p);

        public override bool Contains(string value) => IndexOf(value) >= 0;

        public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);

        public override IEnumerator GetEnumerator() => _items.GetEnumerator();

        public override int IndexOf(object value) => value is OracleParameter p ? _items.IndexOf(p) : -1;

        public override int IndexOf(string parameterName) =>
            _items.FindIndex(x => string.Equals(x.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));

        public override void Insert(int index, object value) => _items.Insert(index, (OracleParameter)value);

        public override void Remove(object value) => _items.Remove((OracleParameter)value);

        public override void RemoveAt(int index) => _items.RemoveAt(index);

        public override void RemoveAt(string parameterName) => _items.RemoveAt(IndexOfExisting(parameterName));

        protected override DbParameter GetParameter(int index) => _items[index];

        protected override DbParameter GetParameter(string parameterName) => _items[IndexOfExisting(parameterName)];

        protected override void SetParameter(int index, DbParameter value) => _items[index] = (OracleParameter)value;

        protected override void SetParameter(string parameterName, DbParameter value) =>
            _items[IndexOfExisting(parameterName)] = (OracleParameter)value;

        private OracleParameter AddItem(OracleParameter parameter)
        {
            _items.Add(parameter);
            return parameter;
        }

        private int IndexOfExisting(string parameterName)
        {
            var index = IndexOf(parameterName);
            if (index < 0)
            {
                throw new IndexOutOfRangeException("No parameter named '" + parameterName + "'.");
            }

            return index;
        }

        private static OracleDbType TypeOf(object value)
        {
            switch (value)
            {
                case int _: return OracleDbType.Int32;
                case long _: return OracleDbType.Int64;
                case float _: return OracleDbType.Single;
                case DateTime _: return OracleDbType.Date;
                case byte[] _: return OracleDbType.Blob;
                default: return OracleDbType.Varchar2;
            }
        }
    }
}
