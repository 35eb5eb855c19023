// Stand-in for the Oracle client (Oracle.ManagedDataAccess), used because neither an Oracle server
// nor its .NET Framework client can be had here. There is no server: Open only marks the
// connection open, and commands run on it are recorded in OracleStatementLog.

using System;
using System.Data;
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleConnection : DbConnection
    {
        private ConnectionState _state = ConnectionState.Closed;

        public OracleConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }

        public override string Database => string.Empty;

        public override string DataSource
        {
            get
            {
                var builder = new OracleConnectionStringBuilder { ConnectionString = ConnectionString ?? string.Empty };
                return builder.DataSource;
            }
        }

        /// <summary>
        /// This throws even on an open connection, unlike the Oracle client, which returns the
        /// server's version once the connection is open.
        /// </summary>
        public override string ServerVersion =>
            throw new NotSupportedException("The stand-in Oracle client has no server, so no server version.");

        public override ConnectionState State => _state;

        /// <summary>Succeeds without contacting anything: there is no server.</summary>
        public override void Open()
        {
            _state = ConnectionState.Open;
        }

        public override void Close()
        {
            _state = ConnectionState.Closed;
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException("The stand-in Oracle client cannot change database.");
        }

        public new OracleCommand CreateCommand()
        {
            return new OracleCommand(null, this);
        }

        protected override DbCommand CreateDbCommand()
        {
            return CreateCommand();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // Unlike the Oracle client, no transaction can be started here; BeginTransaction
            // always throws.
            throw new NotSupportedException("The stand-in Oracle client has no transactions.");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }

            base.Dispose(disposing);
        }
    }

    public sealed class OracleConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string DataSource
        {
            get => GetString("Data Source");
            set => this["Data Source"] = value;
        }

        public string UserID
        {
            get => GetString("User Id");
            set => this["User Id"] = value;
        }

        public string Password
        {
            get => GetString("Password");
            set => this["Password"] = value;
        }

        public bool ValidateConnection
        {
            get => GetBoolean("Validate Connection");
            set => this["Validate Connection"] = value;
        }

        public bool SelfTuning
        {
            get => GetBoolean("Self Tuning");
            set => this["Self Tuning"] = value;
        }

        public bool Pooling
        {
            get => GetBoolean("Pooling");
            set => this["Pooling"] = value;
        }

        private string GetString(string keyword)
        {
            return TryGetValue(keyword, out var value) ? Convert.ToString(value) : string.Empty;
        }

        /// <summary>
        /// An absent keyword reads as false here, whereas the Oracle builder returns the keyword's
        /// default, which is true for Pooling.
        /// </summary>
        private bool GetBoolean(string keyword)
        {
            return TryGetValue(keyword, out var value) && Convert.ToBoolean(value);
        }
    }
}
