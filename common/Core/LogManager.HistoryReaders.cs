using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.MySql;
using File = priteZaCommon.DTO.Sql.File;

namespace priteZaCommon
{
    public partial class LogManager
    {
        /// <summary>
        /// The days (of those found by PopulateAvailableLogs) on which the instance, named as in
        /// InstanceNames, was logged.
        /// </summary>
        public List<HistoryInstanceDate> GetInstanceDates(string instanceName)
        {
            var dates = new List<HistoryInstanceDate>();
            var type = Helper.GetInstanceTypeFromInstanceName(instanceName);
            var name = StripTypeSuffix(instanceName, type);
            foreach (var log in LogDbs)
            {
                try
                {
                    using (var conn = Open(log.FileName, SqliteOpenMode.ReadOnly))
                    {
                        if (conn.ExecuteScalar<long?>("select id from instances where name = @name and type = @type",
                                new { name, type = (int)type }) != null)
                        {
                            dates.Add(new HistoryInstanceDate { LogDate = log.IsoDate });
                        }
                    }
                }
                catch (Exception ex)
                {
                    OnExceptionEmitted(ex);
                }
            }
            return dates;
        }

        /// <summary>
        /// The execution plans logged for the instance's sessions at the sample time; none when
        /// that day has no log.
        /// </summary>
        public Task<List<SessionExePlan>> GetExePlansForSampleTime(string instanceName, DateTime sampleTime)
        {
            return Task.Run(() => ReadSample("exeplans", instanceName, sampleTime, (conn, id, logTime) => conn.Query<SessionExePlan>(
                "select spid Spid, plan ExePlan from exeplans where instanceid = @id and logtime = @logTime",
                new { id, logTime }).ToList()));
        }

        /// <summary>
        /// The I/O of the instance's files on the drive (e.g. "C:"), as logged at the sample time.
        /// </summary>
        public Task<List<File>> GetDrivesFileIoSnapthot(string instanceName, DateTime sampleTime, string drive)
        {
            return Task.Run(() => ReadSample("fileio", instanceName, sampleTime, (conn, id, logTime) => conn.Query<File>(
                "select fileid Id, dbid DbId, name Name, databasename DatabaseName, physicalname PhysicalName, typedesc TypeDesc, " +
                "sizemb SizeMb, numofreads NumOfReads, numofwrites NumOfWrites, ioreadstallms IoReadStallMs, iowritestallms IoWriteStallMs " +
                "from fileio where instanceid = @id and logtime = @logTime and physicalname like @drive || '%' order by databasename, name",
                new { id, logTime, drive }).ToList()));
        }

        /// <summary>
        /// A session holding the plan logged for the given session's connection at its sample time
        /// (TimeX); its plan is empty when none was logged.
        /// </summary>
        public Task<MySqlSession> GetMySqlSessionExecutionPlan(string serverName, MySqlSession session)
        {
            return Task.Run(() =>
            {
                var plan = ReadSample("mysqlplans", serverName, session.TimeX, (conn, id, logTime) => conn.Query<MySqlSession>(
                    "select plantree QueryPlanTree, planjson QueryPlanJSON from mysqlplans where instanceid = @id and logtime = @logTime and connid = @connId",
                    new { id, logTime, connId = session.conn_id }).ToList());
                return plan.FirstOrDefault() ?? new MySqlSession();
            });
        }

        /// <summary>
        /// Runs the query against the log of the sample's day for the instance (named as in
        /// InstanceNames); an empty list when that day, its table or the instance was not logged.
        /// </summary>
        private List<T> ReadSample<T>(string table, string instanceName, DateTime sampleTime, Func<SqliteConnection, long, long, List<T>> query)
        {
            var file = Path.Combine(_logFolder, sampleTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".db");
            if (!System.IO.File.Exists(file))
            {
                return new List<T>();
            }
            try
            {
                var type = Helper.GetInstanceTypeFromInstanceName(instanceName);
                var name = StripTypeSuffix(instanceName, type);
                using (var conn = Open(file, SqliteOpenMode.ReadOnly))
                {
                    if (conn.ExecuteScalar<long>("select count(*) from sqlite_master where type = 'table' and name = @table", new { table }) == 0)
                    {
                        return new List<T>();
                    }
                    var id = conn.ExecuteScalar<long?>("select id from instances where name = @name and type = @type", new { name, type = (int)type });
                    if (id == null)
                    {
                        return new List<T>();
                    }
                    var logTime = long.Parse(sampleTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    return query(conn, id.Value, logTime);
                }
            }
            catch (Exception ex)
            {
                OnExceptionEmitted(ex);
                return new List<T>();
            }
        }
    }
}
