// Stand-in for the Oracle client (Oracle.ManagedDataAccess), used because neither an Oracle server
// nor its .NET Framework client can be had here. It has no server: opening a connection succeeds,
// every executed command is recorded in OracleStatementLog with its text and a snapshot of its
// parameter values, and queries return no rows unless a test has queued rows for them with
// OracleStatementLog.QueueResult. Only the types and members that the Oracle provider calls exist.

using System;
using System.Collections.Generic;
using System.Data;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>
    /// The record of every command executed through the stand-in, and the rows queued by tests for
    /// the commands still to come. Safe to use from several threads.
    /// </summary>
    public static class OracleStatementLog
    {
        private static readonly object Sync = new object();
        private static readonly List<OracleStatement> Recorded = new List<OracleStatement>();
        private static readonly List<QueuedResult> Queued = new List<QueuedResult>();

        /// <summary>A copy of the statements executed so far, oldest first.</summary>
        public static IReadOnlyList<OracleStatement> Statements
        {
            get
            {
                lock (Sync)
                {
                    return Recorded.ToArray();
                }
            }
        }

        /// <summary>Forgets the recorded statements and any rows still queued.</summary>
        public static void Clear()
        {
            lock (Sync)
            {
                Recorded.Clear();
                Queued.Clear();
            }
        }

        /// <summary>
        /// For tests only: the next executed command whose text contains <paramref name="sqlFragment"/>
        /// (ignoring case) returns <paramref name="rows"/>, each row being the column values in order.
        /// ExecuteScalar gives the first column of the first row; ExecuteNonQuery fills the
        /// command's output parameters, in order, from the first row. Each queued result is used
        /// once; results queued for the same fragment serve successive commands in order.
        /// </summary>
        public static void QueueResult(string sqlFragment, params object[][] rows)
        {
            if (sqlFragment == null)
            {
                throw new ArgumentNullException(nameof(sqlFragment));
            }

            lock (Sync)
            {
                Queued.Add(new QueuedResult(sqlFragment, rows ?? new object[0][]));
            }
        }

        /// <summary>Records the command and takes the first queued result that matches it, if any.</summary>
        internal static object[][] Record(OracleCommand command)
        {
            var text = command.CommandText ?? string.Empty;
            var parameters = new List<OracleStatementParameter>();
            foreach (OracleParameter parameter in command.Parameters)
            {
                parameters.Add(new OracleStatementParameter(parameter.ParameterName, parameter.OracleDbType,
                    parameter.Direction, Snapshot(parameter.Value)));
            }

            lock (Sync)
            {
                Recorded.Add(new OracleStatement(text, command.BindByName, parameters));

                var index = Queued.FindIndex(x => text.IndexOf(x.SqlFragment, StringComparison.OrdinalIgnoreCase) >= 0);
                if (index < 0)
                {
                    return new object[0][];
                }

                var rows = Queued[index].Rows;
                Queued.RemoveAt(index);
                return rows;
            }
        }

        private static object Snapshot(object value)
        {
            // Arrays (byte[] blobs and array-bound values) are copied, so later changes by the
            // caller do not alter the record.
            return value is Array array ? array.Clone() : value;
        }

        private sealed class QueuedResult
        {
            public QueuedResult(string sqlFragment, object[][] rows)
            {
                SqlFragment = sqlFragment;
                Rows = rows;
            }

            public string SqlFragment { get; }
            public object[][] Rows { get; }
        }
    }

    /// <summary>One executed command as recorded by <see cref="OracleStatementLog"/>.</summary>
    public sealed class OracleStatement
    {
        internal OracleStatement(string commandText, bool bindByName, IReadOnlyList<OracleStatementParameter> parameters)
        {
            CommandText = commandText;
            BindByName = bindByName;
            Parameters = parameters;
        }

        public string CommandText { get; }
        public bool BindByName { get; }

        /// <summary>The parameters in the order they were added, with their values at execution time.</summary>
        public IReadOnlyList<OracleStatementParameter> Parameters { get; }

        /// <summary>The value of the parameter with this name (ignoring case and a leading ':').</summary>
        public object GetParameterValue(string name)
        {
            var wanted = (name ?? string.Empty).TrimStart(':');
            foreach (var parameter in Parameters)
            {
                if (string.Equals((parameter.Name ?? string.Empty).TrimStart(':'), wanted, StringComparison.OrdinalIgnoreCase))
                {
                    return parameter.Value;
                }
            }

            throw new KeyNotFoundException("The statement has no parameter named '" + name + "'.");
        }

        public override string ToString() => CommandText;
    }

    /// <summary>One parameter of a recorded statement.</summary>
    public sealed class OracleStatementParameter
    {
        internal OracleStatementParameter(string name, OracleDbType oracleDbType, ParameterDirection direction, object value)
        {
            Name = name;
            OracleDbType = oracleDbType;
            Direction = direction;
            Value = value;
        }

        public string Name { get; }
        public OracleDbType OracleDbType { get; }
        public ParameterDirection Direction { get; }
        public object Value { get; }

        public override string ToString() => Name + "=" + (Value ?? "null");
    }
}
