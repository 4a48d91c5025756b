using System;
using System.Collections.Generic;
using Dapper;
using Microsoft.Data.Sqlite;
using priteZaCommon.DTO;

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
    }
}
