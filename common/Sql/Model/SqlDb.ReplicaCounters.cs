/*
 * Records a database's availability group replica counters as seven time series that grow by one
 * point per refresh. ReadCounters calls ReadReplicaCounters with the PerfCounterSet it has already
 * built. ReadReplicaCounters reads each figure from that set, and AddReplicaPoint appends it under
 * a lock on that series' own list. Each list is trimmed from the front to the parent's
 * CollectionDataPoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace priteZaCommon.Model.Sql
{
    public partial class SqlDb
    {
        /// <summary>Availability group replica figures of this database (the "Database Replica" counters).</summary>
        public List<KeyValuePair<DateTime, double>> ListTransactionDelay { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListMirroredWriteTransactionsSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListLogSendQueueKb { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListLogKbReceivedSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListFileKbReceivedSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListRecoveryQueueKb { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListRedoneKbSec { get; } = new List<KeyValuePair<DateTime, double>>();

        /// <summary>
        /// Appends this pass's replica figures; a database outside an availability group has no
        /// such counters and gets none.
        /// </summary>
        private void ReadReplicaCounters(SqlServer.PerfCounterSet set, List<PCntr> counters)
        {
            // EndsWith takes the replica object under any prefix before the colon, ignoring case.
            // With no such counter, the method returns before anything is appended.
            if (!counters.Any(c => c.Obj.EndsWith(":Database Replica", StringComparison.OrdinalIgnoreCase)))
                return;

            // One timestamp serves all seven appends, so the series' points line up by Key.
            var now = DateTime.Now;
            AddReplicaPoint(ListTransactionDelay, now, set.Value("Database Replica", "Transaction Delay", Name));
            AddReplicaPoint(ListMirroredWriteTransactionsSec, now, set.Value("Database Replica", "Mirrored Write Transactions/sec", Name));
            AddReplicaPoint(ListLogSendQueueKb, now, set.Value("Database Replica", "Log Send Queue", Name));
            // Byte rates are divided by 1024, giving KB per second. The queue counters are stored
            // as read.
            AddReplicaPoint(ListLogKbReceivedSec, now, set.Value("Database Replica", "Log Bytes Received/sec", Name) / 1024);
            AddReplicaPoint(ListFileKbReceivedSec, now, set.Value("Database Replica", "File Bytes Received/sec", Name) / 1024);
            AddReplicaPoint(ListRecoveryQueueKb, now, set.Value("Database Replica", "Recovery Queue", Name));
            AddReplicaPoint(ListRedoneKbSec, now, set.Value("Database Replica", "Redone Bytes/sec", Name) / 1024);
        }

        private void AddReplicaPoint(List<KeyValuePair<DateTime, double>> list, DateTime time, double value)
        {
            // Each list is its own lock, so appends to different series do not contend. A reader
            // that takes the same lock never sees a list between the add and the trim.
            lock (list)
            {
                list.Add(new KeyValuePair<DateTime, double>(time, value));
                // Without a parent the cap is 720. With a cap of 720, the 721st append removes the
                // oldest point.
                var max = ParentSqlServer?.CollectionDataPoints ?? 720;
                // A loop rather than one removal handles a lowered cap. If the cap drops from 720
                // to 600, the next append takes the count to 721, and 121 points are removed.
                while (list.Count > max)
                    list.RemoveAt(0);
            }
        }
    }
}
