/*
 * Code-behind for a view of one SQL Server database's metrics, built from charts, help hyperlinks
 * and tooltips. The constructor styles series outlines and sets link targets and tooltip texts
 * once, after the XAML is loaded. UpdateGraphs runs on each database refresh through
 * HandleDbRefresh, or when called directly. It queues work on the dispatcher that rebinds every
 * series and time axis to the model's point lists, sets each chart's Y range from the model's
 * maxima, and writes the update period label. UnbindControls undoes this: it clears chart sources,
 * detaches the refresh handler and drops the DataContext. Any queued update that runs after that
 * returns without doing anything.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Infragistics.Controls.Charts;
using quateRo.ViewModel.Sql;
using quateRo.ViewModel;
using DropShadowEffect = System.Windows.Media.Effects.DropShadowEffect;
using System.Diagnostics;
using Ab2d.Controls;
using System.Windows.Navigation;
using Visiblox.Charts;
using static quateRo.UIHelper;
using Color = System.Windows.Media.Color;

namespace quateRo.View.Sql
{
    /// <summary>
    /// Interaction logic for SqlDb.xaml
    /// </summary>
    public partial class SqlDb
    {

        /// <summary>
        /// Shared by all instances. It records exceptions raised while an update is being queued.
        /// </summary>
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set to true at the end of each queued update that reaches the end of its work.
        /// </summary>
        private bool hasEverHadGraphsBound = false;                 // when we create the control, we haven't bound yet.  if we later bind to the control, we set this to true

        /// <summary>
        /// Passed to SetBrightness with each series' own brush to derive that series' outline brush
        /// in the constructor.
        /// </summary>
        public double OutlineBrightness = 0.4D;
        public SqlDb()
        {
            // Must run first, because the series, hyperlinks and text blocks used below are
            // created from the XAML here.
            InitializeComponent();

            // Each outline is derived from a series brush, so the outline is a shade of the fill
            // color and is fixed at construction time. Later changes to a Brush do not update its
            // Outline.
            SeriesAllConns.Outline = SetBrightness(SeriesAllConns.Brush, OutlineBrightness);
            SeriesActiveConns.Outline = SetBrightness(SeriesActiveConns.Brush, OutlineBrightness);
            SeriesBlockedConns.Outline = SetBrightness(SeriesBlockedConns.Brush, OutlineBrightness);
            SeriesBlockedConns.Outline = SetBrightness(SeriesBlockedConns.Brush, OutlineBrightness);

            AreaSeriesTransSec.Outline = SetBrightness(AreaSeriesTransSec.Brush, OutlineBrightness);

            SeriesIoReads.Outline = SetBrightness(SeriesIoReads.Brush, OutlineBrightness);

            SeriesLogFlushWaits.Outline = SetBrightness(SeriesLogFlushWaits.Brush, OutlineBrightness);
            SeriesLogFlushes.Outline = SetBrightness(SeriesLogFlushes.Brush, OutlineBrightness);
            SeriesLogBytesFlushed.Outline = SetBrightness(SeriesLogBytesFlushed.Brush, OutlineBrightness);
            SeriesAvgLogBytesPerFlush.Outline = SetBrightness(SeriesAvgLogBytesPerFlush.Brush, OutlineBrightness);

            SeriesIndexLookups.Outline = SetBrightness(SeriesIndexLookups.Brush, OutlineBrightness);
            SeriesIndexScans.Outline = SetBrightness(SeriesIndexScans.Brush, OutlineBrightness);
            SeriesIndexUpdates.Outline = SetBrightness(SeriesIndexUpdates.Brush, OutlineBrightness);

            SeriesProcedureExecutions.Outline = SetBrightness(SeriesBulkCopy.Brush, OutlineBrightness);
            SeriesTriggerExecutions.Outline = SetBrightness(SeriesBackup.Brush, OutlineBrightness);
            SeriesBulkCopy.Outline = SetBrightness(SeriesBulkCopy.Brush, OutlineBrightness);
            SeriesBackup.Outline = SetBrightness(SeriesBackup.Brush, OutlineBrightness);
            SeriesShrink.Outline = SetBrightness(SeriesShrink.Brush, OutlineBrightness);

            // Help links for the database property labels. Several labels share one target. Clicks
            // are handled by Hyperlink_RequestNavigate.
            hrefStorageSize.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms179316.aspx");
            hrefLogFilesSizeMb.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms179316.aspx");
            hrefPropStateDesc.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms190442.aspx");
            hrefUserAccessDesc.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms345598.aspx");
            hrefRecoveryModel.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms189275.aspx");
            hrefLastFullBackup.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms186289.aspx");
            hrefLogReuseWait.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms178534.aspx");
            hrefCollation.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms144260.aspx");
            hrefCompatibilityLevel.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/bb510680.aspx");
            hrefStandby.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms188223.aspx");
            hrefReadOnly.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms177429.aspx");
            hrefSnapshotIsolation.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms189122.aspx");
            hrefAutoShrink.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/bb409862.aspx");
            hrefSnapshotIsolation.NavigateUri = new Uri("https://docs.microsoft.com/en-us/dotnet/framework/data/adonet/sql/snapshot-isolation-in-sql-server");
            hrefAutoCreateStats.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms190397.aspx#StatisticsOptions");
            hrefAutoUpdateStats.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms190397.aspx#StatisticsOptions");
            hrefAutoUpdateStatsAsync.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms190397.aspx#StatisticsOptions");
            hrefAnsiNullDefault.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms188048.aspx");
            hrefAnsiNulls.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms188340.aspx");
            hrefAnsiPadding.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms188340.aspx");
            hrefAnsiWarnings.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms188340.aspx");
            hrefArithAbort.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms190306.aspx");
            hrefConcatNullYieldsNull.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms176056.aspx");
            hrefNumericRoundAbort.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms188791.aspx");
            hrefQuotedIdentifier.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms174393.aspx");
            hrefFulltextEnabled.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms142547%28v=sql.90%29.aspx");
            hrefPublished.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms152559.aspx");
            hrefSubscribed.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms152559.aspx");
            hrefMergePublished.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms151260.aspx");
            hrefDistributor.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms151860.aspx");
            hrefSyncWithBackup.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms151740.aspx");
            hrefBrokerEnabled.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/microsoft.sqlserver.management.smo.database.brokerenabled.aspx");
            hrefMaxDiskIo.NavigateUri = new Uri("http://technet.microsoft.com/en-us/library/cc966412.aspx");
            hrefAvgDiskIo.NavigateUri = new Uri("http://technet.microsoft.com/en-us/library/cc966412.aspx");
            hrefUsedLog.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms179316.aspx");
            hrefFreeLog.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms179316.aspx");

            // Links for the data movement chart legend.
            hrefBulkCopy.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms130809.aspx");
            hrefBackupRestore.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms187048.aspx");
            hrefShrink.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms189035.aspx");

            // Links for the storage breakdown legend. All four entries share one target.
            hrefUnallocated.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms188776.aspx");
            hrefHeap.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms188776.aspx");
            hrefIndex.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms188776.aspx");
            hrefUnused.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms188776.aspx");


            // Links for the index activity legend.
            hrefScans.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms188755.aspx");
            hrefSeeks.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms188755.aspx");
            hrefLookups.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms188755.aspx");
            hrefUpdates.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms188755.aspx");

            hrefReads.NavigateUri = new Uri("http://technet.microsoft.com/en-us/library/cc966412.aspx");
            hrefWrites.NavigateUri = new Uri("http://technet.microsoft.com/en-us/library/cc966412.aspx");

            // Links for the connection chart legend.
            hrefAll.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms176013.aspx");
            hrefActive.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms176013.aspx");
            hrefBlocked.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms176013.aspx");
            hrefBlocking.NavigateUri = new Uri("http://msdn.microsoft.com/en-us/library/ms176013.aspx");

            // Tooltips follow a fixed layout: a one-line description, a blank line, then a prompt
            // to click through to the matching link.
            tbDiskReads.ToolTip =
                "Read operations performed by the database on the underlying storage" + "\n\n" + "Click for Article";
            tbDiskWrites.ToolTip =
                "Write operations performed by the database on the underlying storage" + "\n\n" + "Click for Article";

            tbScans.ToolTip =
                "User index scans" + "\n\n" + "Click for MSDN";
            tbSeeks.ToolTip =
                "User index seeks" + "\n\n" + "Click for MSDN";
            tbLookups.ToolTip =
                "User index lookups" + "\n\n" + "Click for MSDN";
            tbUpdates.ToolTip =
                "User index updates" + "\n\n" + "Click for MSDN";

            tbUnallocated.ToolTip = "Amount of unallocated database storage" + "\n\n" + "Click for MSDN";
            tbData.ToolTip = "Amount of database storage used by non index data" + "\n\n" + "Click for MSDN";
            tbIndex.ToolTip = "Amount of database storage used by indexes" + "\n\n" + "Click for MSDN";
            tbUnused.ToolTip = "Amount of database storage set aside as unused" + "\n\n" + "Click for MSDN";

            tbBulkCopy.ToolTip = "Throughput from bulk copy operations" + "\n\n" + "Click for MSDN";
            tbBackupRestore.ToolTip = "Throughput from backup and restore operations" + "\n\n" + "Click for MSDN";
            tbShrink.ToolTip = "Throughput from shrink operations" + "\n\n" + "Click for MSDN";

            tbLogFree.ToolTip = "Free space in the databases transaction log(s)" + "\n\n" + "Click for MSDN";
            tbLogUsed.ToolTip = "Used space in the databases transaction log(s)" + "\n\n" + "Click for MSDN";
        }

        /// <summary>
        /// Marks the database so the remote service includes database metrics for it. It returns at
        /// once when the app has no service connection.
        /// </summary>
        public void SetServiceDbMetricsFlag()
        {
            if (!App.IsConnectedToPriteZaService) return;

            // DataContext is read on the dispatcher thread, because the caller may be on another
            // thread.
            Dispatcher.BeginInvoke(new Action(() => {

                // A direct cast: it throws if DataContext holds another type. A null DataContext
                // passes through and is caught on the next line.
                var vm = (SqlDbVM)DataContext;

                if (vm is null) return;

                // The service call runs on the thread pool so the UI thread does not wait on the
                // network. The server name and database name are read when the task runs.
                Task.Run(() => App.PriteZaServerProxy.Service.SetFlagIncludeDatabaseMetrics(vm.ParentSqlServerVM.Name, vm.DbName, true));

            }));


        }

        /// <summary>
        /// Refreshes every chart from the bound SqlDbVM. forceRedraw is accepted but not read in
        /// this method.
        /// </summary>
        public void UpdateGraphs(bool forceRedraw = false)
        {
            #region check_to_see_if_the_control_first as VISIBLE
            // A hidden control does no work. HandleDbRefresh checks visibility too, but direct
            // callers rely on this check.
            if (!IsVisible) return;
            #endregion

            #region update_graphs
            // The try covers only the queuing of the work. Exceptions thrown later inside the
            // queued delegate are raised on the dispatcher, not caught here.
            try
            {
                Dispatcher.BeginInvoke(new Action(
                    () =>
                    {
                        // The queued work casts DataContext to SqlDbVM on every line. It returns
                        // early when UnbindControls has cleared DataContext before the dispatcher
                        // runs it.
                        if (DataContext == null) return;
                        // Rebinding comes before the axis ranges are set, so each range matches
                        // the lists that were just bound.
                        BindGraphs(((SqlDbVM)DataContext).SqlDb);

                        #region database_connections_chart

                        // Each chart's Y axis runs from zero to a maximum that the model keeps for
                        // that metric. With MaximumConnections of 40, the connections axis shows 0
                        // to 40.
                        SetYAxisProperties(XmYAxisConnections, 0, ((SqlDbVM)DataContext).SqlDb.MaximumConnections, 5);

                        #endregion

                        #region stored_sql_procedure_executions_graph

                        // Procedure and trigger executions share this axis and its model maximum.
                        SetYAxisProperties(XmYAxisExecutions, 0, ((SqlDbVM)DataContext).SqlDb.MaximumExecutions, 5);

                        #endregion

                        #region disk_io_chart

                        // Reads and writes share one axis, scaled by MaximumDiskIoMb.
                        SetYAxisProperties(XmYAxisDiskIo, 0, ((SqlDbVM)DataContext).SqlDb.MaximumDiskIoMb, 5);

                        #endregion

                        #region index_activity_chart
                        // Lookups, scans, seeks and updates are plotted against one shared
                        // maximum.
                        SetYAxisProperties(XmYAxisIndexActivity, 0, ((SqlDbVM)DataContext).SqlDb.MaximumIndexActivityPerSecond, 5);

                        #endregion

                        #region database_storage_chart
                        // The storage chart uses the model's largest storage size as its top.
                        SetYAxisProperties(XmYAxisStorage, 0, ((SqlDbVM)DataContext).SqlDb.MaximumStorageSize, 5);

                        #endregion

                        #region data_movement_chart
                        // Bulk copy, backup and shrink throughput share this range.
                        SetYAxisProperties(XmYAxisDataMovement, 0, ((SqlDbVM)DataContext).SqlDb.MaximumDataMovementMB, 5);

                        #endregion

                        #region log_stats_chart

                        #region log_file_size_chart
                        // The total and used log size series share this axis.
                        SetYAxisProperties(XmYAxisLog, 0, ((SqlDbVM)DataContext).SqlDb.MaximumLogFileSizeMb, 5);

                        #endregion

                        #region transactions_per_sec

                        // Transactions per second has its own axis and maximum.
                        SetYAxisProperties(XmYAxisTransactionsSec, 0, ((SqlDbVM)DataContext).SqlDb.MaximumTransactionsPerSec, 5);

                        #endregion
                        #region log_activity
                        // Log flushes use the model's log activity maximum.
                        SetYAxisProperties(XmYAxisLogActivity, 0, ((SqlDbVM)DataContext).SqlDb.MaximumLogActivity, 5);

                        #endregion
                        #region log_bytes_flushed
                        // The last argument is five percent of the maximum, with integer division
                        // if the property is integral. For example, a maximum of 2000 gives (2000
                        // / 100) * 5 = 100.
                        SetYAxisProperties(XmYAxisLogBytesFlushed, 0, ((SqlDbVM)DataContext).SqlDb.MaximumLogBytesFlushed, (((SqlDbVM)DataContext).SqlDb.MaximumLogBytesFlushed / 100) * 5);

                        #endregion

                        #region avg_log_bytes_per_flush
                        // Average and maximum bytes per flush are bound to separate series in
                        // BindGraphs. This axis is ranged by the average's maximum.
                        SetYAxisProperties(XmYAxisAvgLogBytesPerFlush, 0, ((SqlDbVM)DataContext).SqlDb.MaximumAvgLogBytesPerFlush, (((SqlDbVM)DataContext).SqlDb.MaximumAvgLogBytesPerFlush / 100) * 5);

                        #endregion

                        #region log_flush_waits_per_sec
                        // The same five-percent interval calculation applies to flush waits.
                        SetYAxisProperties(XmYAxisLogFlushWaits, 0, ((SqlDbVM)DataContext).SqlDb.MaximumLogFlushWaits, (((SqlDbVM)DataContext).SqlDb.MaximumLogFlushWaits / 100) * 5);

                        #endregion
                        #endregion

                        #region update_period
                        // An UpdatePeriod of 0 means refresh is turned off, so the value is
                        // cleared and the label reads "Disabled". A negative period matches no
                        // branch and leaves both texts as they were.
                        if (((SqlDbVM)DataContext).UpdatePeriod == 0)
                        {
                            UpdatePeriodValue.Text = "";
                            UpdatePeriodLabel.Text = "Disabled";
                        }
                        else if (((SqlDbVM)DataContext).UpdatePeriod == 1)
                        {
                            // A period of 1 shows "1" next to a label built from
                            // Strings.TimeInSeconds. The label's inlines are cleared first, so
                            // each repeat update does not add another run.
                            UpdatePeriodValue.Text = ((SqlDbVM)DataContext).UpdatePeriod.ToString();
                            UpdatePeriodLabel.Inlines.Clear();

                            var run11 = new Run(Strings.TimeInSeconds + ">: ");
                            UpdatePeriodLabel.Inlines.Add(run11);
                        }
                        else if (((SqlDbVM)DataContext).UpdatePeriod > 1)
                        {
                            // A period above 1, such as 30, shows "30" with the same label text
                            // followed by ": ".
                            UpdatePeriodValue.Text = ((SqlDbVM)DataContext).UpdatePeriod.ToString();
                            UpdatePeriodLabel.Inlines.Clear();

                            var run11 = new Run(Strings.TimeInSeconds + ": ");
                            UpdatePeriodLabel.Inlines.Add(run11);

                        }

                        // For databases monitored through the service, each update asks the
                        // service to keep collecting metrics for this database again.
                        if (((SqlDbVM)DataContext).IsService == true)
                        {
                            SetServiceDbMetricsFlag();
                        }
                        #endregion

                        // This flag is set only after the queued work completes. An early return
                        // on a null DataContext leaves it unchanged.
                        hasEverHadGraphsBound = true;
                    }
                    ));

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            #endregion // update_graphs
        }

        /// <summary>
        /// Gives every series and time axis a copy of the database's timed points. This runs on each
        /// update, since UnbindControls clears the sources and the model's lists are not observable.
        /// </summary>
        private void BindGraphs(priteZaCommon.Model.Sql.SqlDb db)
        {
            // For each chart, only the first series passes its date axis and tick axis. The other
            // series on that chart share those axes, so they get null for both.
            Rebind(SeriesAllConns, XmXAxisConnections, XmXAxisConnectionsTicks, db.AllConnsPoints);
            Rebind(SeriesActiveConns, null, null, db.ActiveConnsPoints);
            Rebind(SeriesBlockedConns, null, null, db.BlockedConnsPoints);
            Rebind(SeriesBlockingConns, null, null, db.BlockingConnsPoints);
            Rebind(SeriesProcedureExecutions, XmXAxisExecutions, XmXAxisExecutionsTicks, db.ProcedureExecutionsPoints);
            Rebind(SeriesTriggerExecutions, null, null, db.TriggerExecutionsPoints);
            Rebind(SeriesIoReads, XmXAxisDiskIo, XmXAxisDiskIoTicks, db.FileReadsPoints);
            Rebind(SeriesIoWrites, null, null, db.FileWritesPoints);
            Rebind(SeriesIndexLookups, XmXAxisIndexActivity, XmXAxisIndexActivityTicks, db.IndexLookupsPoints);
            Rebind(SeriesIndexScans, null, null, db.IndexScansPoints);
            Rebind(SeriesIndexSeeks, null, null, db.IndexSeeksPoints);
            Rebind(SeriesIndexUpdates, null, null, db.IndexUpdatesPoints);
            Rebind(SeriesStorage, XmXAxisStorage, XmXAxisStorageTicks, db.StoragePoints);
            Rebind(SeriesBulkCopy, XmXAxisDataMovement, XmXAxisDataMovementTicks, db.BulkCopyPoints);
            Rebind(SeriesBackup, null, null, db.BackupPoints);
            Rebind(SeriesShrink, null, null, db.ShrinkPoints);
            Rebind(SeriesLogTotal, XmXAxisLog, XmXAxisLogTicks, db.LogSizeMbPoints);
            Rebind(SeriesLogUsed, null, null, db.LogUsedMbPoints);
            Rebind(AreaSeriesTransSec, XmXAxisTransactionsSec, XmXAxisTransactionsSecTicks, db.TransactionsSecPoints);
            Rebind(SeriesLogFlushes, XmXAxisLogActivity, XmXAxisLogActivityTicks, db.LogFlushesPoints);
            Rebind(SeriesLogBytesFlushed, XmXAxisLogBytesFlushed, XmXAxisLogBytesFlushedTicks, db.LogBytesFlushedPoints);
            Rebind(SeriesAvgLogBytesPerFlush, XmXAxisAvgLogBytesPerFlush, XmXAxisAvgLogBytesPerFlushTicks, db.AvgLogBytesPerFlushPoints);
            Rebind(SeriesMaxLogBytesPerFlush, null, null, db.MaxLogBytesPerFlushPoints);
            Rebind(SeriesLogFlushWaits, XmXAxisLogFlushWaits, XmXAxisLogFlushWaitsTicks, db.LogFlushWaitsPoints);
        }

        /// <summary>
        /// The series and both X axes receive the same points object, so category positions on the
        /// axes line up with the plotted values. When xAxis is non-null, ticks must be non-null as
        /// well.
        /// </summary>
        private static void Rebind(Infragistics.Controls.Charts.Series series, CategoryDateTimeXAxis xAxis, CategoryDateTimeXAxis ticks, System.Collections.IEnumerable points)
        {
            series.ItemsSource = points;
            if (xAxis != null)
            {
                xAxis.ItemsSource = points;
                ticks.ItemsSource = points;
            }
        }

        /// <summary>
        /// Tears down the view's bindings. After this call, queued updates and refresh events no
        /// longer touch the model.
        /// </summary>
        public void UnbindControls()
        {
            // The children are collected into a list before any are changed, so unbinding does not
            // change the sequence while it is being walked.
            var children = UIHelper.GetChildren(this, true).ToList();
            foreach (var ctrl in children)
            {
                // Clears the item source of each chart element found among the children.
                UIHelper.UnbindGraphItemSource(ctrl);
            }

            // The handler must be detached while DataContext still holds the view model, so this
            // step has to come before the next line. If it is skipped, the model's event keeps
            // this view alive and keeps calling HandleDbRefresh.
            if (DataContext != null)
            {
                ((SqlDbVM)DataContext).SqlDb.DataRefreshed -= HandleDbRefresh;
            }

            // Queued UpdateGraphs work checks for this null and returns early.
            DataContext = null;


        }

        //set axis range for current graph area
        public void SetYAxisProperties(NumericYAxis axis, double min, double max, double minInterval)
        {
            // Sets the axis range from min to max. minInterval is not applied to the axis here.
            axis.MaximumValue = max;
            axis.MinimumValue = min;
        }

        public void HandleDbRefresh(object sender, EventArgs e)
        {
            // Refresh events can arrive while the view is hidden. Those events are dropped, and
            // the next visible update rebinds from the current lists.
            if (IsVisible) UpdateGraphs();
        }

        private void ChartLog_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var ctx = (SqlDbVM)DataContext;
        }

        private void Expander_MouseEnter(object sender, MouseEventArgs e)
        {
            // Shows a hand cursor over expanders. A control that is showing the wait cursor is
            // left alone.
            if (Cursor != Cursors.Wait)
                Mouse.OverrideCursor = Cursors.Hand;
        }

        private void Expander_MouseLeave(object sender, MouseEventArgs e)
        {
            // Clearing the override returns the cursor to each element's own setting, under the
            // same wait-cursor check.
            if (Cursor != Cursors.Wait)
                Mouse.OverrideCursor = null;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The link's absolute URI is handed to Process.Start, which opens it outside the app.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marking the event handled stops WPF from trying to navigate to the link inside the
            // app.
            e.Handled = true;
        }


        /// <summary>
        /// Adjusts chart margins and date-axis style to the current size of the control. The change
        /// is applied to every chart found among the visual children.
        /// </summary>
        private void SqlDb_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            var thicknessForSmallSize = new Thickness(0d, 2d, 2d, 2d);
            var thicknessForBigSize = new Thickness(10d, 10d, 2d, 8d);

            Thickness chartMargin;


            int changeFormHeight = 850; //Hide date axis labels to make graphs smaller if height is below this
            int changeFormWidth = 1100;  //Changes Chart Margin for better graph placement

            // Only the width picks the margin. A width of 1200 gets the 10/10/2/8 margin, and a
            // width of 1100 or less gets the tighter 0/2/2/2 margin.
            if (ActualWidth > changeFormWidth)
            {
                chartMargin = thicknessForBigSize;
            }
            else
            {
                chartMargin = thicknessForSmallSize;
            }


            // Each chart found through FindVisualChildren gets the same margin and a new date axis
            // on every resize.
            foreach (Chart chart in FindVisualChildren<Chart>(this))
            {
                chart.Margin = chartMargin;

                var daxis = new DateTimeAxis();
                // Height alone decides whether date labels show. For example, a 1200 by 800
                // control gets the wide margin but the invisible axis style, because 800 is not
                // above 850.
                if (ActualHeight > changeFormHeight)
                {
                    // FindResource throws if the style key cannot be found in the resources
                    // available to this control.
                    daxis.Style = (Style)FindResource("VisibloxDateTimeAxisStyle1");
                }
                else
                {
                    daxis.Style = (Style)FindResource("VisibloxDateTimeAxisStyleInvisible");
                }

                // This assignment replaces the chart's previous X axis, so any settings on the old
                // axis object are lost on each resize.
                chart.XAxis = daxis;
            }
        }





    }
}
