using System.Configuration;
using System.Data.SqlClient;

namespace Vallarex.Arca.BLS.Shared.Extensions {
    public static class SqlConnectionHelper {

        /// <summary>
        /// Name of the connection string by which a host outside SQL Server points the routines at
        /// a database.
        /// </summary>
        public const string ConnectionStringName = "Adb";

        /// <summary>
        /// Inside SQL Server the context connection; elsewhere the host's connection string.
        /// </summary>
        public static SqlConnection CreateAndOpenSqlConnection() {
            var setting = ConfigurationManager.ConnectionStrings[ConnectionStringName];
            var conn = new SqlConnection(setting?.ConnectionString ?? "context connection=true");
            conn.Open();
            return conn;
        }
    }
}
