/*
 * Wraps one SQL Server database model (SqlDb) as a tree-node view model. It exposes the model's
 * settings and performance counters as change-notifying strings, builds the database's child view
 * models, and switches the node icon between enabled and greyed states. The model's DataRefreshed
 * event drives the cycle. Each refresh re-evaluates the icon. Only while the node is selected does
 * it also refresh collections and copy the model into the properties through UpdateUIData, which
 * builds multi-line chart tooltips from the strings it has just set. CallLoadChildren rebuilds the
 * child list from scratch, and Dispose detaches from the model and the parent and empties
 * Children.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Infragistics.Windows.DataPresenter;
using priteZaCommon.Model;
using priteZaCommon.Model.Abstract;
using priteZaCommon.Model.Sql;
using NLog;
using System.ComponentModel;
using System.Threading.Tasks;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Sql;

namespace quateRo.ViewModel.Sql
{
    /// <summary>
    /// Members used here but not declared, such as SqlDb, ParentSqlServerVM, Children, IsSelected,
    /// IndexesVM and the icon helpers, come from the base class; this subclass adds the display
    /// text, the tooltip building and the child list for this application.
    /// </summary>
    public sealed class SqlDbVM : priteZaCommon.Vm.Sql.SqlDbVM
    {

        #region fields
        /// <summary>
        /// Backing fields for the string properties below. Each holds text ready for display, never
        /// a number. In this class, UpdateUIData assigns every one of them except _transactions and
        /// _writeTransactionsSec, and only while CurrentlyDatabound is true.
        /// </summary>
        private string _transactionsChartTooltip;
        private string _transactions;
        private string _hasViewServerState;
        private string _accessLevel;
        private string _connectionsChartTooltip;
        private string _executionsChartTooltip;
        private string _diskIOChartTooltip;
        private string _indexActivityChartTooltip;
        private string _storageChartTooltip;
        private string _dataMovementTooltip;
        private string _logActivityTooltip;
        private string _logChartTooltip;
        private string _activeTransactions;
        private string _transactionsSec;
        private string _writeTransactionsSec;
        private string _allProcessesCount;
        private string _activeProcessesCount;
        private string _blockedProcessesCount;
        private string _blockingProcessesCount;
        private string _storageSize;
        private string _storageData;
        private string _storageIndex;
        private string _storageUnused;
        private string _storageReserved;
        private string _storageUnallocated;
        private string _logFilesSizeKb;
        private string _logFilesUsedSizeKb;
        private string _percentLogUsed;
        private string _logCacheReadsSec;
        private string _logFlushesSec;
        private string _logBytesFlushedSec;
        private string _logFlushWaitsSec;
        private string _logFlushWaitTime;
        private string _logTruncations;
        private string _logGrowths;
        private string _logShrinks;
        private string _bulkCopyRowsSec;
        private string _bulkCopyThroughputSec;
        private string _backupRestoreThroughputSec;
        private string _shrinkDataMovementBytesSec;
        private string _name;
        private string _propStateDesc;
        private string _userAccessDesc;
        private string _recoveryModel;
        private string _collation;
        private string _compatibilityLevel;

        /// <summary>
        /// Database option fields, copied unchanged from the matching SqlDb string members. Only
        /// LastFullBackup goes through a conversion first.
        /// </summary>
        private string _standby;
        private string _readOnly;
        private string _logReuseWait;
        private string _autoShrink;
        private string _snapshotIsolation;
        private string _autoCreateStats;
        private string _autoUpdateStats;
        private string _autoUpdateStatsAsync;
        private string _ansiNullDefault;
        private string _ansiNulls;
        private string _ansiPadding;
        private string _ansiWarnings;
        private string _arithAbort;
        private string _concatNullYieldsNull;
        private string _numericRoundAbort;
        private string _quotedIdentifier;
        private string _fulltextEnabled;
        private string _published;
        private string _subscribed;
        private string _mergePublished;
        private string _distributor;
        private string _syncWithBackup;
        private string _lastFullBackup;
        private string _brokerEnabled;
        private string _encrypted;
        /// <summary>
        /// Log file size texts in megabytes, built by dividing the kilobyte counters by 1024 and
        /// adding an "Mb" suffix. They are distinct from the raw kilobyte texts kept in
        /// _logFilesSizeKb and _logFilesUsedSizeKb.
        /// </summary>
        private string _logFilesSizeMb;
        private string _logFlushWaitsTooltip;
        private string _logFlushesChartTooltip;
        private string _logKbFlushedChartTooltip;
        private string _avgLogKbFlushChartTooltip;
        private string _logFilesUsedSizeMb;
        #endregion

        /// <summary>
        /// Detail view models that the Add...IfRequired methods create lazily and that outside code
        /// can also replace through the public setters. CallLoadChildren also overwrites
        /// SqlDbHealthCheckVM on every reload.
        /// </summary>
        public SqlDbHealthCheckVM SqlDbHealthCheckVM { get; set; }
        public SqlDbIndexesVM SqlDbIndexesVM { get; set; }
        public SqlDbQueryStoreVM SqlDbQueryStoreVM { get; set; }

        #region ctor
        
        /// <summary>
        /// Does no setup at all: no model, no parent, no icon paths and no event subscription.
        /// UpdateUIData guards against a null SqlDb before copying anything.
        /// </summary>
        public SqlDbVM()
        {
        }

        /// <summary>
        /// The base constructor receives the same model and parent, and the assignments below set
        /// SqlDb and ParentSqlServerVM again before anything reads them.
        /// </summary>
        public SqlDbVM(SqlDb database, SqlServerVMDt parentSqlServerVM)
            : base(database, parentSqlServerVM)
        {

            SqlDb = database;
            ParentSqlServerVM = parentSqlServerVM;
            // While this is false, UpdateUIData only refreshes the labels and leaves every display
            // property at its previous value, which is null right after construction.
            CurrentlyDatabound = false;

            DisplayExecutionsLabels = true;              // v2 synonmous with procedure executions - used for fading if cached exec applies - winforms
            // Both execution display flags are fixed here at construction; nothing else in this
            // class changes them.
            DisplayExecutionsSql2005Text = false;

            // Labels are set once before any data arrives, so the node has text to show even if no
            // refresh ever happens. UpdateUIData repeats this call on every refresh.
            SetLabels();

            // The icon paths are assigned before the first icon calls below, so the initial
            // enabled or greyed state can be chosen right away.
            _enabledIconPath = @"Images\database_blue.png";
            _disabledIconPath = @"Images\Greyed\database_grey.png";

            EnableIcon();
            // Runs after EnableIcon, so an offline database, or lite mode on a running server,
            // ends up greyed. An online database on a server stopped by the user keeps the enabled
            // icon set just above.
            DisableIconIfOffline();

            // A secondary replica returns before subscribing to DataRefreshed and before the
            // tempdb load. Such a node therefore never runs SqlDbDataRefreshed, and its icon stays
            // as set above.
            if (SqlDb.IsSecondaryReplica)
                return;

            SqlDb.DataRefreshed += SqlDbDataRefreshed;
            if (SqlDb.Name == "tempdb")
            {
                // CallLoadChildren contains no await, so its whole body runs synchronously inside
                // this call. The discarded task is already complete, and tempdb's children exist
                // when the constructor returns, unless the database is offline.
                CallLoadChildren();     // temp fix for no load children event trigger for tempdb (it only updates on some operations and sql server triggered update is greatly delayed).
            }
        }
        #endregion

        /// <summary>
        /// Teardown order matters. The parent is cleared and the handler removed first, so no later
        /// refresh or reload reaches a half-disposed node. CallLoadChildren returns early once
        /// ParentSqlServerVM is null.
        /// </summary>
        public override void Dispose()
        {
            ParentSqlServerVM = null;
            SqlDb.DataRefreshed -= SqlDbDataRefreshed;
            // The model is disposed here as well, so after Dispose this view model and its SqlDb
            // are both unusable. Any other holder of the same SqlDb instance is affected too.
            SqlDb.Dispose();

            // Null entries are skipped when disposing. The removal loop below still takes them out
            // of Children.
            foreach (var child in Children)
            {
                if (child == null)
                    continue;

                child.Dispose();
            }
            // Empties Children by always removing the element at index 0 until the count reaches
            // zero, so the loop ends for any list length, including an empty one.
            while (Children.Count > 0)
            {
                var child = Children[0];
                Children.Remove(child);
                child = null;
            }
        }

        /// <summary>
        /// if offline, get out icon
        /// </summary>
        private void DisableIconIfOffline()
        {
            // Decision table: offline gives greyed. Online with the server not stopped by the user
            // gives greyed in lite mode and enabled otherwise. Online with the server stopped by
            // the user leaves the icon unchanged.
            if (!SqlDb.IsOnLine)
            {
                DisableIcon();
            }
            else  // it's online
            {
                // When the user has stopped the server, neither branch runs, so the icon keeps
                // whatever state an earlier call gave it.
                if (!ParentSqlServerVM.IsStoppedByUser)
                {
                    // App.IsLiteModeEnabled overrides the online state. In lite mode even a
                    // healthy online database shows the greyed icon.
                    if (App.IsLiteModeEnabled)
                        DisableIcon();
                    else
                        EnableIcon();
                }
            }
        }

        /// <summary>
        /// Handles every DataRefreshed event from the model. The icon is updated for every refresh,
        /// but the heavier collection and property updates run only for the node the user currently
        /// has selected.
        /// </summary>
        protected override void SqlDbDataRefreshed(object sender, EventArgs e)
        {
            // Runs before the selection check, so unselected nodes still follow the database going
            // offline or online.
            DisableIconIfOffline();

            if (!IsSelected)
                return;

            // Collections are updated before the display properties, so both views reflect the
            // same refresh.
            UpdateCollections();
            UpdateUIData();
        }

        /// <summary>
        /// Copies the current SqlDb values into the bound string properties and rebuilds all
        /// tooltips. It is public, so it can also be called outside a refresh event. Setters ignore
        /// unchanged values, so repeated calls raise PropertyChanged only for the values that
        /// actually changed.
        /// </summary>
        public void UpdateUIData()
        {
            SetLabels();

            // Nothing below runs without a model or while CurrentlyDatabound is false. In that
            // case only SetLabels above has any effect.
            if ((SqlDb != null) && CurrentlyDatabound)
            {
                PropStateDesc = SqlDb.PropStateDesc;
                UserAccessDesc = SqlDb.UserAccessDesc;
                RecoveryModel = SqlDb.RecoveryModel;
                Collation = SqlDb.Collation;
                CompatibilityLevel = SqlDb.CompatibilityLevel;

                Standby = SqlDb.Standby;
                ReadOnly = SqlDb.ReadOnly;
                LogReuseWait = SqlDb.LogReuseWait;
                AutoShrink = SqlDb.AutoShrink;
                SnapshotIsolation = SqlDb.SnapshotIsolation;
                AutoCreateStats = SqlDb.AutoCreateStats;
                AutoUpdateStats = SqlDb.AutoUpdateStats;
                AutoUpdateStatsAsync = SqlDb.AutoUpdateStatsAsync;
                AnsiNullDefault = SqlDb.AnsiNullDefault;
                AnsiNulls = SqlDb.AnsiNulls;
                AnsiPadding = SqlDb.AnsiPadding;
                AnsiWarnings = SqlDb.AnsiWarnings;
                ArithAbort = SqlDb.ArithAbort;
                ConcatNullYieldsNull = SqlDb.ConcatNullYieldsNull;
                NumericRoundAbort = SqlDb.NumericRoundAbort;
                QuotedIdentifier = SqlDb.QuotedIdentifier;
                FulltextEnabled = SqlDb.FulltextEnabled;
                Published = SqlDb.Published;
                Subscribed = SqlDb.Subscribed;
                MergePublished = SqlDb.MergePublished;
                Distributor = SqlDb.Distributor;
                SyncWithBackup = SqlDb.SyncWithBackup;
                // A null LastFullBackup stays null through the conditional access, so the property
                // becomes null rather than an empty string.
                LastFullBackup = SqlDb.LastFullBackup?.ToString();
                BrokerEnabled = SqlDb.BrokerEnabled;
                Encrypted = SqlDb.Encrypted;

                // These two values come from the parent server view model, not from the database
                // model, so they change only when the parent's values change.
                HasViewServerState = ParentSqlServerVM.HasViewServerState;
                AccessLevel = ParentSqlServerVM.AccessLevel;
                // The counters are stored as ToString() text in the current culture's default
                // format for their type. The connection tooltip below reuses these exact strings,
                // so they must be assigned before it is built.
                ActiveTransactions = SqlDb.ActiveTransactions.ToString();
                TransactionsSec = SqlDb.TransactionsSec.ToString();
                AllProcessesCount = SqlDb.AllProcessesCount.ToString();
                ActiveProcessesCount = SqlDb.ActiveProcessesCount.ToString();
                BlockedProcessesCount = SqlDb.BlockedProcessesCount.ToString();
                BlockingProcessesCount = SqlDb.BlockingProcessesCount.ToString();

                // Sizes under 10 get two decimals and larger ones none. With the N formats the
                // current culture supplies the separators, so 7.5 gives "7.50Mb", 2048.4 gives
                // "2,048Mb" in an en-US culture, and exactly 10 takes the N0 branch and gives
                // "10Mb".
                if (SqlDb.StorageSize < 10f)
                {
                    StorageSize = SqlDb.StorageSize.ToString("N2") + "Mb";
                }
                else
                {
                    StorageSize = SqlDb.StorageSize.ToString("N0") + "Mb";
                }
                StorageData = SqlDb.StorageData.ToString();
                StorageIndex = SqlDb.StorageIndex.ToString();
                StorageUnused = SqlDb.StorageUnused.ToString();
                StorageReserved = SqlDb.StorageReserved.ToString();
                StorageUnallocated = SqlDb.StorageUnallocated.ToString();

                // 10240 KB is 10 MB, the same boundary the storage size uses. For example, 8192 KB
                // becomes 8 and displays as "8.00Mb", while 20480 KB becomes 20 and displays as
                // "20Mb". The used size follows the branch chosen by the total size, not by its
                // own value.
                if (SqlDb.LogFilesSizeKb < 10240)
                {
                    LogFilesSizeMb = (SqlDb.LogFilesSizeKb/1024).ToString("N2") + "Mb";
                    LogFilesUsedSizeMb = (SqlDb.LogFilesUsedSizeKb/1024).ToString("N2") + "Mb";
                }
                else
                {
                    LogFilesSizeMb = (SqlDb.LogFilesSizeKb / 1024).ToString("N0") + "Mb";
                    LogFilesUsedSizeMb = (SqlDb.LogFilesUsedSizeKb / 1024).ToString("N0") + "Mb";
                }
                // The raw kilobyte texts are kept alongside the megabyte texts, so bindings can
                // show either form.
                LogFilesSizeKb = SqlDb.LogFilesSizeKb.ToString();
                LogFilesUsedSizeKb = SqlDb.LogFilesUsedSizeKb.ToString();
                PercentLogUsed = SqlDb.PercentLogUsed.ToString();
                LogCacheReadsSec = SqlDb.LogCacheReadsSec.ToString();
                LogFlushesSec = SqlDb.LogFlushesSec.ToString();
                LogBytesFlushedSec = SqlDb.LogBytesFlushedSec.ToString();
                LogFlushWaitsSec = SqlDb.LogFlushWaitsSec.ToString();
                LogFlushWaitTime = SqlDb.LogFlushWaitTime.ToString();
                LogTruncations = SqlDb.LogTruncations.ToString();
                LogGrowths = SqlDb.LogGrowths.ToString();
                LogShrinks = SqlDb.LogShrinks.ToString();
                BulkCopyRowsSec = SqlDb.BulkCopyRowsSec.ToString();
                BulkCopyThroughputSec = SqlDb.BulkCopyThroughputSec.ToString();
                BackupRestoreThroughputSec = SqlDb.BackupRestoreThroughputSec.ToString();
                ShrinkDataMovementBytesSec = SqlDb.ShrinkDataMovementBytesSec.ToString();

                // The qualified name joins the server display name and the database name with a
                // dot, for example "SRV1" and "Sales" give "SRV1.Sales".
                Name = ParentSqlServerVM.ServerModel.DisplayName + @"." + SqlDb.Name;
                // Built from the string properties assigned above, not from SqlDb. With counts 12,
                // 3, 1 and 1 it shows four lines: All, Active, Blocked and Blocking. The spacing
                // inside the format strings aligns the values in the tooltip.
                ConnectionsChartTooltip = string.Format("All:          {0}\nActive:     {1}\nBlocked:  {2}\nBlocking: {3}", AllProcessesCount, ActiveProcessesCount, BlockedProcessesCount, BlockingProcessesCount);
                ExecutionsChartTooltip = string.Format("Procedures:   {0}\nTriggers:     {1}", SqlDb.ProcedureExecutions, SqlDb.TriggerExecutions);
                DiskIOChartTooltip = string.Format("Reads:   {0}\nWrites:   {1}", SqlDb.FileReads, SqlDb.FileWrites);
                IndexActivityChartTooltip = string.Format("Scans:     {0}\nSeeks:     {1}\nLookups: {2}\nUpdates: {3}", SqlDb.IndexScans, SqlDb.IndexSeeks, SqlDb.IndexLookups, SqlDb.IndexUpdates);
                // The lines are ordered Index, Heap, Unallocated, Unused, and the Heap line shows
                // StorageData. StorageReserved does not appear in this tooltip.
                StorageChartTooltip = string.Format("Index:           {0}\nHeap:            {1}\nUnallocated:   {2}\nUnused:        {3}", StorageIndex, StorageData, StorageUnallocated, StorageUnused);
                // Uses the throughput strings assigned earlier in this method. BulkCopyRowsSec is
                // not part of it.
                DataMovementTooltip = string.Format("BulkCopySec:           {0}\nBackupRestoreSec:   {1}\nShrinkDataBytesSec: {2}", BulkCopyThroughputSec, BackupRestoreThroughputSec, ShrinkDataMovementBytesSec);
                LogActivityTooltip = string.Format("LogFlushesSec:  {0}\nLogTruncations: {1}\nLogGrowths:      {2}\nLogShrinks:        {3}", LogFlushesSec, LogTruncations, LogGrowths, LogShrinks);
                // Recomputes the megabyte figures with N2 on every branch, so this tooltip always
                // shows two decimals even when LogFilesSizeMb above was formatted with N0.
                LogChartTooltip = string.Format("Size Mb:    {0}\nUsed Mb:    {1}\nUsed %:    {2}", (SqlDb.LogFilesSizeKb / 1024).ToString("N2"), (SqlDb.LogFilesUsedSizeKb / 1024).ToString("N2"), PercentLogUsed);
                // These single-line tooltips read SqlDb directly, so the values use composite
                // formatting of the raw members rather than the stored property strings.
                TransactionsChartTooltip = string.Format("Transactions Sec: {0}", SqlDb.TransactionsSec);
                LogFlushWaitsTooltip = string.Format("Waits Sec:     {0}", SqlDb.LogFlushWaitsSec);
                LogFlushesChartTooltip = string.Format("Flushes Sec:     {0}", SqlDb.LogFlushesSec);
                // The flushed amount is formatted with N0, so 123456.7 would display as "123,457"
                // in an en-US culture. The average on the next line is left unformatted.
                LogKbFlushedChartTooltip = string.Format("Kb Flushed Sec:    {0}", SqlDb.LogBytesFlushedSec.ToString("N0"));
                AvgLogKbFlushChartTooltip = string.Format("Avg Kb Flushed Sec:  {0}", SqlDb.AvgLogBytesPerFlush);
            }

        }

        /// <summary>
        /// Rebuilds the node's children from scratch on every call. An offline database or a
        /// missing parent leaves the existing children untouched. Otherwise the model is flagged
        /// for refresh and the list is cleared and refilled in a fixed order. That gives ten
        /// children, or eleven when the server's ProductYear is 2016 or later and the query store
        /// node is added.
        /// </summary>
        public override async Task CallLoadChildren()
        {

            if (!SqlDb.IsOnLine)
            {
                return;
            }

            if (ParentSqlServerVM == null)
            {
                return;        // attempted workaround for Index was outside the bounds of the array
            }

            // The model is flagged before the new children are created, so the children see a
            // model that is already marked for refreshing.
            SqlDb.MarkAsNeedsRefreshing();

            Children.Clear();       // causes child to lose parent

            // Insertion order here is the order the children appear in Children. Activity and
            // Queries always come first, and Query Store, when present, comes third.
            Children.Add(new SqlDbActivityVM(this));
            Children.Add(new SqlDbQueriesVM(SqlDb));

            // Same 2016 gate as AddSqlDbQueryStoreVMIfRequired, so older servers never get a query
            // store child from either path.
            if (ParentSqlServerVM.ServerModel.ProductYear >= 2016)
            {
                Children.Add(new SqlDbQueryStoreVM(SqlDb));
            }

            Children.Add(new SqlDbLocksVM(SqlDb));
            Children.Add(new TablesVM(SqlDb));
            // The indexes child is created only when IndexesVM is null and is reused on later
            // reloads. Unlike the other children, the same instance survives each Children.Clear()
            // and is added back.
            if (IndexesVM == null)
            {
                IndexesVM = new SqlDbIndexesVM(SqlDb, ParentSqlServerVM);
            }
            Children.Add(IndexesVM);
            // FilesVM and TranLogVM receive this view model as well as the model, while most other
            // children receive only SqlDb.
            Children.Add(new FilesVM(SqlDb, this));

            Children.Add(new SqlDbMemoryVM(SqlDb));
            Children.Add(new DefaultTraceVMDt(SqlDb));
            Children.Add(new TranLogVM(SqlDb, this));
            // Two separate health check instances are created: one stored in the
            // SqlDbHealthCheckVM property and another added to Children. Each reload replaces
            // both.
            SqlDbHealthCheckVM = new SqlDbHealthCheckVM(this);

            Children.Add(new SqlDbHealthCheckVM(this));
        }

        /// <summary>
        /// Creates the health check view model only when none exists, so calling it repeatedly
        /// keeps the first instance. After CallLoadChildren it always finds one already set.
        /// </summary>
        public void AddHealthcheckVmIfRequired()
        {
            if (SqlDbHealthCheckVM == null)
            {
                SqlDbHealthCheckVM = new SqlDbHealthCheckVM(this);
            }
        }

        /// <summary>
        /// Fills the SqlDbIndexesVM property. This is a separate property from the IndexesVM
        /// instance that CallLoadChildren reuses, so calling this does not affect the indexes
        /// child.
        /// </summary>
        public void AddSqlDbIndexesVMIfRequired()
        {
            if (SqlDbIndexesVM == null)
            {
                SqlDbIndexesVM = new SqlDbIndexesVM(SqlDb, ParentSqlServerVM);
            }
        }

        /// <summary>
        /// On servers whose ProductYear is below 2016 the property stays null even after this call,
        /// so callers must still check it for null.
        /// </summary>
        public void AddSqlDbQueryStoreVMIfRequired()
        {
            if (SqlDbQueryStoreVM == null && ParentSqlServerVM.ServerModel.ProductYear >= 2016)
            {
                SqlDbQueryStoreVM = new SqlDbQueryStoreVM(SqlDb);
            }
        }

        #region properties

        /// <summary>
        /// Returns the model's database name, or the fixed text "StartupTimeTemp" while that name
        /// is still null. The model itself must already be set.
        /// </summary>
        public string DbName => (SqlDb.Name != null)
            ? SqlDb.Name
            : "StartupTimeTemp";

        /// <summary>
        /// Every string property below follows this pattern. The setter returns early when the new
        /// text equals the stored text under ordinal string equality, and only a real change raises
        /// PropertyChanged. The name passed to OnPropertyChanged must match the property name
        /// exactly, or bound views will not update.
        /// </summary>
        public string PropStateDesc
        {
            get => _propStateDesc;
            set
            {
                if (_propStateDesc == value) return;
                _propStateDesc = value;
                OnPropertyChanged("PropStateDesc");
            }
        }

        public string UserAccessDesc
        {
            get => _userAccessDesc;
            set
            {
                if (_userAccessDesc == value) return;
                _userAccessDesc = value;
                OnPropertyChanged("UserAccessDesc");
            }
        }

        /// <summary>
        /// Copied unchanged from SqlDb.RecoveryModel by UpdateUIData; no mapping or validation
        /// happens here.
        /// </summary>
        public string RecoveryModel
        {
            get => _recoveryModel;
            set
            {
                if (_recoveryModel == value) return;
                _recoveryModel = value;
                OnPropertyChanged("RecoveryModel");
            }
        }

        public string Collation
        {
            get => _collation;
            set
            {
                if (_collation == value) return;
                _collation = value;
                OnPropertyChanged("Collation");
            }
        }

        /// <summary>
        /// Held as text, so any comparison of levels has to parse it first.
        /// </summary>
        public string CompatibilityLevel
        {
            get => _compatibilityLevel;
            set
            {
                if (_compatibilityLevel == value) return;
                _compatibilityLevel = value;
                OnPropertyChanged("CompatibilityLevel");
            }
        }

        public string Standby
        {
            get => _standby;
            set
            {
                if (_standby == value) return;
                _standby = value;
                OnPropertyChanged("Standby");
            }
        }

        public string ReadOnly
        {
            get => _readOnly;
            set
            {
                if (_readOnly == value) return;
                _readOnly = value;
                OnPropertyChanged("ReadOnly");
            }
        }

        public string LogReuseWait
        {
            get => _logReuseWait;
            set
            {
                if (_logReuseWait == value) return;
                _logReuseWait = value;
                OnPropertyChanged("LogReuseWait");
            }
        }

        public string AutoShrink
        {
            get => _autoShrink;
            set
            {
                if (_autoShrink == value) return;
                _autoShrink = value;
                OnPropertyChanged("AutoShrink");
            }
        }

        public string SnapshotIsolation
        {
            get => _snapshotIsolation;
            set
            {
                if (_snapshotIsolation == value) return;
                _snapshotIsolation = value;
                OnPropertyChanged("SnapshotIsolation");
            }
        }

        public string AutoCreateStats
        {
            get => _autoCreateStats;
            set
            {
                if (_autoCreateStats == value) return;
                _autoCreateStats = value;
                OnPropertyChanged("AutoCreateStats");
            }
        }

        public string AutoUpdateStats
        {
            get => _autoUpdateStats;
            set
            {
                if (_autoUpdateStats == value) return;
                _autoUpdateStats = value;
                OnPropertyChanged("AutoUpdateStats");
            }
        }

        public string AutoUpdateStatsAsync
        {
            get => _autoUpdateStatsAsync;
            set
            {
                if (_autoUpdateStatsAsync == value) return;
                _autoUpdateStatsAsync = value;
                OnPropertyChanged("AutoUpdateStatsAsync");
            }
        }

        public string AnsiNullDefault
        {
            get => _ansiNullDefault;
            set
            {
                if (_ansiNullDefault == value) return;
                _ansiNullDefault = value;
                OnPropertyChanged("AnsiNullDefault");
            }
        }

        public string AnsiNulls
        {
            get => _ansiNulls;
            set
            {
                if (_ansiNulls == value) return;
                _ansiNulls = value;
                OnPropertyChanged("AnsiNulls");
            }
        }

        public string AnsiPadding
        {
            get => _ansiPadding;
            set
            {
                if (_ansiPadding == value) return;
                _ansiPadding = value;
                OnPropertyChanged("AnsiPadding");
            }
        }

        public string AnsiWarnings
        {
            get => _ansiWarnings;
            set
            {
                if (_ansiWarnings == value) return;
                _ansiWarnings = value;
                OnPropertyChanged("AnsiWarnings");
            }
        }

        public string ArithAbort
        {
            get => _arithAbort;
            set
            {
                if (_arithAbort == value) return;
                _arithAbort = value;
                OnPropertyChanged("ArithAbort");
            }
        }

        public string ConcatNullYieldsNull
        {
            get => _concatNullYieldsNull;
            set
            {
                if (_concatNullYieldsNull == value) return;
                _concatNullYieldsNull = value;
                OnPropertyChanged("ConcatNullYieldsNull");
            }
        }

        public string NumericRoundAbort
        {
            get => _numericRoundAbort;
            set
            {
                if (_numericRoundAbort == value) return;
                _numericRoundAbort = value;
                OnPropertyChanged("NumericRoundAbort");
            }
        }

        public string QuotedIdentifier
        {
            get => _quotedIdentifier;
            set
            {
                if (_quotedIdentifier == value) return;
                _quotedIdentifier = value;
                OnPropertyChanged("QuotedIdentifier");
            }
        }

        public string FulltextEnabled
        {
            get => _fulltextEnabled;
            set
            {
                if (_fulltextEnabled == value) return;
                _fulltextEnabled = value;
                OnPropertyChanged("FulltextEnabled");
            }
        }

        public string Published
        {
            get => _published;
            set
            {
                if (_published == value) return;
                _published = value;
                OnPropertyChanged("Published");
            }
        }

        public string Subscribed
        {
            get => _subscribed;
            set
            {
                if (_subscribed == value) return;
                _subscribed = value;
                OnPropertyChanged("Subscribed");
            }
        }

        public string MergePublished
        {
            get => _mergePublished;
            set
            {
                if (_mergePublished == value) return;
                _mergePublished = value;
                OnPropertyChanged("MergePublished");
            }
        }

        public string Distributor
        {
            get => _distributor;
            set
            {
                if (_distributor == value) return;
                _distributor = value;
                OnPropertyChanged("Distributor");
            }
        }

        public string SyncWithBackup
        {
            get => _syncWithBackup;
            set
            {
                if (_syncWithBackup == value) return;
                _syncWithBackup = value;
                OnPropertyChanged("SyncWithBackup");
            }
        }

        /// <summary>
        /// Holds the ToString() text of the model's last full backup value in the current culture.
        /// It is null when the model has no value.
        /// </summary>
        public string LastFullBackup
        {
            get => _lastFullBackup;
            set
            {
                if (_lastFullBackup == value) return;
                _lastFullBackup = value;
                OnPropertyChanged("LastFullBackup");
            }
        }

        public string BrokerEnabled
        {
            get => _brokerEnabled;
            set
            {
                if (_brokerEnabled == value) return;
                _brokerEnabled = value;
                OnPropertyChanged("BrokerEnabled");
            }
        }
        
        public string Encrypted
        {
            get => _encrypted;
            set
            {
                if (_encrypted == value) return;
                _encrypted = value;
                OnPropertyChanged("Encrypted");
            }
        }

        /// <summary>
        /// Mirrors the parent server's value rather than anything about this database, so every
        /// database node under one server shows the same text.
        /// </summary>
        public string HasViewServerState
        {
            get => _hasViewServerState;
            set
            {
                if (_hasViewServerState == value) return;
                _hasViewServerState = value;
                OnPropertyChanged("HasViewServerState");
            }
        }

        /// <summary>
        /// Also taken from the parent server view model on each UpdateUIData call.
        /// </summary>
        public string AccessLevel
        {
            get => _accessLevel;
            set
            {
                if (_accessLevel == value) return;
                _accessLevel = value;
                OnPropertyChanged("AccessLevel");
            }
        }

        // health check tooltips
        public string ConnectionsChartTooltip
        {
            // Four-line text built by UpdateUIData from the process count properties.
            get => _connectionsChartTooltip;
            set
            {
                if (_connectionsChartTooltip == value) return;
                _connectionsChartTooltip = value;
                OnPropertyChanged("ConnectionsChartTooltip");
            }
        }

        /// <summary>
        /// Single line holding SqlDb.LogFlushWaitsSec, formatted straight from the model value.
        /// </summary>
        public string LogFlushWaitsTooltip
        {
            get => _logFlushWaitsTooltip;
            set
            {
                if (_logFlushWaitsTooltip == value) return;
                _logFlushWaitsTooltip = value;
                OnPropertyChanged("LogFlushWaitsTooltip");
            }
        }

        /// <summary>
        /// Single line holding SqlDb.LogFlushesSec, taken from the model rather than from the
        /// LogFlushesSec property.
        /// </summary>
        public string LogFlushesChartTooltip
        {
            get => _logFlushesChartTooltip;
            set
            {
                if (_logFlushesChartTooltip == value) return;
                _logFlushesChartTooltip = value;
                OnPropertyChanged("LogFlushesChartTooltip");
            }
        }

        /// <summary>
        /// Holds SqlDb.LogBytesFlushedSec formatted with N0, so the current culture's group
        /// separators are included.
        /// </summary>
        public string LogKbFlushedChartTooltip
        {
            get => _logKbFlushedChartTooltip;
            set
            {
                if (_logKbFlushedChartTooltip == value) return;
                _logKbFlushedChartTooltip = value;
                OnPropertyChanged("LogKbFlushedChartTooltip");
            }
        }

        /// <summary>
        /// Holds SqlDb.AvgLogBytesPerFlush with default formatting and no N format applied.
        /// </summary>
        public string AvgLogKbFlushChartTooltip
        {
            get => _avgLogKbFlushChartTooltip;
            set
            {
                if (_avgLogKbFlushChartTooltip == value) return;
                _avgLogKbFlushChartTooltip = value;
                OnPropertyChanged("AvgLogKbFlushChartTooltip");
            }
        }

        /// <summary>
        /// Two lines holding procedure and trigger execution counts, read directly from SqlDb.
        /// </summary>
        public string ExecutionsChartTooltip
        {
            get => _executionsChartTooltip;
            set
            {
                if (_executionsChartTooltip == value) return;
                _executionsChartTooltip = value;
                OnPropertyChanged("ExecutionsChartTooltip");
            }
        }

        /// <summary>
        /// Two lines holding the model's file read and write counts.
        /// </summary>
        public string DiskIOChartTooltip
        {
            get => _diskIOChartTooltip;
            set
            {
                if (_diskIOChartTooltip == value) return;
                _diskIOChartTooltip = value;
                OnPropertyChanged("DiskIOChartTooltip");
            }
        }

        /// <summary>
        /// Four lines holding the scan, seek, lookup and update counts, read directly from SqlDb.
        /// </summary>
        public string IndexActivityChartTooltip
        {
            get => _indexActivityChartTooltip;
            set
            {
                if (_indexActivityChartTooltip == value) return;
                _indexActivityChartTooltip = value;
                OnPropertyChanged("IndexActivityChartTooltip");
            }
        }

        /// <summary>
        /// Built from the storage string properties, so it matches their text exactly.
        /// </summary>
        public string StorageChartTooltip
        {
            get => _storageChartTooltip;
            set
            {
                if (_storageChartTooltip == value) return;
                _storageChartTooltip = value;
                OnPropertyChanged("StorageChartTooltip");
            }
        }

        /// <summary>
        /// Three lines built from the throughput string properties.
        /// </summary>
        public string DataMovementTooltip
        {
            get => _dataMovementTooltip;
            set
            {
                if (_dataMovementTooltip == value) return;
                _dataMovementTooltip = value;
                OnPropertyChanged("DataMovementTooltip");
            }
        }

        /// <summary>
        /// Four lines built from the log flush, truncation, growth and shrink properties.
        /// </summary>
        public string LogActivityTooltip
        {
            get => _logActivityTooltip;
            set
            {
                if (_logActivityTooltip == value) return;
                _logActivityTooltip = value;
                OnPropertyChanged("LogActivityTooltip");
            }
        }

        /// <summary>
        /// Single line holding the model's TransactionsSec value.
        /// </summary>
        public string TransactionsChartTooltip
        {
            get => _transactionsChartTooltip;
            set
            {
                if (_transactionsChartTooltip == value) return;
                _transactionsChartTooltip = value;
                OnPropertyChanged("TransactionsChartTooltip");
            }
        }

        /// <summary>
        /// Three lines holding the log size and used size in megabytes with two decimals, plus
        /// PercentLogUsed.
        /// </summary>
        public string LogChartTooltip
        {
            get => _logChartTooltip;
            set
            {
                if (_logChartTooltip == value) return;
                _logChartTooltip = value;
                OnPropertyChanged("LogChartTooltip");
            }
        }

        /// <summary>
        /// Filled from SqlDb.ActiveTransactions.ToString() on each UpdateUIData call.
        /// </summary>
        public string ActiveTransactions
        {
            get => _activeTransactions;
            set
            {
                if (_activeTransactions == value) return;
                _activeTransactions = value;
                OnPropertyChanged("ActiveTransactions");
            }
        }

        /// <summary>
        /// Filled from the model's TransactionsSec, which also feeds TransactionsChartTooltip.
        /// </summary>
        public string TransactionsSec
        {
            get => _transactionsSec;
            set
            {
                if (_transactionsSec == value) return;
                _transactionsSec = value;
                OnPropertyChanged("TransactionsSec");
            }
        }

        public string WriteTransactionsSec
        {
            get => _writeTransactionsSec;
            set
            {
                if (_writeTransactionsSec == value) return;
                _writeTransactionsSec = value;
                OnPropertyChanged("WriteTransactionsSec");
            }
        }

        public string Transactions
        {
            get => _transactions;
            set
            {
                if (_transactions == value) return;
                _transactions = value;
                OnPropertyChanged("Transactions");
            }
        }

        /// <summary>
        /// Shown in ConnectionsChartTooltip as the All line, along with the three counts that
        /// follow.
        /// </summary>
        public string AllProcessesCount
        {
            get => _allProcessesCount;
            set
            {
                if (_allProcessesCount == value) return;
                _allProcessesCount = value;
                OnPropertyChanged("AllProcessesCount");
            }
        }

        public string ActiveProcessesCount
        {
            get => _activeProcessesCount;
            set
            {
                if (_activeProcessesCount == value) return;
                _activeProcessesCount = value;
                OnPropertyChanged("ActiveProcessesCount");
            }
        }

        public string BlockedProcessesCount
        {
            get => _blockedProcessesCount;
            set
            {
                if (_blockedProcessesCount == value) return;
                _blockedProcessesCount = value;
                OnPropertyChanged("BlockedProcessesCount");
            }
        }

        /// <summary>
        /// Shown as the Blocking line, the last line of ConnectionsChartTooltip.
        /// </summary>
        public string BlockingProcessesCount
        {
            get => _blockingProcessesCount;
            set
            {
                if (_blockingProcessesCount == value) return;
                _blockingProcessesCount = value;
                OnPropertyChanged("BlockingProcessesCount");
            }
        }

        public string StorageSize
        {
            // A string argument ignores the "n" specifier, so this returns the stored text
            // unchanged, and a null field comes back as an empty string. The decimals and "Mb"
            // suffix come from UpdateUIData.
            get => string.Format("{0:n}",_storageSize);
            set
            {
                if (_storageSize == value) return;
                _storageSize = value;
                OnPropertyChanged("StorageSize");
            }
        }

        /// <summary>
        /// Appears in StorageChartTooltip under the Heap line.
        /// </summary>
        public string StorageData
        {
            get => _storageData;
            set
            {
                if (_storageData == value) return;
                _storageData = value;
                OnPropertyChanged("StorageData");
            }
        }

        public string StorageIndex
        {
            get => _storageIndex;
            set
            {
                if (_storageIndex == value) return;
                _storageIndex = value;
                OnPropertyChanged("StorageIndex");
            }
        }

        public string StorageUnused
        {
            get => _storageUnused;
            set
            {
                if (_storageUnused == value) return;
                _storageUnused = value;
                OnPropertyChanged("StorageUnused");
            }
        }

        /// <summary>
        /// Filled by UpdateUIData but not used in any tooltip.
        /// </summary>
        public string StorageReserved
        {
            get => _storageReserved;
            set
            {
                if (_storageReserved == value) return;
                _storageReserved = value;
                OnPropertyChanged("StorageReserved");
            }
        }

        /// <summary>
        /// Appears on the Unallocated line of StorageChartTooltip.
        /// </summary>
        public string StorageUnallocated
        {
            get => _storageUnallocated;
            set
            {
                if (_storageUnallocated == value) return;
                _storageUnallocated = value;
                OnPropertyChanged("StorageUnallocated");
            }
        }

        /// <summary>
        /// Raw kilobyte text. LogFilesSizeMb holds the same size converted to megabytes with a
        /// suffix.
        /// </summary>
        public string LogFilesSizeKb
        {
            get => _logFilesSizeKb;
            set
            {
                if (_logFilesSizeKb == value) return;
                _logFilesSizeKb = value;
                OnPropertyChanged("LogFilesSizeKb");
            }
        }

        /// <summary>
        /// Holds the formatted megabyte text with its "Mb" suffix, using two decimals below 10240
        /// KB and none above it.
        /// </summary>
        public string LogFilesSizeMb
        {
            get => _logFilesSizeMb;
            set
            {
                if (_logFilesSizeMb == value) return;
                _logFilesSizeMb = value;
                OnPropertyChanged("LogFilesSizeMb");
            }
        }

        /// <summary>
        /// Uses the same decimal choice as LogFilesSizeMb, decided by the total log size.
        /// </summary>
        public string LogFilesUsedSizeMb
        {
            get => _logFilesUsedSizeMb;
            set
            {
                if (_logFilesUsedSizeMb == value) return;
                _logFilesUsedSizeMb = value;
                OnPropertyChanged("LogFilesUsedSizeMb");
            }
        }

        public string LogFilesUsedSizeKb
        {
            get => _logFilesUsedSizeKb;
            set
            {
                if (_logFilesUsedSizeKb == value) return;
                _logFilesUsedSizeKb = value;
                OnPropertyChanged("LogFilesUsedSizeKb");
            }
        }

        /// <summary>
        /// Default ToString() text of the model value, reused as the Used % line in
        /// LogChartTooltip.
        /// </summary>
        public string PercentLogUsed
        {
            get => _percentLogUsed;
            set
            {
                if (_percentLogUsed == value) return;
                _percentLogUsed = value;
                OnPropertyChanged("PercentLogUsed");
            }
        }

        /// <summary>
        /// Gets or sets the log cache reads.  
        /// Number of log cache reads per second.
        /// </summary>
        /// <value>
        /// The log cache reads.
        /// </value>
        public string LogCacheReadsSec
        {
            // Filled by UpdateUIData from the model counter with default formatting; no tooltip
            // uses it.
            get => _logCacheReadsSec;
            set
            {
                if (_logCacheReadsSec == value) return;
                _logCacheReadsSec = value;
                OnPropertyChanged("LogCacheReadsSec");
            }
        }

        /// <summary>
        /// Gets or sets the log flushes sec.
        /// </summary>
        /// 
        /// <value>
        /// The log flushes sec.
        /// Number of log flushes per second.
        /// </value>
        public string LogFlushesSec
        {
            // Shown in LogActivityTooltip. LogFlushesChartTooltip reads the model value directly
            // instead.
            get => _logFlushesSec;
            set
            {
                if (_logFlushesSec == value) return;
                _logFlushesSec = value;
                OnPropertyChanged("LogFlushesSec");
            }
        }




        /// <summary>
        /// Gets or sets the log bytes flushed sec.
        /// </summary>
        /// 
        /// <value>
        /// The log bytes flushed sec.
        /// Total number of log bytes flushed. This value is not accurate if AUTO_UPDATE_STATISTICS_ASYNC is enabled.
        /// </value>
        public string LogBytesFlushedSec
        {
            // This property keeps the default formatting, while LogKbFlushedChartTooltip shows the
            // same model value with N0 formatting.
            get => _logBytesFlushedSec;
            set
            {
                if (_logBytesFlushedSec == value) return;
                _logBytesFlushedSec = value;
                OnPropertyChanged("LogBytesFlushedSec");
            }
        }
        /// <summary>
        /// Gets or sets the log flush waits sec.
        /// </summary>
        /// 
        /// <value>
        /// The log flush waits sec.
        /// Number of commits that are waiting on log flush, per second. This value is not accurate if AUTO_UPDATE_STATISTICS_ASYNC is enabled.
        /// </value>
        public string LogFlushWaitsSec
        {
            // Default-formatted text; LogFlushWaitsTooltip shows the same model value.
            get => _logFlushWaitsSec;
            set
            {
                if (_logFlushWaitsSec == value) return;
                _logFlushWaitsSec = value;
                OnPropertyChanged("LogFlushWaitsSec");
            }
        }

        /// <summary>
        /// Gets or sets the log flush wait time.
        /// </summary>
        /// 
        /// <value>
        /// The log flush wait time.
        /// Total wait time (in milliseconds) on log flush for commits, during the last second. This value is not accurate if AUTO_UPDATE_STATISTICS_ASYNC is enabled.
        /// </value>
        public string LogFlushWaitTime
        {
            // Filled by UpdateUIData but not used in any tooltip.
            get => _logFlushWaitTime;
            set
            {
                if (_logFlushWaitTime == value) return;
                _logFlushWaitTime = value;
                OnPropertyChanged("LogFlushWaitTime");
            }
        }

        /// <summary>
        /// Gets or sets the log truncations.
        /// </summary>
        /// 
        /// <value>
        /// The log truncations.
        /// 
        /// Number of log truncations, per second. This value is not accurate if AUTO_UPDATE_STATISTICS_ASYNC is enabled.
        /// 
        /// </value>
        public string LogTruncations
        {
            // Shown in LogActivityTooltip next to the flush, growth and shrink values.
            get => _logTruncations;
            set
            {
                if (_logTruncations == value) return;
                _logTruncations = value;
                OnPropertyChanged("LogTruncations");
            }
        }

        /// <summary>
        /// Gets or sets the log growths.
        /// </summary>
        /// 
        /// <value>
        /// The log growths.
        /// 
        /// Total number of times the transaction log for the database has been expanded, per second. 
        /// This value is not accurate if AUTO_UPDATE_STATISTICS_ASYNC is enabled.
        /// </value>
        public string LogGrowths
        {
            // Shown in LogActivityTooltip as the Growths line.
            get => _logGrowths;
            set
            {
                if (_logGrowths == value) return;
                _logGrowths = value;
                OnPropertyChanged("LogGrowths");
            }
        }

        /// <summary>
        /// Gets or sets the log shrinks.
        /// </summary>
        /// 
        /// <value>
        /// The log shrinks.
        /// 
        /// Total number of times the transaction log for the database has been shrunk.
        /// </value>
        public string LogShrinks
        {
            // Shown as the last line of LogActivityTooltip.
            get => _logShrinks;
            set
            {
                if (_logShrinks == value) return;
                _logShrinks = value;
                OnPropertyChanged("LogShrinks");
            }
        }

        /// <summary>
        /// Gets or sets the bulk copy rows sec.
        /// </summary>
        /// 
        /// <value>
        /// The bulk copy rows sec.
        /// 
        /// Number of bulk copy rows per second.
        /// </value>
        public string BulkCopyRowsSec
        {
            // Filled by UpdateUIData but not used in DataMovementTooltip.
            get => _bulkCopyRowsSec;
            set
            {
                if (_bulkCopyRowsSec == value) return;
                _bulkCopyRowsSec = value;
                OnPropertyChanged("BulkCopyRowsSec");
            }
        }

        /// <summary>
        /// Gets or sets the bulk copy throughput sec.
        /// </summary>
        /// 
        /// <value>
        /// The bulk copy throughput sec.
        /// 
        /// Number of kilobytes bulk copied per second.
        /// </value>
        public string BulkCopyThroughputSec
        {
            // Shown as the first line of DataMovementTooltip.
            get => _bulkCopyThroughputSec;
            set
            {
                if (_bulkCopyThroughputSec == value) return;
                _bulkCopyThroughputSec = value;
                OnPropertyChanged("BulkCopyThroughputSec");
            }
        }

        /// <summary>
        /// Gets or sets the backup restore throughput sec.
        /// </summary>
        /// 
        /// <value>
        /// The backup restore throughput sec.
        /// 
        /// Number of megabytes of data processed per second by backup and restore operations. 
        /// Might be useful for troubleshooting throughput bottlenecks caused by network traffic. 
        /// Measures only the actual traffic between the database data storage device and the backup media. 
        /// For backup operations, this counter decreases as the backup operation proceeds, whereas for restore 
        /// operations this counter increases as the restore operation proceeds.
        /// 
        /// </value>
        public string BackupRestoreThroughputSec
        {
            // Shown as the second line of DataMovementTooltip.
            get => _backupRestoreThroughputSec;
            set
            {
                if (_backupRestoreThroughputSec == value) return;
                _backupRestoreThroughputSec = value;
                OnPropertyChanged("BackupRestoreThroughputSec");
            }
        }
        /// <summary>
        /// Gets or sets the shrink data movement bytes sec.
        /// </summary>
        /// 
        /// <value>
        /// The shrink data movement bytes sec.
        /// 
        /// Amount of data being moved per second by autoshrink operations or by 
        /// DBCC SHRINKDATABASE or DBCC SHRINKFILE statements.
        /// 
        /// </value>
        public string ShrinkDataMovementBytesSec
        {
            // Shown as the third line of DataMovementTooltip.
            get => _shrinkDataMovementBytesSec;
            set
            {
                if (_shrinkDataMovementBytesSec == value) return;
                _shrinkDataMovementBytesSec = value;
                OnPropertyChanged("ShrinkDataMovementBytesSec");
            }
        }

        /// <summary>
        /// Holds the server-qualified name that UpdateUIData builds. DbName, in contrast, returns
        /// only the database name.
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                if (_name == value) return;
                _name = value;
                OnPropertyChanged("Name");
            }
        }
        #endregion

    }
}
