/*
 * Checks whether a PostgreSQL server's CSV log can be read through file_fdw and, when it can,
 * reads the newest log file as rows. TestLogSettings must run first: it records each precondition
 * and the file's path and size in Settings. ReadLog returns nothing until Settings shows that
 * every check passed and a file was found. ReadLog declares a temporary foreign table whose
 * columns follow the server's major version, reads it and rolls back. GetAllDeadlocks filters that
 * output, running the test itself when no file is known yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using global::Dapper;

namespace priteZaCommon.Model.Pg.PgServer
{
    /// <summary>One precondition of reading the server log.</summary>
    [DataContract]
    public class PgLogSetting
    {
        [DataMember] public bool IsEnabled { get; set; }
        [DataMember] public string Value { get; set; }
    }

    /// <summary>
    /// What reading the CSV server log needs: the logging collector on, csvlog among the
    /// destinations, file_fdw installed and a file_fdw foreign server to read through.
    /// </summary>
    [DataContract]
    public class PgLogSettings
    {
        [DataMember] public string LogFile { get; set; }
        [DataMember] public float LogSizeMb { get; set; }
        /// <summary>
        /// Each check starts disabled with no value, so AllSettingsOk is false until
        /// TestLogSettings runs.
        /// </summary>
        [DataMember] public PgLogSetting LoggingCollectorEnabled { get; set; } = new PgLogSetting();
        [DataMember] public PgLogSetting LoggingDestinationIncludesCsv { get; set; } = new PgLogSetting();
        [DataMember] public PgLogSetting FileFdwExtensionEnabled { get; set; } = new PgLogSetting();
        [DataMember] public PgLogSetting FileServerCreated { get; set; } = new PgLogSetting();

        public bool AllSettingsOk => LoggingCollectorEnabled.IsEnabled && LoggingDestinationIncludesCsv.IsEnabled &&
                                     FileFdwExtensionEnabled.IsEnabled && FileServerCreated.IsEnabled;
    }

    /// <summary>
    /// Reads the server's current CSV log through file_fdw: a temporary foreign table over the
    /// file, dropped with the transaction it was made in.
    /// </summary>
    public class PgServerLog
    {
        private readonly PgServer _server;

        public PgServerLog(PgServer server)
        {
            _server = server;
        }

        public PgLogSettings Settings { get; set; } = new PgLogSettings();

        public async Task<PgLogSettings> TestLogSettings()
        {
            // Built in a new object and assigned only at the end, so a failing query leaves the
            // previous Settings in place.
            var s = new PgLogSettings();
            using (var cn = _server.NewConnection())
            {
                await cn.OpenAsync();
                var collector = await cn.ExecuteScalarAsync<string>("SELECT current_setting('logging_collector')");
                var destination = await cn.ExecuteScalarAsync<string>("SELECT current_setting('log_destination')");
                s.LoggingCollectorEnabled = new PgLogSetting { IsEnabled = collector == "on", Value = collector };
                // log_destination is a comma list; for example, 'stderr, csvlog' splits into
                // 'stderr' and ' csvlog', and trimming lets the second one match.
                s.LoggingDestinationIncludesCsv = new PgLogSetting
                    { IsEnabled = destination.Split(',').Any(x => x.Trim() == "csvlog"), Value = destination };
                var fdw = await cn.ExecuteScalarAsync<string>("SELECT extversion FROM pg_extension WHERE extname = 'file_fdw'");
                // The scalar is null when file_fdw has no row in pg_extension; when the check
                // passes, the value is the extension's version.
                s.FileFdwExtensionEnabled = new PgLogSetting { IsEnabled = fdw != null, Value = fdw };
                var srv = await FileServerName(cn);
                s.FileServerCreated = new PgLogSetting { IsEnabled = srv != null, Value = srv };
                // Without the collector and csvlog no CSV file is expected, so LogFile stays null
                // and ReadLog returns nothing.
                if (s.LoggingCollectorEnabled.IsEnabled && s.LoggingDestinationIncludesCsv.IsEnabled)
                {
                    // The newest CSV file of the log directory (pg_ls_logdir needs pg_monitor).
                    var file = (await cn.QueryAsync<(string name, long size)>(
                        @"SELECT name, size FROM pg_ls_logdir() WHERE name LIKE '%.csv'
                          ORDER BY modification DESC LIMIT 1")).FirstOrDefault();
                    // With no matching row, the default tuple has a null name, which this check
                    // catches.
                    if (file.name != null)
                    {
                        // PostgreSQL builds the path from log_directory, so the path takes
                        // whatever form that setting holds, absolute or relative.
                        s.LogFile = await cn.ExecuteScalarAsync<string>(
                            "SELECT current_setting('log_directory') || '/' || @name", new { file.name });
                        // Converts bytes to megabytes; for example, 5,242,880 bytes gives 5.
                        s.LogSizeMb = (float)(file.size / 1048576.0);
                    }
                }
            }

            Settings = s;
            return s;
        }

        /// <summary>
        /// Returns the alphabetically first file_fdw server, or null when there is none.
        /// </summary>
        private static Task<string> FileServerName(System.Data.IDbConnection cn)
        {
            return cn.ExecuteScalarAsync<string>(
                @"SELECT s.srvname FROM pg_foreign_server s JOIN pg_foreign_data_wrapper w ON w.oid = s.srvfdw
                  WHERE w.fdwname = 'file_fdw' ORDER BY s.srvname LIMIT 1");
        }

        /// <summary>The rows of the current CSV log, oldest first; none unless all settings are ok.</summary>
        public async Task<List<PgServer.LogEntry>> ReadLog()
        {
            if (!Settings.AllSettingsOk || Settings.LogFile == null) return new List<PgServer.LogEntry>();
            using (var cn = _server.NewConnection())
            {
                await cn.OpenAsync();
                // The CSV log gained backend_type in version 13, and leader_pid and query_id in
                // 14. file_fdw reads CSV by position, so the declared columns must match the
                // file's column count and order.
                var version = cn.PostgreSqlVersion.Major;
                var columns = @"log_time timestamp(3) with time zone, user_name text, database_name text,
                    process_id integer, connection_from text, session_id text, session_line_num bigint,
                    command_tag text, session_start_time timestamp with time zone, virtual_transaction_id text,
                    transaction_id bigint, error_severity text, sql_state_code text, message text, detail text,
                    hint text, internal_query text, internal_query_pos integer, context text, query text,
                    query_pos integer, location text, application_name text" +
                              (version >= 13 ? ", backend_type text" : "") +
                              (version >= 14 ? ", leader_pid integer, query_id bigint" : "");
                using (var tx = cn.BeginTransaction())
                {
                    var ddl = await cn.ExecuteScalarAsync<string>(
                        "SELECT format('CREATE FOREIGN TABLE pg_temp.quatero_log (' || @columns || ') SERVER %I OPTIONS (filename %L, format ''csv'')', @server, @file)",
                        new { columns, server = Settings.FileServerCreated.Value, file = Settings.LogFile }, tx);
                    // The table is created in pg_temp, so only this session sees it.
                    await cn.ExecuteAsync(ddl, transaction: tx);
                    var rows = (await cn.QueryAsync<PgServer.LogEntry>(
                        @"SELECT log_time, user_name, database_name, process_id, connection_from, session_id,
                            session_line_num, command_tag, session_start_time, virtual_transaction_id, transaction_id,
                            error_severity, sql_state_code, message, detail, hint, internal_query, internal_query_pos,
                            context, query, query_pos, location, application_name" +
                        (version >= 13 ? ", backend_type" : "") +
                        " FROM pg_temp.quatero_log ORDER BY log_time, session_line_num", transaction: tx)).ToList();
                    // Rolling back drops the foreign table, since PostgreSQL DDL is transactional,
                    // and the rows were already loaded by ToList. If an exception occurs first,
                    // disposing the transaction rolls it back as well.
                    tx.Rollback();
                    return rows;
                }
            }
        }

        /// <summary>The "deadlock detected" entries of the current log.</summary>
        public async Task<List<PgDeadlock>> GetAllDeadlocks()
        {
            // Loads Settings first when no file is known; ReadLog still returns an empty list
            // unless every check passed.
            if (Settings.LogFile == null) await TestLogSettings();
            // Matches the message text exactly, case included; a null log_time becomes
            // DateTime.MinValue and a null process_id becomes 0.
            return (await ReadLog())
                .Where(x => x.message == "deadlock detected")
                .Select(x => new PgDeadlock
                {
                    LogTime = x.log_time ?? DateTime.MinValue,
                    Database = x.database_name,
                    UserName = x.user_name,
                    ProcessId = x.process_id ?? 0,
                    Detail = x.detail,
                    Context = x.context,
                    Query = x.query
                })
                .ToList();
        }
    }
}
