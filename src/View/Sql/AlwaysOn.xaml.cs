/*
 * Shows a SQL Server's Always On availability groups, replicas and databases in grids and a
 * treemap, and charts performance counters for the selected replica and database. Selection
 * cascades: SetData rebuilds the group list and calls GroupClick, which picks a replica and calls
 * ReplicaClick, which picks the first database and calls DatabaseClick. The grid mouse and key
 * handlers re-enter that chain at their own level. The chosen replica counters and database are
 * kept in fields so that SetYaxis, queued through the Dispatcher on each visible refresh, can
 * rebind the charts to fresh data and rescale their Y axes. Recovery health text for a group is
 * shared with the same group as loaded by the other server VMs in App.ServerVmsList.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using Visibility = System.Windows.Visibility;

using Infragistics.Documents.Excel;
using Infragistics.Controls.Grids;
using Infragistics.Controls.Grids.Primitives;
using Infragistics.Controls.Editors;
using Infragistics.Controls.Charts;
using Infragistics.Windows.Tiles;

using priteZaCommon.Model.Sql;

using quateRo.Model.Sql;
using quateRo.ViewModel.Sql;

using NLog;
using priteZaCommon.Vm;
using priteZaCommon.DTO.Sql;

namespace quateRo.View.Sql
{
    /// <summary>
    /// Interaction logic for AlwaysOn.xaml
    /// </summary>
    public partial class AlwaysOn : priteZaUserControl
    {
        /// <summary>
        /// Set from the DataContextChanged handler whenever the new context is an AlwaysOnVM. It
        /// keeps its last value when the context becomes null, so methods that read Vm rather than
        /// DataContext still see the previous model after UnbindControls.
        /// </summary>
        public AlwaysOnVM Vm;
        public BackgroundWorker _bw = new BackgroundWorker();
        /// <summary>
        /// Bound to the replica grid in the constructor. GroupClick clears it but then gives the
        /// grid a new filtered list, so after the first group selection the grid shows that list
        /// instead.
        /// </summary>
        public List<AlwaysOnReplica> ListSelectedAlwaysOnReplicas;
        public List<AlwaysOnDatabase> ListSelectedAlwaysOnDatabases;
        /// <summary>
        /// The SqlDb whose charts are shown, chosen by name in DatabaseClick or
        /// DatabaseTreeMapNodeClick. SetYaxis rebinds the database charts from it on every pass. It
        /// keeps its old value when a new selection matches no SqlDb.
        /// </summary>
        private priteZaCommon.Model.Sql.SqlDb _selectedAlwaysOnDatabase;
        private bool _persistedLayoutLoaded;
        
        /// <summary>
        /// Passed with each series brush to UIHelper.SetBrightness in the constructor to derive
        /// that series' outline brush.
        /// </summary>
        public double OutlineBrightness = 0.4;

        /// <summary>
        /// Counters of the selected replica within its group, found in ReplicaClick. SetYaxis
        /// rebinds and rescales the replica charts from it on each pass while it is non-null.
        /// </summary>
        private ReplicaPerformance SelectedReplicaCounters;
        /// <summary>
        /// Server name of the group's local replica, set in GroupClick and shown beside the remote
        /// replica's name in ReplicaClick. It is empty when the group has no local replica.
        /// </summary>
        public string SelectedLocalReplicaName;

        private Logger logger = LogManager.GetCurrentClassLogger();

        public AlwaysOn()
        {   
            InitializeComponent();
        
            ListSelectedAlwaysOnReplicas = new List<AlwaysOnReplica>();
            ListSelectedAlwaysOnDatabases = new List<AlwaysOnDatabase>();

            DataGridReplicas.ItemsSource = ListSelectedAlwaysOnReplicas;

            // Each outline is computed once here from the series' current Brush, so changing a
            // Brush later does not update its outline.
            SeriesReplicaReceived.Outline = UIHelper.SetBrightness(SeriesReplicaReceived.Brush, OutlineBrightness);
            SeriesReplicaSent.Outline = UIHelper.SetBrightness(SeriesReplicaSent.Brush, OutlineBrightness);

            SeriesMessagesReceived.Outline = UIHelper.SetBrightness(SeriesMessagesReceived.Brush, OutlineBrightness);
            SeriesMessagesSent.Outline = UIHelper.SetBrightness(SeriesMessagesSent.Brush, OutlineBrightness);
            SeriesMessagesResent.Outline = UIHelper.SetBrightness(SeriesMessagesResent.Brush, OutlineBrightness);    

            SeriesFlowControlMs.Outline = UIHelper.SetBrightness(SeriesFlowControlMs.Brush, OutlineBrightness);
        
            // Database
            SeriesLogSendQueue.Outline = UIHelper.SetBrightness(SeriesLogSendQueue.Brush, OutlineBrightness);
            SeriesMirroredWriteTransSec.Outline = UIHelper.SetBrightness(SeriesMirroredWriteTransSec.Brush, OutlineBrightness);
            SeriesTransactionDelay.Outline = UIHelper.SetBrightness(SeriesTransactionDelay.Brush, OutlineBrightness);

            SeriesDbKbReceivedFile.Outline = UIHelper.SetBrightness(SeriesDbKbReceivedFile.Brush, OutlineBrightness);
            SeriesDbKbReceivedLog.Outline = UIHelper.SetBrightness(SeriesDbKbReceivedLog.Brush, OutlineBrightness);
            SeriesRecoveryQueue.Outline = UIHelper.SetBrightness(SeriesRecoveryQueue.Brush, OutlineBrightness);
            SeriesRedoneKBSec.Outline = UIHelper.SetBrightness(SeriesRedoneKBSec.Brush, OutlineBrightness);
        }

        public void UnbindControls()
        {
            // Every child found by UIHelper.GetChildren is handed to
            // UIHelper.UnbindGraphItemSource before the grids and DataContext are cleared below.
            var vis = UIHelper.GetChildren(this, true);
            foreach (var v in vis)
            {
                UIHelper.UnbindGraphItemSource(v);
            }

            // The refresh handler must be removed while DataContext still holds the VM. Once
            // DataContext is set to null below, this method has no way left to reach
            // SqlServer.DataRefreshed.
            if (DataContext != null)
            {
                var VM = (AlwaysOnVM)this.DataContext;
                VM.SqlServer.DataRefreshed -= HandleRefresh;
            }

            DataGridDatabases.ItemsSource = null;
            DataGridGroups.ItemsSource = null;
            DataGridReplicas.ItemsSource = null;
            DataGridGroupDatabases.ItemsSource = null;
            DataContext = null;
        }

        public void SetServerDbsToRequireHadrData()
        {
            try
            {
                // The null-conditional call makes this a no-op when no VM is bound. A DataContext
                // of another type throws on the cast, and the exception is only logged.
                var vm = (AlwaysOnVM)DataContext;
                vm?.SqlServer.SetChildDbsRequireHadrData();
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        public void SetData()
        {
            try
            {
                // Neither the cast nor the SqlServer lists are null-checked. Any failure lands in
                // the catch and leaves the view as far as it got.
                var VM = (AlwaysOnVM)DataContext;

                DataGridGroups.ItemsSource = VM.SqlServer.ListAlwaysOnGroups;
                    
                // The treemap works on AlwaysOnGroupDt wrappers. They are rebuilt from the model
                // groups on every call, so the collection holds exactly one wrapper per current
                // group.
                VM.AlwaysOnGroupsCollection.Clear();

                foreach (var dt in VM.SqlServer.ListAlwaysOnGroups)
                {
                    var nn = new AlwaysOnGroupDt(dt);
                    VM.AlwaysOnGroupsCollection.Add(nn);
                }

                // Setting ItemsSource to null first makes the treemap take the source again, even
                // though the same collection instance is assigned.
                AoGroupsTreemap.ItemsSource = null;
                AoGroupsTreemap.ItemsSource = VM.AlwaysOnGroupsCollection;
                // The group-databases grid gets one flat list of every database of every wrapper.
                // For example, groups with 2 and 3 databases give 5 rows.
                DataGridGroupDatabases.ItemsSource = VM.AlwaysOnGroupsCollection.SelectMany(g => g.Databases).ToList();
                var root = AoGroupsTreemap.RootNode;

                // The first group becomes active so that GroupClick below has something to show.
                // With no groups, GroupClick returns at its null check.
                if (VM.SqlServer.ListAlwaysOnGroups.Count > 0)
                {
                    DataGridGroups.ActiveItem = VM.SqlServer.ListAlwaysOnGroups[0];
                }

                // Charts start in their not-available state. ReplicaClick and DatabaseClick switch
                // them on only when a suitable replica and database are found.
                ReplicaChartGridRowNA.Visibility = Visibility.Visible;
                ReplicaChartEnabledGridRow.Visibility = Visibility.Collapsed;

                DatabaseChartsNAGrid.Visibility = Visibility.Visible;
                DatabasePrimaryChartsGrid.Visibility = Visibility.Hidden;
                DatabaseSecondaryChartsGrid.Visibility = Visibility.Hidden;

                // Order matters here. GroupClick cascades to ReplicaClick and DatabaseClick, which
                // set SelectedReplicaCounters and _selectedAlwaysOnDatabase, and SetYaxis then
                // reads both.
                GroupClick();
                SetYaxis();
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Copies recovery health text between this group and the group with the same GroupId on
        /// every other server VM that has groups. Only fields equal to the empty string are filled,
        /// so null fields are left alone.
        /// </summary>
        protected void UpdateGroupFromOtherServers(AlwaysOnGroup group)
        {
            if (group == null)
            {
                return;
            }

            // Servers are skipped by matching their name against Vm.SqlServerVm, so Vm must
            // already be set through DataContextChanged.
            foreach (var sqlServerVmDt in App.ServerVmsList.OfType<SqlServerVMDt>())
            {
                if (sqlServerVmDt.Name == Vm.SqlServerVm.Name)
                {
                    continue;
                }

                if (sqlServerVmDt.ServerModel.ListAlwaysOnGroups.Count == 0)
                {
                    continue;
                }

                AlwaysOnGroup compareGroup = sqlServerVmDt.ServerModel.ListAlwaysOnGroups.FirstOrDefault(x => x.GroupId == group.GroupId);
                if (compareGroup != null)
                {
                    // The local group is filled first, then the other server's copy is filled from
                    // the possibly updated local one. For example, a local Primary of "" and a
                    // remote value v leave both at v. With several servers, the first non-empty
                    // value found wins for the local group, because later servers only fill it
                    // while it is still empty.
                    if (group.PrimaryRecoveryHealthDesc == "")
                    {
                        group.PrimaryRecoveryHealthDesc = compareGroup.PrimaryRecoveryHealthDesc;
                    }

                    if (group.SecondaryRecoveryHealthDesc == "")
                    {
                        group.SecondaryRecoveryHealthDesc = compareGroup.SecondaryRecoveryHealthDesc;
                    }
                }

                if (compareGroup != null)
                {
                    if (compareGroup.PrimaryRecoveryHealthDesc == "")
                    {
                        compareGroup.PrimaryRecoveryHealthDesc = group.PrimaryRecoveryHealthDesc;
                    }

                    if (compareGroup.SecondaryRecoveryHealthDesc == "")
                    {
                        compareGroup.SecondaryRecoveryHealthDesc = group.SecondaryRecoveryHealthDesc;
                    }
                }
            }
        }

        /// <summary>
        /// Reacts to the active group. It sets Vm.SelectedGroup, rebinds the replica grid to that
        /// group's replicas, picks an active replica and cascades to ReplicaClick. With no active
        /// group it changes nothing.
        /// </summary>
        public void GroupClick()
        {
            try
            {
                var group = (AlwaysOnGroup)DataGridGroups.ActiveItem;
                if (group == null)
                {
                    return;
                }

                Vm.SelectedGroup = group;
                // Reset so that a group without a local replica does not keep the previous group's
                // name.
                SelectedLocalReplicaName = "";

                ReplicaGroupText.Text = "(" + group.Name + ")";
                UpdateGroupFromOtherServers(group);

                ListSelectedAlwaysOnReplicas.Clear();
                ListSelectedAlwaysOnDatabases.Clear();

                // Both chart sets are cleared before rebinding, so no series from the previous
                // group stays visible if the new selection finds no counters.
                UnbindReplicaCharts();
                UnbindDatabaseCharts();

                var VM = (AlwaysOnVM)DataContext;

                // A new list is built on each call, so the grid's source becomes this filtered
                // copy rather than ListSelectedAlwaysOnReplicas.
                var replicas = VM.SqlServer.ListAlwaysOnReplicas.Where(x => x.GroupId == group.GroupId).ToList();
                DataGridReplicas.ItemsSource = replicas;
                if (replicas.Count > 0)
                {
                    // The loop records the local replica's name. At the first non-local replica
                    // met, when there are at least 2 replicas, it activates the replica at index
                    // 1, which is not necessarily the one just met. For [local A, remote B] B
                    // becomes active, and for [remote A, local B] it is also B. With a single
                    // replica, the active item is left as the grid sets it.
                    var found = false;
                    foreach (var replica in replicas)
                    {
                        if (replica.IsLocal)
                        {
                            SelectedLocalReplicaName = replica.ReplicaServerName;
                        }
                        else if (!found && replicas.Count > 1)
                        {
                            DataGridReplicas.ActiveItem = replicas[1];
                            found = true;
                        }
                    }
                }

                // Runs even when no replica was activated. ReplicaClick then resets the texts and
                // returns at its null check.
                ReplicaClick();
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Clears the sources of the sent/received, message and flow-control replica charts and
        /// disables the sent/received chart.
        /// </summary>
        public void UnbindReplicaCharts()
        {
            ChartReplicaSentReceived.IsEnabled = false;

            XmXAxisReplicaSentReceived.ItemsSource = null;
            SeriesReplicaReceived.ItemsSource = null;
            SeriesReplicaSent.ItemsSource = null;

            XmXAxisMessages.ItemsSource = null;
            SeriesMessagesReceived.ItemsSource = null;
            SeriesMessagesSent.ItemsSource = null;

            XmXAxisFlowControl.ItemsSource = null;
            SeriesFlowControlMs.ItemsSource = null;
        }

        /// <summary>
        /// Shows the active replica. It sets titles and chart-panel visibility from whether the
        /// replica is local and its role. It then binds the database grid to that replica's
        /// databases, selects the first one, finds the replica's performance counters and binds the
        /// replica charts to them.
        /// </summary>
        public void ReplicaClick()
        {
            try
            {
                NonLocalReplicaName.Text = "";
                LocalReplicaName.Text = "";

                DatabaseReplicaText.Text = "Databases";
                // Defaults to the not-available state; the branches below decide the final
                // visibility once a replica is known.
                ReplicaChartGridRowNA.Visibility = Visibility.Visible;
                ReplicaChartEnabledGridRow.Visibility = Visibility.Collapsed;

                UnbindReplicaCharts();
                UnbindDatabaseCharts();

                var replica = (AlwaysOnReplica)DataGridReplicas.ActiveItem;
                if (replica == null)
                {
                    return;
                }

                // For the local replica, the replica charts stay not-available and the database
                // charts are allowed. DatabaseClick detects this because DatabaseChartsNAGrid is
                // no longer Visible. For a remote replica it is the other way round.
                if (replica.IsLocal)
                {
                    ReplicaChartGridRowNA.Visibility = Visibility.Visible;
                    ReplicaChartEnabledGridRow.Visibility = Visibility.Hidden;

                    DatabaseChartsNAGrid.Visibility = Visibility.Hidden;

                    // Role is compared case-insensitively through ToUpper, and any role other than
                    // SECONDARY is treated as primary. A null Role throws, and the catch logs it.
                    if (replica.Role.ToUpper() == "SECONDARY")
                    {
                        DatabaseReplicaText.Text = "Local Secondary Databases (" + replica.ReplicaServerName + ")";
                    }
                    else
                    {
                        DatabaseReplicaText.Text = "Local Primary Databases";  
                    }
                }
                else
                {
                    ReplicaChartGridRowNA.Visibility = Visibility.Hidden;
                    ReplicaChartEnabledGridRow.Visibility = Visibility.Visible;

                    DatabaseChartsNAGrid.Visibility = Visibility.Visible;
                    DatabasePrimaryChartsGrid.Visibility = Visibility.Hidden;
                    DatabaseSecondaryChartsGrid.Visibility = Visibility.Hidden;

                    if (replica.Role.ToUpper() == "SECONDARY")
                    {
                        DatabaseReplicaText.Text = "Remote Secondary Databases";
                    }
                    else
                    {
                        DatabaseReplicaText.Text = "Remote Primary Databases Can't Be Viewed";
                    }
                }

                ListSelectedAlwaysOnDatabases.Clear();
                var vm = (AlwaysOnVM)DataContext;
                if (vm == null)
                {
                    return;
                }

                // An empty list leaves the grid empty, with no active database and no call to
                // DatabaseClick.
                var dbs = vm.SqlServer.ListAlwaysOnDatabases.Where(x => x.ReplicaId == replica.ReplicaId).ToList();
                if (dbs == null)
                {
                    return;
                }

                DataGridDatabases.ItemsSource = dbs;
                if (dbs.Count > 0)
                {
                    // DatabaseClick reads DatabaseChartsNAGrid, so it has to run after the
                    // visibility branches above.
                    DataGridDatabases.ActiveItem = dbs[0];
                    DatabaseClick();
                }

                var group = vm.SqlServer.ListAlwaysOnGroups.FirstOrDefault(x => x.GroupId == replica.GroupId);
                if (group == null)
                {
                    return;
                }

                string groupName = group.Name;

                // Counters are matched by replica server name and group name. The lookup holds a
                // lock on the list itself, which guards only against code that locks the same
                // object.
                lock (vm.ReplicaPerformanceInstances)
                {
                    SelectedReplicaCounters = vm.ReplicaPerformanceInstances.FirstOrDefault(x => x.InstanceName == replica.ReplicaServerName && x.Group == groupName);
                }

                // When the counters are not found locally, the other servers' AlwaysOnVM children
                // are searched. If found there, the method returns before the binding below, so
                // the replica charts stay empty until the next SetYaxis pass binds them from
                // SelectedReplicaCounters.
                if (SelectedReplicaCounters == null)
                {
                    foreach (var d in App.ServerVmsList.OfType<SqlServerVMDt>())
                    {
                        if (d.Name == Vm.SqlServerVm.Name)
                        {
                            continue;
                        }

                        if (d.ServerModel.ListAlwaysOnGroups.Count == 0)
                        {
                            continue;
                        }

                        // First() throws when a server has no AlwaysOnVM child, which ends the
                        // whole search through the catch below.
                        AlwaysOnVM alwaysOnVM = d.Children.OfType<AlwaysOnVM>().ToList().First();
                        if (alwaysOnVM != null)
                        {
                            SelectedReplicaCounters = alwaysOnVM.ReplicaPerformanceInstances.FirstOrDefault(x => x.InstanceName == replica.ReplicaServerName && x.Group == groupName);
                            if (SelectedReplicaCounters != null)
                            {
                                Debug.WriteLine("Got other sql servers ReplicaPerformanceInstances!");
                                return;
                            }
                        }
                    }

                    // No counters were found anywhere. SelectedReplicaCounters stays null, so
                    // SetYaxis also skips the replica charts.
                    logger.Info("SelectedReplicaCounters == null");
                    return;
                }

                Debug.WriteLine("Setting alwayson itemsources");

                NonLocalReplicaName.Text = replica.ReplicaServerName;
                LocalReplicaName.Text = "(" + SelectedLocalReplicaName + ")";
                
                // The X axis, its tick axis and the received series share one list, so all three
                // index the same points; the sent series uses its own list.
                XmXAxisReplicaSentReceived.ItemsSource = SelectedReplicaCounters.ListBytesReceivedFromReplicaSec;
                XmXAxisReplicaSentReceivedTicks.ItemsSource = SelectedReplicaCounters.ListBytesReceivedFromReplicaSec;
                SeriesReplicaReceived.ItemsSource = SelectedReplicaCounters.ListBytesReceivedFromReplicaSec;
                SeriesReplicaSent.ItemsSource = SelectedReplicaCounters.ListBytesSentToReplicaSec;

                XmXAxisMessages.ItemsSource = SelectedReplicaCounters.ListReceivesFromReplicaSec;
                XmXAxisMessagesTicks.ItemsSource = SelectedReplicaCounters.ListReceivesFromReplicaSec;
                SeriesMessagesReceived.ItemsSource = SelectedReplicaCounters.ListReceivesFromReplicaSec;
                SeriesMessagesSent.ItemsSource = SelectedReplicaCounters.ListSendsToReplicaSec;

                XmXAxisFlowControl.ItemsSource = SelectedReplicaCounters.ListFlowControlTimeMsSec;
                XmXAxisFlowControlTicks.ItemsSource = SelectedReplicaCounters.ListFlowControlTimeMsSec;
                SeriesFlowControlMs.ItemsSource = SelectedReplicaCounters.ListFlowControlTimeMsSec;

            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Selection in the grids is followed on both mouse-up and key-up, so keyboard navigation
        /// also updates the dependent grids and charts. Each handler first sets App.GridCopyType to
        /// selected cells.
        /// </summary>
        private void DataGridGroups_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            GroupClick();
        }

        private void DataGridGroups_KeyUp(object sender, KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            GroupClick();
        }

        private void DataGridReplicas_KeyUp(object sender, KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            ReplicaClick();
        }

        private void DataGridReplicas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            ReplicaClick();
        }

        private void DataGridDatabases_KeyUp(object sender, KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            DatabaseClick();
        }

        private void DataGridDatabases_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            DatabaseClick();
        }

        /// <summary>
        /// Clears the database chart sources. DatabaseClick and DatabaseTreeMapNodeClick call it
        /// before choosing a database, so a name with no matching SqlDb leaves these charts empty.
        /// </summary>
        public void UnbindDatabaseCharts()
        {
            XmXAxisTransactionDelay.ItemsSource = null;
            XmXAxisTransactionDelayTicks.ItemsSource = null;
            SeriesTransactionDelay.ItemsSource = null;

            SeriesMirroredWriteTransSec.ItemsSource = null;
            XmXAxisMirroredWriteTransSec.ItemsSource = null;
            XmXAxisMirroredWriteTransSecTicks.ItemsSource = null;

            SeriesLogSendQueue.ItemsSource = null;
            XmXAxisLogSendQueue.ItemsSource = null;
            XmXAxisLogSendQueueTicks.ItemsSource = null;

            XmXAxisDbKbReceived.ItemsSource = null;
            XmXAxisDbKbReceivedTicks.ItemsSource = null;
            SeriesDbKbReceivedLog.ItemsSource = null;

            SeriesRecoveryQueue.ItemsSource = null;
            XmXAxisRecoveryQueue.ItemsSource = null;
            XmXAxisRecoveryQueueTicks.ItemsSource = null;

            SeriesRedoneKBSec.ItemsSource = null;
            XmXAxisRedoneKBSec.ItemsSource = null;
            XmXAxisRedoneKBSecTicks.ItemsSource = null;
        }

        /// <summary>
        /// Binds the database charts to the database's replica figures. Each source is a copy, so
        /// every call shows the points collected so far; axes get 10% headroom, and at least 3.
        /// </summary>
        private void BindDbCharts(priteZaCommon.Model.Sql.SqlDb sqlDb)
        {
            BindDbChart(sqlDb.ListTransactionDelay, XmXAxisTransactionDelay, XmXAxisTransactionDelayTicks, XmYAxisTransactionDelay, SeriesTransactionDelay);
            BindDbChart(sqlDb.ListMirroredWriteTransactionsSec, XmXAxisMirroredWriteTransSec, XmXAxisMirroredWriteTransSecTicks, XmYAxisMirroredWriteTransSec, SeriesMirroredWriteTransSec);
            BindDbChart(sqlDb.ListLogSendQueueKb, XmXAxisLogSendQueue, XmXAxisLogSendQueueTicks, XmYAxisLogSendQueue, SeriesLogSendQueue);
            BindDbChart(sqlDb.ListLogKbReceivedSec, XmXAxisDbKbReceived, XmXAxisDbKbReceivedTicks, XmYAxisDbKbReceived, SeriesDbKbReceivedLog);
            BindDbChart(sqlDb.ListRecoveryQueueKb, XmXAxisRecoveryQueue, XmXAxisRecoveryQueueTicks, XmYAxisRecoveryQueue, SeriesRecoveryQueue);
            BindDbChart(sqlDb.ListRedoneKbSec, XmXAxisRedoneKBSec, XmXAxisRedoneKBSecTicks, XmYAxisRedoneKBSec, SeriesRedoneKBSec);

            // File bytes share the log bytes' chart and X axis.
            List<KeyValuePair<DateTime, double>> files;
            // The copy is taken under a lock on the source list, as in BindDbChart. The Y axis was
            // already scaled by the log series, so the file series can only raise it. For example,
            // a log max of 20 gives 22, then a file max of 50 gives 55, while a file max of 10
            // leaves 22.
            lock (sqlDb.ListFileKbReceivedSec)
                files = sqlDb.ListFileKbReceivedSec.ToList();
            SeriesDbKbReceivedFile.ItemsSource = files;
            if (files.Count > 0)
                XmYAxisDbKbReceived.MaximumValue = Math.Max(XmYAxisDbKbReceived.MaximumValue, files.Max(x => x.Value) * 1.1);
        }

        /// <summary>
        /// Snapshots the source with ToList while holding a lock on the list, then binds that
        /// snapshot to the X axis, the tick axis and the series. The Y axis runs from 0 to 110% of
        /// the largest value, never below 3. A max of 40 gives 44, a max of 2 gives 3, and an empty
        /// list gives 3.
        /// </summary>
        private static void BindDbChart(List<KeyValuePair<DateTime, double>> source, CategoryDateTimeXAxis xAxis, CategoryDateTimeXAxis ticks,
            NumericYAxis yAxis, Series series)
        {
            List<KeyValuePair<DateTime, double>> points;
            lock (source)
                points = source.ToList();
            xAxis.ItemsSource = points;
            ticks.ItemsSource = points;
            series.ItemsSource = points;
            yAxis.MinimumValue = 0;
            yAxis.MaximumValue = Math.Max(3, points.Count == 0 ? 0 : points.Max(x => x.Value) * 1.1);
        }

        /// <summary>
        /// Binds the database charts for the active database row by matching its name against the
        /// server's child SqlDb objects. When the active replica is local, it then shows the
        /// primary or secondary chart panel depending on the row.
        /// </summary>
        private void DatabaseClick()
        {
            try
            {   
                // A null DataContext is not checked here; it fails in the loop below and ends in
                // the catch.
                var VM = (AlwaysOnVM)DataContext;  
            
                var alwaysOnVmDb = (AlwaysOnDatabase)DataGridDatabases.ActiveItem;
                if (alwaysOnVmDb == null)
                {
                    return;
                }

                UnbindDatabaseCharts();

                // Every SqlDb with the matching name is bound in turn, so with duplicate names the
                // last one stays selected. With no match, _selectedAlwaysOnDatabase keeps the
                // previous database.
                foreach (priteZaCommon.Model.Sql.SqlDb sqlDb in VM.SqlServer.ChildSqlDbs)
                {
                    if (sqlDb.Name == alwaysOnVmDb.Name)
                    {
                        _selectedAlwaysOnDatabase = sqlDb;
                        BindDbCharts(sqlDb);
                    }
                }

                // Only the local-replica branch of ReplicaClick hides DatabaseChartsNAGrid. For a
                // remote replica, the primary and secondary panels are left as they are.
                if (DatabaseChartsNAGrid.Visibility != Visibility.Visible)
                {
                    if (alwaysOnVmDb.IsPrimaryReplica)
                    {
                        DatabaseSecondaryChartsGrid.Visibility = Visibility.Collapsed;
                        DatabasePrimaryChartsGrid.Visibility = Visibility.Visible;
                        PrimaryDbName.Text = alwaysOnVmDb.Name;
                    }
                    else
                    {
                        DatabaseSecondaryChartsGrid.Visibility = Visibility.Visible;
                        DatabasePrimaryChartsGrid.Visibility = Visibility.Collapsed;
                        SecondaryDbName.Text = alwaysOnVmDb.Name;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Error binding database charts for AlwaysOn");
            }
        }

        /// <summary>
        /// Unlike DatabaseClick, this does not bind charts. It clears them, records the matching
        /// SqlDb as the selection and attaches it to the treemap item, leaving the charts to be
        /// redrawn by the next SetYaxis pass.
        /// </summary>
        private void DatabaseTreeMapNodeClick(AlwaysOnDatabaseDt db)
        {
            try
            {
                if (db == null)
                {
                    return;
                }

                UnbindDatabaseCharts();

                foreach (priteZaCommon.Model.Sql.SqlDb sqlDb in Vm.SqlServer.ChildSqlDbs)
                {
                    if (sqlDb.Name == db.Name)
                    {
                        _selectedAlwaysOnDatabase = sqlDb;
                        db.SourceSqlDb = sqlDb;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Error binding database charts for AlwaysOn");
            }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
        }

        private void SetupDatabaseGraphs()
        {
        }

        /// <summary>
        /// Refresh handler for SqlServer.DataRefreshed, which UnbindControls removes. Hidden views
        /// skip the work; visible ones rebind and rescale the charts and re-share group health
        /// text.
        /// </summary>
        public void HandleRefresh(Object sender, EventArgs e)
        {
            if (IsVisible)
            {
                SetYaxis();
                UpdateGroupFromOtherServers(Vm.SelectedGroup);
            }
        }

        /// <summary>
        /// Queued with Dispatcher.BeginInvoke, so it runs later on the control's UI thread and
        /// callers return at once. Each pass marks the server's databases as needing HADR data,
        /// then rebinds and rescales the replica charts from SelectedReplicaCounters. Finally it
        /// rebinds the selected database's charts.
        /// </summary>
        public void SetYaxis()
        {
            // AO
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {                    
                    SetServerDbsToRequireHadrData();

                    var largest = 0d;
                    var listLargests = new List<double>();

                    var VM = (AlwaysOnVM)DataContext;
                    if (VM != null)
                    {
                        // Replica
                        if (SelectedReplicaCounters != null)
                        {
                            // Sources are set to null before being set again because the counter
                            // lists are the same instances each time, and assigning the same
                            // reference is not a property change.
                            XmXAxisReplicaSentReceived.ItemsSource = null;
                            XmXAxisReplicaSentReceivedTicks.ItemsSource = null;
                            SeriesReplicaReceived.ItemsSource = null;
                            SeriesReplicaSent.ItemsSource = null;

                            XmXAxisReplicaSentReceived.ItemsSource = SelectedReplicaCounters.ListBytesReceivedFromReplicaSec;
                            XmXAxisReplicaSentReceivedTicks.ItemsSource = SelectedReplicaCounters.ListBytesReceivedFromReplicaSec;
                            SeriesReplicaReceived.ItemsSource = SelectedReplicaCounters.ListBytesReceivedFromReplicaSec;
                            SeriesReplicaSent.ItemsSource = SelectedReplicaCounters.ListBytesSentToReplicaSec;

                            listLargests.Clear();
                            // The Y max is 110% of the larger of the received and sent maxima from
                            // Helper.GetLargest, with no floor on this chart. For example,
                            // received 1000 and sent 2000 give 2200.
                            listLargests.Add(Helper.GetLargest(SelectedReplicaCounters.ListBytesReceivedFromReplicaSec) * 1.1);
                            listLargests.Add(Helper.GetLargest(SelectedReplicaCounters.ListBytesSentToReplicaSec) * 1.1);
                            largest = listLargests.Max();
                            XmYAxisReplicaSentReceived.MaximumValue = largest;
                            XmYAxisReplicaSentReceived.MinimumValue = 0;

                            XmXAxisMessages.ItemsSource = null;
                            XmXAxisMessagesTicks.ItemsSource = null;
                            SeriesMessagesReceived.ItemsSource = null;
                            SeriesMessagesSent.ItemsSource = null;

                            XmXAxisMessages.ItemsSource = SelectedReplicaCounters.ListReceivesFromReplicaSec;
                            XmXAxisMessagesTicks.ItemsSource = SelectedReplicaCounters.ListReceivesFromReplicaSec;
                            SeriesMessagesReceived.ItemsSource = SelectedReplicaCounters.ListReceivesFromReplicaSec;
                            SeriesMessagesSent.ItemsSource = SelectedReplicaCounters.ListSendsToReplicaSec;

                            XmXAxisFlowControl.ItemsSource = null;
                            XmXAxisFlowControlTicks.ItemsSource = null;
                            SeriesFlowControlMs.ItemsSource = null;

                            XmXAxisFlowControl.ItemsSource = SelectedReplicaCounters.ListFlowControlTimeMsSec;
                            XmXAxisFlowControlTicks.ItemsSource = SelectedReplicaCounters.ListFlowControlTimeMsSec;
                            SeriesFlowControlMs.ItemsSource = SelectedReplicaCounters.ListFlowControlTimeMsSec;
                            
                            listLargests.Clear();
                            listLargests.Add(Helper.GetLargest(SelectedReplicaCounters.ListReceivesFromReplicaSec) * 1.1);
                            listLargests.Add(Helper.GetLargest(SelectedReplicaCounters.ListSendsToReplicaSec) * 1.1);
                            largest = listLargests.Max();
                            // The message and flow-control axes are floored at 3. For example,
                            // maxima of 2 and 1 give 2.2, which is raised to 3.
                            if (largest < 3)
                            {
                                largest = 3;
                            }
                            XmYAxisMessages.MaximumValue = largest;
                            XmYAxisMessages.MinimumValue = 0;

                            listLargests.Clear();
                            listLargests.Add(Helper.GetLargest(SelectedReplicaCounters.ListFlowControlTimeMsSec) * 1.1);
                            largest = listLargests.Max();
                            if (largest < 3)
                            {
                                largest = 3;
                            }
                            XmYAxisFlowControl.MaximumValue = largest;
                            XmYAxisFlowControl.MinimumValue = 0;                        
                        }

                        // Database graphs
                        XmYAxisTransactionDelay.MinimumValue = 0;
                        // Only minimums are set for the database axes here; BindDbCharts below
                        // sets their maximums.
                        XmYAxisMirroredWriteTransSec.MinimumValue = 0;
                        XmYAxisLogSendQueue.MinimumValue = 0;
                        XmYAxisDbKbReceived.MinimumValue = 0;
                        XmYAxisRecoveryQueue.MinimumValue = 0;
                        XmYAxisRedoneKBSec.MinimumValue = 0;
                        listLargests.Clear();
                    }

                    // Database charts are rebound even when no VM is bound, as long as a database
                    // was selected earlier.
                    if (_selectedAlwaysOnDatabase == null)
                    {
                        return;
                    }

                    BindDbCharts(_selectedAlwaysOnDatabase);
                }
                catch (Exception e)
                {
                    // Only the exception's message is logged here, unlike the other handlers in
                    // this class, which log the exception itself.
                    logger.Error(e.Message);
                }
            }));
        }
                
        /// <summary>
        /// Switches the main window to the Alerts view for this server. For each SqlAlertsVM child
        /// of the server, it deselects this VM and selects the alert VM. It then binds the shared
        /// Alerts control and opens its configure tab with the Always On start-failure trigger
        /// selected.
        /// </summary>
        private void AlertsButton_Click(object sender, RoutedEventArgs e)
        {
            var VM = (AlwaysOnVM)this.DataContext;
            if (VM == null)
            {
                return;
            }

            try
            {
                foreach (TreeViewItemVM vm in VM.SqlServerVm.Children)
                {
                    if (vm is SqlAlertsVM)
                    {
                        var alert = (SqlAlertsVM)vm;

                        VM.IsSelected = false;
                        alert.IsSelected = true;
                        
                        // The Alerts control is created and added to the main window only once,
                        // then reused on later clicks.
                        if (App.Mw.Alerts1 == null)
                        {
                            App.Mw.Alerts1 = new quateRo.View.Alerts.Alerts();
                            App.Mw.AddControlToMainWindow(App.Mw.Alerts1);
                        }

                        App.Mw.Alerts1.BindAlerterVm(alert);
                        App.Mw.HideDashboards(null);
                        App.Mw.Alerts1.Visibility = Visibility.Visible;
                        App.Mw.Alerts1.TabConfigureAlerts.IsSelected = true;
                        App.Mw.Alerts1.SelectTrigger("Availability", "Always On Failed To Start");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error opening alerts for AlwaysOn");
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            SetData();
        }

        /// <summary>
        /// Restores saved column layouts for the databases and groups grids at most once per
        /// instance, and only when the PersistGridUi setting is on. The flag is set before loading,
        /// so a load that throws is not retried.
        /// </summary>
        public void LoadUi()
        {
            if (_persistedLayoutLoaded || !quateRo.Properties.Settings.Default.PersistGridUi)
            {
                return;
            }

            _persistedLayoutLoaded = true;
            App.LoadDataGridSettings(DataGridDatabases, "alwayson-databases");
            App.LoadDataGridSettings(DataGridGroups, "alwayson-groups");
        }

        /// <summary>
        /// Saves under the same keys LoadUi reads, whatever the PersistGridUi setting is.
        /// </summary>
        internal void PersistUi()
        {
            App.SaveDataGridSettings(DataGridDatabases, "alwayson-databases");
            App.SaveDataGridSettings(DataGridGroups, "alwayson-groups");
        }

        /// <summary>
        /// Selects the server VM that owns this view.
        /// </summary>
        private void DisplayNameText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var vm = (AlwaysOnVM)this.DataContext;
            if (vm != null)
            {
                var vmHost = vm.SqlServerVm;
                vmHost.IsSelected = true;
            }
        }

        /// <summary>
        /// Only an AlwaysOnVM replaces Vm; a null or other context leaves Vm as it was.
        /// </summary>
        private void miniDBAUserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is AlwaysOnVM)
            {
                Vm = (AlwaysOnVM)e.NewValue;
            }
        }

        /// <summary>
        /// Nodes whose DataContext is not an AlwaysOnDatabaseDt are ignored.
        /// </summary>
        private void AoGroupsTreemap_NodeMouseLeftButtonUp(object sender, TreemapNodeClickEventArgs e)
        {
            var aoDb = e.Node.DataContext as AlwaysOnDatabaseDt;
            if (aoDb != null)
            {
                DatabaseTreeMapNodeClick(aoDb);
            }
        }

        /// <summary>
        /// Hovering over a database node selects it just as a click does, so moving the mouse
        /// across the treemap changes which database the next SetYaxis pass charts.
        /// </summary>
        private void AoGroupsTreemap_NodeMouseMove(object sender, TreemapNodeMouseEventArgs e)
        {
            var aoDb = e.Node.DataContext as AlwaysOnDatabaseDt;
            if (aoDb != null)
            {
                DatabaseTreeMapNodeClick(aoDb);
            }
        }

        private void DatabaseTreeNodeTooltip_Opening(object sender, ToolTipEventArgs e)
        {
            Debug.WriteLine("DatabaseTreeNodeTooltip_Opening");
        }

        private void DB_Dashboard_Click(object sender, EventArgs e)
        {
            if (_selectedAlwaysOnDatabase == null)
            {
                return;
            }

            Debug.WriteLine("view db");
        }
    }
}
