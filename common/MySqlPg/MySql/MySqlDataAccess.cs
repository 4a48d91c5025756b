/*
 * Turns a server name of the form host, host:port or host,port into MySqlConnector connection
 * settings, and tests them by opening one connection. HostOf and BuildConnectionString split at
 * the same last separator, so the host and the port come from opposite sides of one cut.
 */
using System;
using System.Threading.Tasks;
using MySqlConnector;

namespace priteZaCommon.Helpers
{
    /// <summary>Connection settings for MySQL/MariaDB servers named "host" or "host:port".</summary>
    public static class MySqlDataAccess
    {
        public static string HostOf(string server)
        {
            // The cut is at the last ':' or ','. i > 0 needs at least one host character, so
            // ":3306" or a name without a separator comes back whole; "db1:3307" gives "db1".
            var i = server?.LastIndexOfAny(new[] { ':', ',' }) ?? -1;
            return i > 0 ? server.Substring(0, i) : server;
        }

        public static string BuildConnectionString(string server, string username, string password, string database = null)
        {
            var csb = new MySqlConnectionStringBuilder
            {
                Server = HostOf(server),
                UserID = username ?? "",
                Password = password ?? "",
                ApplicationName = "quateRo",
                ConnectionTimeout = 15,
                DefaultCommandTimeout = 60,
                SslMode = MySqlSslMode.Preferred,
                AllowPublicKeyRetrieval = true
            };
            var i = server?.LastIndexOfAny(new[] { ':', ',' }) ?? -1;
            // A port that does not parse, as in "db1:abc", leaves the library's default port,
            // while the host is still cut to "db1".
            if (i > 0 && uint.TryParse(server.Substring(i + 1), out var port)) csb.Port = port;
            if (!string.IsNullOrEmpty(database)) csb.Database = database;
            return csb.ConnectionString;
        }

        /// <summary>Tries a connection; returns null when it works, otherwise the error text.</summary>
        public static async Task<string> VerifyConnectionAsync(string server, string username, string password)
        {
            try
            {
                using (var cn = new MySqlConnection(BuildConnectionString(server, username, password)))
                {
                    // Leaving the using block closes the connection again; only whether opening
                    // works is reported.
                    await cn.OpenAsync();
                }

                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }
    }
}
