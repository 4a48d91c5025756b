using System;
using System.Linq;
using Dapper;
using NLog;

namespace priteZaCommon.Model.Sql
{
    public partial class SqlSessionActivity
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>Whether the server has sys.dm_exec_query_statistics_xml (2016 SP1 and later).</summary>
        public bool HasExecQueryStatisticsXml { get; private set; }

        /// <summary>
        /// Whether lightweight query profiling is on: by default from SQL Server 2019, before that
        /// through global trace flag 7412.
        /// </summary>
        public bool HasLightweightStatisticsEnabled { get; private set; }

        /// <summary>
        /// Reads both live statistics flags from the server again. A failure is logged and leaves
        /// the flags as they were.
        /// </summary>
        public void SetSupportedFeatureFlags()
        {
            try
            {
                using (var conn = Open())
                {
                    HasExecQueryStatisticsXml = conn.ExecuteScalar<int>(
                        "select count(*) from sys.all_objects where name = @name and schema_id = schema_id('sys')",
                        new { name = "dm_exec_query_statistics_xml" }, commandTimeout: _sqlServer.QueryTimeoutSeconds) > 0;
                    var major = conn.ExecuteScalar<int>(
                        "select cast(serverproperty('ProductMajorVersion') as int)", commandTimeout: _sqlServer.QueryTimeoutSeconds);
                    var traceFlag = conn.Query("DBCC TRACESTATUS(7412, -1) WITH NO_INFOMSGS", commandTimeout: _sqlServer.QueryTimeoutSeconds)
                        .Cast<System.Collections.Generic.IDictionary<string, object>>()
                        .Any(r => Convert.ToInt32(r["Global"]) == 1);
                    HasLightweightStatisticsEnabled = major >= 15 || traceFlag;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "SetSupportedFeatureFlags");
            }
        }
    }
}
