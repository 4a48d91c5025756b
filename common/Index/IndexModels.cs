/*
 * Defines the data passed between the index manager and the index grids: the defrag action choice,
 * per-partition fragmentation rows that raise change notifications, missing and unused index rows
 * that build their own T-SQL, and partition and usage statistics. All are data contracts. In
 * FragmentIndex, the status, size and fragmentation setters notify only on a real change, and each
 * read-only alias is announced together with the property it reads.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace priteZaCommon.Model
{
    /// <summary>
    /// What to do with a fragmented index. Auto lets the manager choose between Reorganize and
    /// Rebuild from the job's rebuild threshold; Analyze only measures fragmentation.
    /// </summary>
    [DataContract]
    public enum DefragActionType
    {
        /// <summary>
        /// In IndexManager.ChooseRebuild, every value other than Rebuild and Reorganize, Analyze
        /// included, compares fragmentation with the job's rebuild threshold.
        /// </summary>
        [EnumMember] Auto,
        [EnumMember] Analyze,
        [EnumMember] Reorganize,
        [EnumMember] Rebuild
    }

    /// <summary>
    /// One index partition as shown in the index grids: identity, size and fragmentation, and the
    /// status of the analysis or defragmentation working on it.
    /// </summary>
    [DataContract]
    public class FragmentIndex : INotifyPropertyChanged
    {
        private string _taskStatus;
        private string _action;
        private int _avgFragPc;
        private double _sizeMb;
        private double _defragSeconds;
        private int? _postDefragFragPc;

        public event PropertyChangedEventHandler PropertyChanged;

        [DataMember] public string Server { get; set; }
        [DataMember] public string Database { get; set; }
        [DataMember] public string Schema { get; set; }
        [DataMember] public string TableName { get; set; }
        [DataMember] public string IndexName { get; set; }
        [DataMember] public int IndexId { get; set; }
        [DataMember] public string IndexType { get; set; }
        /// <summary>
        /// Defaults to 1, which is the number SQL Server gives the single partition of an
        /// unpartitioned index.
        /// </summary>
        [DataMember] public int PartitionNum { get; set; } = 1;
        [DataMember] public bool IsPartitioned { get; set; }
        [DataMember] public string PartitionFunction { get; set; }
        [DataMember] public string PartitionScheme { get; set; }
        [DataMember] public string PartitionRange { get; set; }
        [DataMember] public string PartitionLowerBoundaryValue { get; set; }
        [DataMember] public string PartitionUpperBoundaryValue { get; set; }
        [DataMember] public bool IsPrimaryKey { get; set; }
        [DataMember] public bool IsDisabled { get; set; }
        [DataMember] public bool IsAzureServer { get; set; }
        /// <summary>Key columns, for MySQL indexes.</summary>
        [DataMember] public string Columns { get; set; }
        [DataMember] public long? PageCount { get; set; }
        [DataMember] public DateTime? StatsUpdated { get; set; }
        [DataMember] public string StatsAge { get; set; }
        [DataMember] public int? StatsAgeHours { get; set; }
        /// <summary>
        /// Holds the exact fraction beside the whole-number AvgFragPc, and the manager's Copy
        /// carries both values.
        /// </summary>
        [DataMember] public decimal AvgFragPcDecimal { get; set; }
        [DataMember] public string AvgFragPcDesc { get; set; }
        [DataMember] public string PostDefragFragPcDesc { get; set; }

        [DataMember]
        public int AvgFragPc
        {
            get => _avgFragPc;
            set
            {
                // The equality guard means setting the same value again raises no events.
                if (_avgFragPc == value) return;
                _avgFragPc = value;
                OnPropertyChanged(nameof(AvgFragPc));
                // FragmentationPc reads AvgFragPc, so bindings to either name refresh together.
                OnPropertyChanged(nameof(FragmentationPc));
            }
        }

        public int FragmentationPc => AvgFragPc;

        [DataMember]
        public int? PostDefragFragPc
        {
            get => _postDefragFragPc;
            set
            {
                if (_postDefragFragPc == value) return;
                _postDefragFragPc = value;
                OnPropertyChanged(nameof(PostDefragFragPc));
            }
        }

        [DataMember]
        public double SizeMb
        {
            get => _sizeMb;
            set
            {
                // Exact double comparison, so any different value notifies, however small the
                // change.
                if (_sizeMb == value) return;
                _sizeMb = value;
                OnPropertyChanged(nameof(SizeMb));
            }
        }

        [DataMember]
        public double DefragSeconds
        {
            get => _defragSeconds;
            set
            {
                if (_defragSeconds == value) return;
                _defragSeconds = value;
                OnPropertyChanged(nameof(DefragSeconds));
            }
        }

        [DataMember]
        public string TaskStatus
        {
            get => _taskStatus;
            set
            {
                if (_taskStatus == value) return;
                _taskStatus = value;
                OnPropertyChanged(nameof(TaskStatus));
            }
        }

        [DataMember]
        public string Action
        {
            get => _action;
            set
            {
                if (_action == value) return;
                _action = value;
                OnPropertyChanged(nameof(Action));
                // DefragAction reads Action, so bindings to it are refreshed along with Action.
                OnPropertyChanged(nameof(DefragAction));
            }
        }

        public string DefragAction => Action;

        /// <summary>
        /// A read-only alias with no notification of its own, since PartitionNum is a plain
        /// auto-property.
        /// </summary>
        public int PartitionNumber => PartitionNum;

        /// <summary>[schema].[table], quoted for T-SQL.</summary>
        public string QuotedTable => Quote(Schema) + "." + Quote(TableName);

        internal static string Quote(string name)
        {
            // Doubling each ] escapes it inside brackets, and null quotes as []. Example: a]b
            // becomes [a]]b].
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>An index that the missing-index DMVs suggest creating.</summary>
    [DataContract]
    public class IndexMissing
    {
        [DataMember] public string Database { get; set; }
        [DataMember] public string Schema { get; set; }
        [DataMember] public string Table { get; set; }
        [DataMember] public string EqualityColumns { get; set; }
        [DataMember] public string InequalityColumns { get; set; }
        [DataMember] public string IncludedColumns { get; set; }
        [DataMember] public long UserSeeks { get; set; }
        [DataMember] public long UserScans { get; set; }
        [DataMember] public double AvgUserImpact { get; set; }
        /// <summary>Estimated benefit: seeks and scans times average cost times average impact.</summary>
        [DataMember] public double Impact { get; set; }

        public string FullTable => Database + "." + Schema + "." + Table;

        /// <summary>The CREATE INDEX statement that would add the suggested index.</summary>
        public string CreateStatement
        {
            get
            {
                // Equality columns come before inequality ones, and empty groups are left out.
                // Example: "[A]" and "[B]" give "[A], [B]"; with only "[B]", the key is "[B]".
                var keyColumns = string.Join(", ", new[] { EqualityColumns, InequalityColumns }.WhereNotEmpty());
                // Brackets are stripped and separators turned into underscores. Example: table
                // Orders with keys "[A], [B]" gives IX_Orders_A_B.
                var name = "IX_" + Table + "_" + keyColumns.Replace("[", "").Replace("]", "").Replace(", ", "_");
                // Cut to 128 characters, the longest identifier SQL Server accepts.
                if (name.Length > 128) name = name.Substring(0, 128);
                var sql = "CREATE NONCLUSTERED INDEX " + FragmentIndex.Quote(name) + " ON " + FragmentIndex.Quote(Schema) + "." +
                          FragmentIndex.Quote(Table) + " (" + keyColumns + ")";
                // The INCLUDE clause is added only when included columns are given, and they are
                // written as they came from the DMV.
                if (!string.IsNullOrEmpty(IncludedColumns)) sql += " INCLUDE (" + IncludedColumns + ")";
                return sql;
            }
        }
    }

    /// <summary>A non-clustered index and how much it has been read and written since the server started.</summary>
    [DataContract]
    public class IndexUnused
    {
        [DataMember] public string Database { get; set; }
        [DataMember] public string Schema { get; set; }
        [DataMember] public string Table { get; set; }
        [DataMember] public string Index { get; set; }
        [DataMember] public long UserSeeks { get; set; }
        [DataMember] public long UserScans { get; set; }
        [DataMember] public long UserLookups { get; set; }
        [DataMember] public long UserUpdates { get; set; }
        [DataMember] public double SizeMb { get; set; }

        /// <summary>
        /// Index, schema and table each go through FragmentIndex.Quote, so names containing ] stay
        /// valid.
        /// </summary>
        public string DropStatement => "DROP INDEX " + FragmentIndex.Quote(Index) + " ON " + FragmentIndex.Quote(Schema) + "." + FragmentIndex.Quote(Table);
    }

    /// <summary>Rows and pages of one index partition, from sys.dm_db_partition_stats.</summary>
    [DataContract]
    public class IndexPhysicalStat
    {
        [DataMember] public string Schema { get; set; }
        [DataMember] public string TableName { get; set; }
        [DataMember] public string IndexName { get; set; }
        [DataMember] public int PartitionNum { get; set; }
        [DataMember] public long RowCount { get; set; }
        [DataMember] public long PageCount { get; set; }
        [DataMember] public double SizeMb { get; set; }
    }

    internal static class StringListExtensions
    {
        /// <summary>
        /// Lazily yields the entries that are neither null nor empty, keeping their order.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<string> WhereNotEmpty(this string[] values)
        {
            foreach (var v in values)
                if (!string.IsNullOrEmpty(v)) yield return v;
        }
    }
}

namespace priteZaCommon.DTO.Sql
{
    /// <summary>Reads and writes of one index from sys.dm_db_index_usage_stats.</summary>
    [DataContract]
    public class IndexUsageStat
    {
        [DataMember] public string Schema { get; set; }
        [DataMember] public string TableName { get; set; }
        [DataMember] public string IndexName { get; set; }
        [DataMember] public string IndexType { get; set; }
        [DataMember] public long UserSeeks { get; set; }
        [DataMember] public long UserScans { get; set; }
        [DataMember] public long UserLookups { get; set; }
        [DataMember] public long UserUpdates { get; set; }
        [DataMember] public DateTime? LastUserRead { get; set; }
        [DataMember] public DateTime? LastUserUpdate { get; set; }

        /// <summary>
        /// Joins schema, table and index with dots, unquoted. Example: dbo.Orders.IX_A.
        /// </summary>
        public string Key => Schema + "." + TableName + "." + IndexName;
    }
}
