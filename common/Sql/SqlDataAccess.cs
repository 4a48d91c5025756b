using System;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using NLog;

namespace priteZaCommon
{
    /// <summary>
    /// Plain ADO.NET access for the views that read a grid straight from SQL Server. Failures are
    /// reported through ErrorMessage instead of being thrown; an empty reader is returned then.
    /// </summary>
    public static class SqlDataAccess
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>The last error, or empty after a successful call.</summary>
        public static string ErrorMessage { get; private set; } = "";

        /// <summary>Runs a query; the reader closes its connection when it is closed.</summary>
        public static IDataReader GetDataReader(string sql, string connectionString)
        {
            ErrorMessage = "";
            var conn = new SqlConnection(connectionString);
            try
            {
                conn.Open();
                var cmd = new SqlCommand(sql, conn) { CommandTimeout = 120 };
                return cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (SqlException ex)
            {
                conn.Dispose();
                ProcessSqlException(ex, connectionString, sql);
            }
            catch (Exception ex)
            {
                conn.Dispose();
                logger.Error(ex, "GetDataReader");
                ErrorMessage = ex.Message;
            }

            return new DataTable().CreateDataReader();
        }

        /// <summary>Logs a SQL error with the server it came from and keeps its message in ErrorMessage.</summary>
        public static void ProcessSqlException(SqlException ex, string connectionString, string sql)
        {
            string server;
            try
            {
                server = new SqlConnectionStringBuilder(connectionString).DataSource;
            }
            catch (ArgumentException)
            {
                server = "";
            }

            ErrorMessage = ex.Message;
            logger.Error(ex, "SQL error " + ex.Number + " on " + server + " running: " + sql);
        }

        /// <summary>Tries a connection to an instance; null when it succeeds, else the reason.</summary>
        public static Task<string> VerifySqlConnection(string server, string username = null, string password = null)
        {
            var builder = new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = "master", TrustServerCertificate = true, ConnectTimeout = 15 };
            if (string.IsNullOrEmpty(username))
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = username;
                builder.Password = password;
            }

            return Verify(builder.ConnectionString);
        }

        /// <summary>Tries a SQL login to an Azure SQL server (encrypted, master database).</summary>
        public static Task<string> VerifyAzureConnection(string server, string username, string password)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = server, InitialCatalog = "master", UserID = username, Password = password,
                Encrypt = SqlConnectionEncryptOption.Mandatory, ConnectTimeout = 30
            };
            return Verify(builder.ConnectionString);
        }

        private static async Task<string> Verify(string connectionString)
        {
            try
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();
                }

                return null;
            }
            catch (Exception ex)
            {
                logger.Info(ex, "Connection test failed");
                return ex.Message;
            }
        }
    }
}
