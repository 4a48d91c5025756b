using System;
using System.Linq;
using System.Runtime.Serialization;

namespace priteZaCommon.Model.MySql.Db
{
    /// <summary>Figures of one schema, taken from its server's latest sample.</summary>
    [DataContract]
    public class MySqlDbMetrics
    {
        [DataMember] public double SizeMb { get; set; }
        [DataMember] public double DataMb { get; set; }
        [DataMember] public double IndexMb { get; set; }
        [DataMember] public long TableCount { get; set; }
        [DataMember] public long TableRows { get; set; }
        [DataMember] public DateTime? MaxUpdateTime { get; set; }
        /// <summary>Seconds the non-sleeping sessions in this schema have been in their state.</summary>
        [DataMember] public double ActiveTimeSec { get; set; }
        /// <summary>Seconds all sessions in this schema have been in their state.</summary>
        [DataMember] public double SessionTimeSec { get; set; }
        [DataMember] public double ReadsSec { get; set; }
        [DataMember] public double WritesSec { get; set; }
    }

    /// <summary>
    /// A schema of a MySQL server. Its table I/O rates are sampled only while it is marked as
    /// needing a refresh (someone is looking at it).
    /// </summary>
    public class MySqlDb
    {
        private readonly MySqlServer.MySqlServer _server;
        private double _lastReads = -1;
        private double _lastWrites;
        private DateTime _lastIoTime;

        public MySqlDb(string name, MySqlServer.MySqlServer server)
        {
            Name = name;
            _server = server;
        }

        public string Name { get; }
        public MySqlDbMetrics Metrics { get; } = new MySqlDbMetrics();
        public bool NeedsRefreshing { get; private set; }

        public void MarkAsNeedsRefreshing()
        {
            NeedsRefreshing = true;
        }

        public void RefreshData()
        {
            var sysDb = _server.MySqlSysDatabaseList?.FirstOrDefault(x => x.Database == Name);
            if (sysDb != null)
            {
                Metrics.SizeMb = sysDb.SizeMB;
                Metrics.DataMb = sysDb.DataMb;
                Metrics.IndexMb = sysDb.IndexMb;
                Metrics.TableCount = sysDb.TableCount;
                Metrics.TableRows = sysDb.TableRows;
                Metrics.MaxUpdateTime = sysDb.MaxUpdateTime;
            }

            var sessions = _server.Sessions?.SessionsMasterList.Where(x => x.db == Name).ToList();
            if (sessions != null)
            {
                Metrics.SessionTimeSec = sessions.Sum(x => x.time);
                Metrics.ActiveTimeSec = sessions.Where(x => x.command != "Sleep").Sum(x => x.time);
            }

            if (NeedsRefreshing && _server.SchemaIoCounters.TryGetValue(Name, out var io))
            {
                var now = DateTime.Now;
                if (_lastReads >= 0)
                {
                    var secs = (now - _lastIoTime).TotalSeconds;
                    Metrics.ReadsSec = secs > 0 ? Math.Max(0, io.Key - _lastReads) / secs : 0;
                    Metrics.WritesSec = secs > 0 ? Math.Max(0, io.Value - _lastWrites) / secs : 0;
                }

                _lastReads = io.Key;
                _lastWrites = io.Value;
                _lastIoTime = now;
                NeedsRefreshing = false;
            }
        }
    }
}
