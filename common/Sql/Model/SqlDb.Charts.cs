using System;
using System.Collections.Generic;
using System.Linq;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// The database dashboard's and transaction log's chart series: each is a copy of the timed
    /// points its figure took on every refresh (AddHistory), read by the views on the UI thread
    /// while the refresh thread adds to them; the points' Key is the time, their Value the figure.
    /// </summary>
    public partial class SqlDb
    {
        public List<KeyValuePair<DateTime, double>> AllConnsPoints => Points("Connections");
        public List<KeyValuePair<DateTime, double>> ActiveConnsPoints => Points("ActiveConns");
        public List<KeyValuePair<DateTime, double>> BlockedConnsPoints => Points("BlockedConns");
        public List<KeyValuePair<DateTime, double>> BlockingConnsPoints => Points("BlockingConns");
        public List<KeyValuePair<DateTime, double>> ProcedureExecutionsPoints => Points("ProcedureExecutions");
        public List<KeyValuePair<DateTime, double>> TriggerExecutionsPoints => Points("TriggerExecutions");
        public List<KeyValuePair<DateTime, double>> FileReadsPoints => Points("FileReads");
        public List<KeyValuePair<DateTime, double>> FileWritesPoints => Points("FileWrites");
        public List<KeyValuePair<DateTime, double>> IndexSeeksPoints => Points("IndexSeeks");
        public List<KeyValuePair<DateTime, double>> IndexScansPoints => Points("IndexScans");
        public List<KeyValuePair<DateTime, double>> IndexLookupsPoints => Points("IndexLookups");
        public List<KeyValuePair<DateTime, double>> IndexUpdatesPoints => Points("IndexUpdates");
        public List<KeyValuePair<DateTime, double>> BulkCopyPoints => Points("BulkCopy");
        public List<KeyValuePair<DateTime, double>> BackupPoints => Points("Backup");
        public List<KeyValuePair<DateTime, double>> ShrinkPoints => Points("Shrink");
        public List<KeyValuePair<DateTime, double>> LogSizeMbPoints => Points("LogFileSizeMb");
        public List<KeyValuePair<DateTime, double>> LogUsedMbPoints => Points("LogUsedMb");
        public List<KeyValuePair<DateTime, double>> TransactionsSecPoints => Points("TransactionsSec");
        public List<KeyValuePair<DateTime, double>> LogFlushesPoints => Points("LogFlushes");
        public List<KeyValuePair<DateTime, double>> LogBytesFlushedPoints => Points("LogBytesFlushed");
        public List<KeyValuePair<DateTime, double>> AvgLogBytesPerFlushPoints => Points("AvgLogBytesPerFlush");
        public List<KeyValuePair<DateTime, double>> LogFlushWaitsPoints => Points("LogFlushWaits");

        /// <summary>The maximum average bytes per flush as a line across the average's times.</summary>
        public List<KeyValuePair<DateTime, double>> MaxLogBytesPerFlushPoints
        {
            get
            {
                var points = AvgLogBytesPerFlushPoints;
                var max = points.Count == 0 ? 0 : points.Max(x => x.Value);
                return points.Select(x => new KeyValuePair<DateTime, double>(x.Key, max)).ToList();
            }
        }

        /// <summary>The storage chart's stacked points: data, index, unused and unallocated MB.</summary>
        public List<SqlDbStoragePoint> StoragePoints
        {
            get
            {
                lock (_history)
                {
                    var data = Points("StorageData");
                    var index = Points("StorageIndex");
                    var unused = Points("StorageUnused");
                    var unallocated = Points("StorageUnallocated");
                    return data.Select((x, i) => new SqlDbStoragePoint
                    {
                        Key = x.Key, Data = x.Value, Index = index[i].Value, Unused = unused[i].Value, Unallocated = unallocated[i].Value
                    }).ToList();
                }
            }
        }

        private List<KeyValuePair<DateTime, double>> Points(string key)
        {
            lock (_history)
            {
                return _history.TryGetValue(key, out var list)
                    ? list.ToList()
                    : new List<KeyValuePair<DateTime, double>>();
            }
        }
    }

    /// <summary>One refresh's storage of a database in MB; Key is its time, as in the other series.</summary>
    public class SqlDbStoragePoint
    {
        public DateTime Key { get; set; }
        public double Data { get; set; }
        public double Index { get; set; }
        public double Unused { get; set; }
        public double Unallocated { get; set; }
    }
}
