/*
 * Each instance creates a database from quarivex_template under a random name, rebuilds the
 * program's container, points the connection parameters at that database and records Logger events
 * in its public fields. Tests then call Execute, Scalar, Count and Import, and read Messages,
 * Steps, Failure and Ended. Dispose unsubscribes the handlers, disposes the container, clears the
 * Npgsql pools and drops the database. Program.Container and the Logger events are static, so each
 * instance takes them over while it lives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autofac;
using Npgsql;
using QuariVex.DatabaseProviders.PostgreSQL.UI.DbConnectionParameters;
using VersionConverter;

namespace QuariVex.Tests
{
    /// <summary>
    /// A fresh target database made from the shipped schema (the template that tools/test.sh loads),
    /// and the program's container with the wizard's choices pointing at it.
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        public static readonly string SampleExport = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Export");

        /// <summary>
        /// QUARIVEX_TEST_PG is read once, when the type is first used. If it is missing, that first
        /// use throws, and so does every later test that touches TestDatabase.
        /// </summary>
        private static readonly NpgsqlConnectionStringBuilder Server = new NpgsqlConnectionStringBuilder(
            Environment.GetEnvironmentVariable("QUARIVEX_TEST_PG") ?? throw new InvalidOperationException("QUARIVEX_TEST_PG is not set: run tools/test.sh"));

        public readonly string Name = "quarivex_" + Guid.NewGuid().ToString("N");
        public readonly List<string> Messages = new List<string>();
        public readonly List<string> Steps = new List<string>();
        public int AnnouncedSteps;
        public string Failure;
        public bool Ended;

        public TestDatabase(bool migrateVideoDriver = false)
        {
            // The name is a fixed prefix plus a lowercase-hex GUID, so it needs no quoting in the
            // create and drop statements.
            Execute("postgres", $"create database {Name} template quarivex_template");
            Program.Container = Program.BuildContainer();
            var model = Program.Container.Resolve<ParametersViewModel>();
            model.Host = Server.Host;
            model.Port = Server.Port;
            model.DatabaseName = Name;
            model.UserName = Server.Username;
            model.Password = Server.Password;
            Program.DatabaseProviderViewModel = model;
            Program.MigrateVideoDriver = migrateVideoDriver;
            Logger.OnNewMessage += OnNewMessage;
            Logger.OnMainOperationStarted += OnMainOperationStarted;
            Logger.OnOperationStarted += OnOperationStarted;
            Logger.OnMainOperationEnded += OnMainOperationEnded;
            Logger.OnMainOperationFailed += OnMainOperationFailed;
        }

        /// <summary>A copy of the sample export in a new temporary folder, for a test to change and delete.</summary>
        public static string CopySampleExport()
        {
            var folder = Path.Combine(Path.GetTempPath(), "QuariVexExport_" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(SampleExport, "*", SearchOption.AllDirectories))
            {
                // Cuts off the SampleExport prefix and its separator to get the relative path. For
                // example, SampleExport\Drivers\Orion\DeviceGroup.xml becomes
                // Drivers\Orion\DeviceGroup.xml under the new folder.
                var target = Path.Combine(folder, file.Substring(SampleExport.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return folder;
        }

        /// <summary>Runs the import as the wizard's progress step does.</summary>
        public TestDatabase Import(string folder)
        {
            Importer.Import(folder);
            // Returns this so a test can read a field straight after the call, as in
            // Import(folder).Failure.
            return this;
        }

        /// <summary>
        /// Connects to the named database, which is "postgres" when creating or dropping this one.
        /// The sql may hold several statements.
        /// </summary>
        public void Execute(string database, string sql)
        {
            using (var connection = Open(database))
            using (var command = new NpgsqlCommand(sql, connection))
                command.ExecuteNonQuery();
        }

        public object Scalar(string sql)
        {
            using (var connection = Open(Name))
            using (var command = new NpgsqlCommand(sql, connection))
                return command.ExecuteScalar();
        }

        /// <summary>
        /// Both table and where are pasted into the SQL text. Where defaults to true, which counts
        /// every row.
        /// </summary>
        public long Count(string table, string where = "true") => Convert.ToInt64(Scalar($"select count(*) from {table} where {where}"));

        public void Dispose()
        {
            Logger.OnNewMessage -= OnNewMessage;
            Logger.OnMainOperationStarted -= OnMainOperationStarted;
            Logger.OnOperationStarted -= OnOperationStarted;
            Logger.OnMainOperationEnded -= OnMainOperationEnded;
            Logger.OnMainOperationFailed -= OnMainOperationFailed;
            Program.Container.Dispose();
            // Pooled connections to this database would keep it open and make the drop fail, so
            // the pools are cleared first.
            NpgsqlConnection.ClearAllPools();
            Execute("postgres", $"drop database if exists {Name}");
        }

        private static NpgsqlConnection Open(string database)
        {
            // Copies the server settings and changes only the database name.
            var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Server.ConnectionString) { Database = database }.ConnectionString);
            connection.Open();
            return connection;
        }

        private void OnNewMessage(string message) => Messages.Add(message);

        /// <summary>
        /// Keeps the step count announced for the main operation, while Steps gets one name for
        /// each operation that starts.
        /// </summary>
        private void OnMainOperationStarted(string name, int count) => AnnouncedSteps = count;

        private void OnOperationStarted(string name, Logger.OperationProgressType type) => Steps.Add(name);

        private void OnMainOperationEnded() => Ended = true;

        /// <summary>
        /// Failure stays null unless the main operation fails. If it fails more than once, the last
        /// message is kept.
        /// </summary>
        private void OnMainOperationFailed(string message) => Failure = message;
    }
}
