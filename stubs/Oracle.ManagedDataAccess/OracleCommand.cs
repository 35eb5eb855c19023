// Stand-in for the Oracle client (Oracle.ManagedDataAccess), used because neither an Oracle server
// nor its .NET Framework client can be had here. Executing a command sends nothing anywhere: it is
// recorded in OracleStatementLog (text and parameter values), and returns only rows a test has
// queued with OracleStatementLog.QueueResult. The async forms come from DbCommand and run these.

using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using Oracle.ManagedDataAccess.Types;

namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleCommand : DbCommand
    {
        private readonly OracleParameterCollection _parameters = new OracleParameterCollection();

        public OracleCommand(string commandText, OracleConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        /// <summary>Recorded with each statement; the stand-in matches nothing by position or name.</summary>
        public bool BindByName { get; set; }

        public override string CommandText { get; set; }

        public override int CommandTimeout { get; set; }

        public override CommandType CommandType { get; set; } = CommandType.Text;

        [Browsable(false)]
        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        public new OracleConnection Connection { get; set; }

        public new OracleParameterCollection Parameters => _parameters;

        protected override DbConnection DbConnection
        {
            get => Connection;
            set => Connection = (OracleConnection)value;
        }

        protected override DbParameterCollection DbParameterCollection => _parameters;

        protected override DbTransaction DbTransaction { get; set; }

        public override void Cancel()
        {
        }

        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return new OracleParameter();
        }

        /// <summary>Records the statement and returns 0; output parameters take the first queued row.</summary>
        public override int ExecuteNonQuery()
        {
            var rows = Execute();
            var row = rows.Length > 0 ? rows[0] : new object[0];
            var column = 0;
            foreach (OracleParameter parameter in _parameters)
            {
                if (parameter.Direction == ParameterDirection.Input)
                {
                    continue;
                }

                var value = column < row.Length ? row[column] : null;
                column++;
                parameter.Value = ToOutputValue(parameter.OracleDbType, value);
            }

            return 0;
        }

        /// <summary>Records the statement; the first column of the first queued row, or null.</summary>
        public override object ExecuteScalar()
        {
            var rows = Execute();
            if (rows.Length == 0 || rows[0] == null || rows[0].Length == 0)
            {
                return null;
            }

            return rows[0][0] ?? DBNull.Value;
        }

        public new OracleDataReader ExecuteReader()
        {
            return new OracleDataReader(Execute());
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return ExecuteReader();
        }

        private object[][] Execute()
        {
            if (Connection == null || Connection.State != ConnectionState.Open)
            {
                throw new InvalidOperationException("The command's connection is not open.");
            }

            return OracleStatementLog.Record(this);
        }

        private static object ToOutputValue(OracleDbType type, object value)
        {
            // Numbers come back as OracleDecimal, as the callers cast them.
            var isNumber = type == OracleDbType.Int32 || type == OracleDbType.Int64 || type == OracleDbType.Single;
            if (value == null || value is DBNull)
            {
                return isNumber ? (object)OracleDecimal.Null : DBNull.Value;
            }

            return isNumber && !(value is OracleDecimal) ? new OracleDecimal(Convert.ToDecimal(value)) : value;
        }
    }
}
