/*
 * Turns a server name written as host, host:port or host,port into an Npgsql connection string,
 * and tests that a connection opens with it.
 */
using System;
using System.Threading.Tasks;
using Npgsql;

namespace priteZaCommon.Helpers
{
    /// <summary>Connection settings for PostgreSQL servers named "host" or "host:port".</summary>
    public static class PgDataAccess
    {
        public static string HostOf(string server)
        {
            // Splits at the last ':' or ','. For example, 'db1:5433' gives 'db1'; a name with
            // neither separator, or a null name, comes back unchanged; a separator at position 0
            // is ignored.
            var i = server?.LastIndexOfAny(new[] { ':', ',' }) ?? -1;
            return i > 0 ? server.Substring(0, i) : server;
        }

        public static string BuildConnectionString(string server, string username, string password, string database = "postgres")
        {
            var csb = new NpgsqlConnectionStringBuilder
            {
                Host = HostOf(server),
                Username = username ?? "",
                Password = password ?? "",
                Database = database,
                ApplicationName = "quateRo",
                Timeout = 15,
                CommandTimeout = 60,
                Pooling = true
            };
            var i = server?.LastIndexOfAny(new[] { ':', ',' }) ?? -1;
            // A port text that is not an integer is skipped, which leaves Npgsql's default port.
            if (i > 0 && int.TryParse(server.Substring(i + 1), out var port)) csb.Port = port;
            return csb.ConnectionString;
        }

        /// <summary>Tries a connection; returns null when it works, otherwise the error text.</summary>
        public static async Task<string> VerifyConnectionAsync(string server, string username, string password)
        {
            try
            {
                using (var cn = new NpgsqlConnection(BuildConnectionString(server, username, password)))
                {
                    await cn.OpenAsync();
                }

                return null;
            }
            catch (Exception e)
            {
                // Any failure, including a malformed connection string, is returned as its message
                // rather than thrown.
                return e.Message;
            }
        }
    }
}
