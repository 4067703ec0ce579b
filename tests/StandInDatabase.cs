/*
 * Runs the Python server script from stubs/ as a child process for database tests, blocking until
 * it reports that it is listening. Insert and Execute write through the project's connection
 * helper, and Dispose kills the process. The xUnit collection named database is also declared
 * here.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Vallarex.Arca.BLS.Shared.Extensions;
using Xunit;

namespace Vallarex.Arca.PercEng.Tests
{
    /// <summary>
    /// Starts the stand-in server of stubs/ on the port of this project's configuration, with
    /// stubs/schema.sql, and stops it at the end.
    /// </summary>
    public class StandInDatabase : IDisposable
    {
        private readonly Process server;

        public StandInDatabase()
        {
            var connectionString = ConfigurationManager.ConnectionStrings[SqlConnectionHelper.ConnectionStringName].ConnectionString;
            // DataSource must read host,port; without a comma the index throws.
            var port = new SqlConnectionStringBuilder(connectionString).DataSource.Split(',')[1];
            var stubs = Path.Combine(repositoryRoot(), "stubs");

            server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(stubs, "tds_server.py")}\" {port} \"{Path.Combine(stubs, "schema.sql")}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // ReadLine blocks until the server's first line; null means its output closed first.
            var line = server.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("listening"))
                throw new InvalidOperationException("the stand-in server did not start");
        }

        /// <summary>
        /// Inserts one row, its values sent as parameters.
        /// </summary>
        public void Insert(string table, params (string Column, object Value)[] values)
        {
            // Only values become parameters; table and column names go into the SQL text, so ("A",
            // 1) yields (A) Values (@A). Null becomes DBNull.Value, meaning SQL NULL.
            Execute($"Insert Into {table} ({string.Join(", ", values.Select(v => v.Column))}) Values ({string.Join(", ", values.Select(v => "@" + v.Column))})",
                values.Select(v => new SqlParameter("@" + v.Column, v.Value ?? DBNull.Value)).ToArray());
        }

        public void Execute(string sql, params SqlParameter[] parameters)
        {
            using (var conn = SqlConnectionHelper.CreateAndOpenSqlConnection())
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddRange(parameters);
                cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // WaitForExit makes Dispose return only once the process has ended.
            server.Kill();
            server.WaitForExit();
        }

        static string repositoryRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // If no ancestor holds the script, Parent reaches null and the loop throws.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "tds_server.py")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }

    /// <summary>
    /// Test classes marked with this collection share one SalesDatabase and do not run in parallel
    /// with each other.
    /// </summary>
    [CollectionDefinition("database")]
    public class DatabaseCollection : ICollectionFixture<SalesDatabase> { }
}
