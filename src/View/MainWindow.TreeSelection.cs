/*
 * Routes a selection in the database explorer tree to the panel that displays it. The handler
 * takes the selected item, ignores empty selections and repeats of the current item, resets every
 * dashboard, and then dispatches on the item's runtime type name. In Lite mode without the
 * service, only a short list of server and health-check types is honored; otherwise a large switch
 * covers SQL Server, Azure, Postgres, MySQL and MariaDB nodes. Most cases build their panel
 * control once, add it to the main window, and reuse it afterwards, swapping its DataContext, grid
 * sources and refresh handlers when a different view model arrives. Exceptions from any case are
 * logged and queued, and the cursor returns to the arrow when dispatch ends.
 */
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.Input;
using FontAwesome.WPF;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Editors;
using Infragistics.Windows.Menus;
using Infragistics.Windows.OutlookBar;
using Infragistics.Windows.Themes;
using Microsoft.Win32;
using priteZaCommon;
using priteZaCommon.Vm;
using quateRo.ViewModel;
using quateRo.ViewModel.Azure;
using quateRo.ViewModel.Azure.AzureDbActivity;
using quateRo.ViewModel.Azure.AzureDbQueries;
using quateRo.ViewModel.MariaDb;
using quateRo.ViewModel.MySql;
using quateRo.ViewModel.Pg;
using quateRo.ViewModel.Sql;
using NLog;

namespace quateRo.View;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : INotifyPropertyChanged
{
    /// <summary>
    /// This is an async void event handler, so awaits inside the try resume on the UI thread and
    /// any exception they raise lands in the catch below. The early returns that come before the
    /// try leave the cursor untouched, because the finally block that resets it only covers the
    /// dispatch.
    /// </summary>
    private async void TreeViewDbExplorer_OnSelectedItemChanged(object sender, SelectionChangedEventArgs e)
    {
        var selectedItem = GetFirstTreeviewSelectedItem();

        // A null item leaves every panel and field exactly as it was, since nothing has been reset
        // yet at this point.
        if (selectedItem == null)
        {
            return;
        }

        // When clicking same one multiple times, we need to force a new screen wiring up
        if (selectedItem == _currentTreeViewDataItem)
        {
            // Reselecting an EnterpriseVm shows its dashboard here and then continues through the
            // rest of the handler, so the unbind and hide steps run and the switch may show it
            // again. Any other repeated item stops here, so its panel keeps its state and no
            // refresh is triggered.
            if (selectedItem is EnterpriseVm)
            {
                // Only needed for Enterprise because it's the only time we re-log into the service
                ShowEnterpriseDashboard();
            }
            else
            {
                return;
            }
        }

        // The item is recorded before the header check, so a second click on a group header hits
        // the repeat test above. A selection that is not a TreeViewItemVM stores null, which no
        // later repeat test can match.
        _currentTreeViewDataItem = selectedItem as TreeViewItemVM;

        // Do nothing but expand children
        if (selectedItem is ServerGroupHeaderVM)
        {
            // Group headers only expand. Returning here keeps whatever panel is visible, because
            // none of the unbind or hide calls below have run yet.
            return;
        }

        // Every path from here, including the early returns in the Lite branch, passes through the
        // finally block that restores the arrow cursor.
        try
        {
            // The reset runs in this order before any case: view models are flagged as unbound,
            // dashboards are unbound, then dashboards are hidden. Each case therefore starts from
            // a blank surface, which is why many cases below make their own panel visible without
            // calling HideDashboards first.
            FlagAllDbVmsAsUnbound();

            UnbindDashboards();
            HideDashboards();

            /***********************************************************************
             *  If we are in Lite, don't show SQL server / Db features
             ***********************************************************************/
            if (CheckIsLiteNoService())
            {
                // This branch handles Lite mode without the service. Dispatch compares the runtime
                // type's short name, so only an exact type listed here is bound, and a subclass
                // with another name falls to default. For example, a MySqlServerVmDt node binds
                // the MySQL server dashboard and returns, while a TablesVM node reaches default.
                switch (selectedItem!.GetType().Name)
                {
                    case nameof(PgServerVmDt):
                        BindPgServerVmToDashboard((PgServerVmDt)selectedItem);
                        return;
                    case nameof(DesktopAzureServerVM):
                        BindAzureServerVmToDashboard((DesktopAzureServerVM)selectedItem);
                        return;
                    case nameof(MySqlServerVmDt):
                        BindMySqlServerVmToDashboard((MySqlServerVmDt)selectedItem);
                        return;
                    case nameof(MariaDbServerVmDt):
                        BindMariaDbServerVmToDashboard((MariaDbServerVmDt)selectedItem);
                        return;
                    case nameof(SqlServerHealthCheckVM):
                        BindSqlServerHealthCheckVMToDashboard((SqlServerHealthCheckVM)selectedItem);
                        return;
                    case nameof(AzureDbHealthCheckVMDt):
                        BindAzureDbHealthCheckVMToDashboard((AzureDbHealthCheckVMDt)selectedItem);
                        return;
                    case nameof(SqlDbHealthCheckVM):
                        BindSqlDbHealthCheckVMToDashboard((SqlDbHealthCheckVM)selectedItem);
                        return;
                    case nameof(EnterpriseVm):
                        ShowEnterpriseDashboard();
                        return;
                    case nameof(SqlServerVMDt):
                        // SqlServerVMDt is the only Lite case that awaits its binding. It breaks
                        // out of the switch and then leaves through the return after it, with the
                        // same effect as the other cases.
                        await BindSqlServerVmToDashboard((SqlServerVMDt)selectedItem);
                        break;
                    default:
                        // Unlisted node types show nothing in Lite mode. The alert appears only
                        // when the app is not connected to the service, and either way the handler
                        // stops with all dashboards hidden.
                        if (!App.IsConnectedToPriteZaService)
                        {
                            ShowLiteAlert();
                        }
                        return;
                }

                return;
            }



            // Full dispatch, matched on the runtime type name as in the Lite branch. There is no
            // default case, so a type without an entry here ends the handler with every dashboard
            // still hidden from the reset above.
            switch (selectedItem!.GetType().Name)
            {
                case nameof(EnterpriseVm):
                    // The enterprise dashboard is shown only when CheckIsLiteNoService(true)
                    // returns false and Enterprise1 already exists. This case never creates
                    // Enterprise1, so otherwise the hidden state stays.
                    if (!CheckIsLiteNoService(true) && Enterprise1 != null)
                    {
                        ShowEnterpriseDashboard();
                    }
                    break;
                case nameof(ServerGroupVM):

                    // A feature-use entry keyed by the type name is recorded each time a server
                    // group is opened.
                    App.AddFeatureUse(nameof(ServerGroupVM));
                    // Most cases follow this lazy pattern. The panel field stays null until first
                    // use, is then built and added to the main window once, and is reused for
                    // every later selection of the same kind.
                    if (ServerGroupSummary1 == null)
                    {
                        ServerGroupSummary1 = new ServerGroupSummary();
                        AddControlToMainWindow(ServerGroupSummary1);
                    }

                    // The enterprise view model is refreshed and awaited first, then the summary's
                    // own refresh. Only after both does the grid get ListEnterpriseInstances as
                    // its source.
                    await EnvVm.EntVm.Refresh();

                    var serverGroup = (ServerGroupVM)selectedItem;
                    ServerGroupSummary1.DataContext = serverGroup;
                    await ServerGroupSummary1.Refresh();
                    ServerGroupSummary1.DataGridAllInstances.ItemsSource = serverGroup.ListEnterpriseInstances;
                    // HideDashboards runs again after the awaits, immediately before this panel
                    // becomes visible.
                    HideDashboards();
                    ServerGroupSummary1.Visibility = Visibility.Visible;
                    break;
                case nameof(SqlServerVMDt):
                    // The property pattern is false when App.Mw is null or not yet loaded.
                    // Selections made before the window loads are not counted as feature use, but
                    // they still bind the dashboard.
                    if (App.Mw is { IsLoaded: true })
                    {
                        App.AddFeatureUse("SqlServerDash");
                    }

                    await BindSqlServerVmToDashboard((SqlServerVMDt)selectedItem);
                    break;
                case nameof(PgServerVmDt):
                    BindPgServerVmToDashboard((PgServerVmDt)selectedItem);
                    break;
                case nameof(MySqlServerVmDt):
                    BindMySqlServerVmToDashboard((MySqlServerVmDt)selectedItem);
                    break;
                case nameof(MariaDbServerVmDt):
                    BindMariaDbServerVmToDashboard((MariaDbServerVmDt)selectedItem);
                    break;
                case nameof(MySqlDbSummaryVmDt):
                    App.AddFeatureUse("MySql Db Summary");
                    if (MySqlDbSummary1 == null)
                    {
                        MySqlDbSummary1 = new MySql.MySqlDbSummary();
                        AddControlToMainWindow(MySqlDbSummary1);
                    }

                    // The MySQL summary panel takes the node as its DataContext with no further
                    // binding or refresh in this handler.
                    MySqlDbSummary1.DataContext = (MySqlDbSummaryVmDt)selectedItem;
                    HideDashboards();
                    MySqlDbSummary1.Visibility = Visibility.Visible;
                    break;
                case nameof(MySqlServerQueryAnalysisVmDt):
                    App.AddFeatureUse("MySql Queries");
                    if (MySqlQueries1 == null)
                    {
                        MySqlQueries1 = new MySql.MySqlQueries();
                        AddControlToMainWindow(MySqlQueries1);
                    }

                    var mySqlDb = (MySqlServerQueryAnalysisVmDt)selectedItem;
                    MySqlQueries1.DataContext = mySqlDb;
                    HideDashboards();
                    MySqlQueries1.Visibility = Visibility.Visible;
                    // The panel is shown before the analysis runs, so it appears at once and fills
                    // in when RefreshAnalysis completes. HasRefreshed limits that analysis to the
                    // first visit of each view model; later visits show the existing results
                    // without awaiting anything.
                    if (!mySqlDb.HasRefreshed)
                    {
                        await mySqlDb.RefreshAnalysis();
                    }

                    break;
                case nameof(MySqlInnoDbVmDt):
                    App.AddFeatureUse("MySql InnoDbVmDt");
                    if (MySqlInnoDb1 == null)
                    {
                        MySqlInnoDb1 = new MySql.MySqlInnoDb();
                        AddControlToMainWindow(MySqlInnoDb1);
                    }

                    // In this case the panel is made visible before its DataContext is assigned.
                    // The MySQL and Postgres deadlock cases follow the same order.
                    HideDashboards();
                    MySqlInnoDb1.Visibility = Visibility.Visible;
                    MySqlInnoDb1.DataContext = (MySqlInnoDbVmDt)selectedItem;
                    break;
                case nameof(MySqlDeadlocksVmDt):
                    App.AddFeatureUse("MySql DeadlocksVmDt");
                    if (MySqlDeadlocks1 == null)
                    {
                        MySqlDeadlocks1 = new MySql.MySqlDeadlocks();
                        AddControlToMainWindow(MySqlDeadlocks1);
                    }

                    HideDashboards();
                    MySqlDeadlocks1.Visibility = Visibility.Visible;
                    MySqlDeadlocks1.DataContext = (MySqlDeadlocksVmDt)selectedItem;
                    break;
                // These MySQL nodes are bound by dedicated helpers. Several of those helpers, such
                // as BindDrivesVmToDashboard, BindHealthCheckVMToDashboard and BindAlerts, are
                // also called from the Postgres and Azure cases with their own view model types.
                case nameof(MySqlServerIoVmDt):
                    BindMySqlServerIoVmToDashboard((MySqlServerIoVmDt)selectedItem);
                    break;
                case nameof(MySqlDrivesVmDt):
                    BindDrivesVmToDashboard((MySqlDrivesVmDt)selectedItem);
                    break;
                case nameof(MySqlServerMemoryVmDt):
                    BindMySqlServerMemoryVmToDashboard((MySqlServerMemoryVmDt)selectedItem);
                    break;
                case nameof(MySqlServerActivityVmDt):
                    BindMySqlActivityToDashboard((MySqlServerActivityVmDt)selectedItem);
                    break;
                case nameof(MySqlServerHealthCheckVmDt):
                    BindHealthCheckVMToDashboard((MySqlServerHealthCheckVmDt)selectedItem);
                    break;
                case nameof(MySqlServerAlertsVmDt):
                    BindAlerts((MySqlServerAlertsVmDt)selectedItem);
                    break;
                case nameof(PgDbVmDt):
                    App.AddFeatureUse(nameof(PgDbVmDt));
                    if (PgDb1 == null)
                    {
                        // The Postgres database panel is built once here and then reused for every
                        // Postgres database node.
                        PgDb1 = new Pg.PgDb();
                        AddControlToMainWindow(PgDb1);
                    }

                    var postgresDb = (PgDbVmDt)selectedItem;
                    PgDb1.DataContext = postgresDb;
                    HideDashboards();
                    PgDb1.Visibility = Visibility.Visible;

                    // Removing the handler before adding it keeps exactly one HandleDbRefresh
                    // subscription on the parent server. Reselecting the same database three times
                    // still leaves a single handler, because each visit removes the one the
                    // previous visit added.
                    postgresDb.ParentServerVM.DataRefreshed -= PgDb1.HandleDbRefresh;
                    postgresDb.ParentServerVM.DataRefreshed += PgDb1.HandleDbRefresh;
                    break;
                case nameof(PgServerIoVmDt):
                    BindPgServerIoVmToDashboard((PgServerIoVmDt)selectedItem);
                    break;
                case nameof(PgDbSummaryVmDt):
                    App.AddFeatureUse("Postgres Db Summary");

                    if (PgDbSummary1 == null)
                    {
                        PgDbSummary1 = new Pg.PgDbSummary();
                        AddControlToMainWindow(PgDbSummary1);
                    }

                    PgDbSummary1.DataContext = (PgDbSummaryVmDt)selectedItem;
                    HideDashboards();
                    PgDbSummary1.Visibility = Visibility.Visible;
                    break;
                // The server IO, drives, CPU, memory and SQL activity panels are shown by helpers
                // that take no argument, so selectedItem is not passed to them.
                case nameof(SqlServerIOVM):
                    await ShowServerIo();
                    break;
                case nameof(DrivesVM):
                    await ShowServerDrives();
                    break;
                case nameof(SqlServerLogicalDriveVM):
                case nameof(SqlServerPhysicalDriveVM):
                    // Logical and physical drive nodes share one display path, cast to
                    // TreeViewItemVM before being passed on.
                    ShowDrive((TreeViewItemVM)selectedItem);
                    break;
                case nameof(SqlLoginPermissionsVM):
                    App.AddFeatureUse(nameof(SqlLoginPermissionsVM));
                    if (SqlLoginPermissions1 == null)
                    {
                        SqlLoginPermissions1 = new Sql.SqlLoginPermissions();
                        AddControlToMainWindow(SqlLoginPermissions1);
                    }

                    SqlLoginPermissions1.DataContext = (SqlLoginPermissionsVM)selectedItem;
                    HideDashboards();
                    SqlLoginPermissions1.Visibility = Visibility.Visible;
                    break;
                case nameof(SqlServerCpuVM):
                    ShowCpu();
                    break;
                case nameof(SqlServerMemoryVM):
                    ShowServerMemory();
                    break;
                case nameof(SqlQueriesVM):
                    App.AddFeatureUse("SqlQueries");
                    if (SqlQueries1 == null)
                    {
                        SqlQueries1 = new Sql.SqlQueries();
                        AddControlToMainWindow(SqlQueries1);
                    }

                    var sqlServerQueries = (SqlQueriesVM)selectedItem;
                    // While query-node selection is disabled, moving to any node other than
                    // _currentlySelectedQueryNode is refused. The new node is deselected and the
                    // case breaks without rebinding, so the panel keeps its previous DataContext.
                    // Reselecting the current node passes through.
                    if (_disableQueryNodeSelection && !_currentlySelectedQueryNode.Equals(sqlServerQueries))
                    {
                        //node was cancelled, do not actually move to it
                        sqlServerQueries.IsSelected = false;
                        break;
                    }

                    SqlQueries1.DataContext = sqlServerQueries;
                    // The title text comes from the owning server's Name, not from the node
                    // itself.
                    SqlQueries1.Title.Text = sqlServerQueries.SqlServerVm.Name;
                    // Each grid source is cleared before being set, so the grid rebinds even when
                    // the new list is the same instance it already held. WPF raises no change when
                    // a dependency property is assigned a value equal to the one it has.
                    SqlQueries1.DataGridSlowest.ItemsSource = null;
                    SqlQueries1.DataGridSlowest.ItemsSource = sqlServerQueries.SqlQueries.ListSlowQueries;
                    SqlQueries1.DataGridRecent.ItemsSource = null;
                    SqlQueries1.DataGridRecent.ItemsSource = sqlServerQueries.SqlQueries.ListRecentQueries;
                    SqlQueries1.DataGridExpensiveCpu.ItemsSource = null;
                    SqlQueries1.DataGridExpensiveCpu.ItemsSource = sqlServerQueries.SqlQueries.ListCpuQueries;
                    SqlQueries1.DataGridExpensiveReads.ItemsSource = null;
                    SqlQueries1.DataGridExpensiveReads.ItemsSource = sqlServerQueries.SqlQueries.ListReadsQueries;
                    // Refresh(false) runs after all four grids are bound. The panel is then made
                    // visible, and LoadUi runs last.
                    SqlQueries1.Refresh(false);

                    HideDashboards();
                    SqlQueries1.Visibility = Visibility.Visible;
                    SqlQueries1.LoadUi();
                    break;
                case nameof(SqlDbQueryStoreVM):
                    App.AddFeatureUse("SqlDbQueryStore");
                    if (SqlDbQueryStore1 == null)
                    {
                        SqlDbQueryStore1 = new Sql.SqlDbQueryStore();
                        AddControlToMainWindow(SqlDbQueryStore1);
                    }

                    HideDashboards();
                    // One SqlDbQueryStore panel serves the database, server and Azure query store
                    // nodes. Its visibility is not set in these cases; SetActiveUi receives the
                    // node, and only the server overload's result is awaited.
                    SqlDbQueryStore1.SetActiveUi((SqlDbQueryStoreVM)selectedItem);
                    break;
                case nameof(SqlServerQueryStoreVM):
                    App.AddFeatureUse("SqlServerQueryStore");
                    if (SqlDbQueryStore1 == null)
                    {
                        SqlDbQueryStore1 = new Sql.SqlDbQueryStore();
                        AddControlToMainWindow(SqlDbQueryStore1);
                    }

                    HideDashboards();


                    // This overload is awaited, so anything it throws is caught by this handler.
                    await SqlDbQueryStore1.SetActiveUi((SqlServerQueryStoreVM)selectedItem);
                    break;
                case nameof(SqlDbIndexesVM):
                    App.AddFeatureUse("SqlDbIndexes");
                    if (Indexes1 == null)
                    {
                        Indexes1 = new Sql.Indexes();
                        // The total-usage tab is selected only when the panel is first built.
                        // Later selections keep whichever tab was left open.
                        Indexes1.tabTotalUsage.IsSelected = true;
                        AddControlToMainWindow(Indexes1);
                    }

                    var db = (SqlDbIndexesVM)selectedItem;
                    // This guard follows the same rule as the query nodes, using the index flag
                    // and _currentlySelectedIndexNode. A refused node is deselected and nothing is
                    // rebound.
                    if (_disableIndexNodeSelection && !_currentlySelectedIndexNode.Equals(db))
                    {
                        //node was cancelled, do not actually move to it
                        db.IsSelected = false;
                        break;
                    }

                    Indexes1.Visibility = Visibility.Visible;
                    Indexes1.DataContext = db;
                    // SetUi and then LoadUi run on every visit, after the new DataContext is in
                    // place.
                    Indexes1.SetUi();
                    Indexes1.LoadUi();

                    break;
                case nameof(SqlDbMemoryVM):
                    App.AddFeatureUse("DbMemory");
                    if (SqlDbMemory1 == null)
                    {
                        SqlDbMemory1 = new Sql.SqlDbMemory();
                        AddControlToMainWindow(SqlDbMemory1);
                    }

                    var sqlDbMemory = (SqlDbMemoryVM)selectedItem;
                    // Rebinding is skipped when the same memory view model is selected again, so a
                    // revisit keeps the current grid and treemap. RefreshData runs only for a view
                    // model that has never refreshed.
                    if (SqlDbMemory1.DataContext != sqlDbMemory)
                    {
                        SqlDbMemory1.DataContext = sqlDbMemory;
                        if (!sqlDbMemory.HasRefreshed)
                        {
                            SqlDbMemory1.RefreshData();
                        }

                        SqlDbMemory1.DbMemBuffersTreemap.DataContext = null;

                        SqlDbMemory1.DataContext = sqlDbMemory;
                        SqlDbMemory1.dataGridDbMemBuffers.ItemsSource = null;
                        // The grid and the treemap both take BuffersList as their source. The
                        // grid's source is cleared first so it rebinds.
                        SqlDbMemory1.dataGridDbMemBuffers.ItemsSource = sqlDbMemory.BuffersList;
                        SqlDbMemory1.DbMemBuffersTreemap.ItemsSource = sqlDbMemory.BuffersList;
                    }

                    SqlDbMemory1.Visibility = Visibility.Visible;
                    SqlDbMemory1.LoadUi();
                    break;
                case nameof(SqlDbSummaryVM):
                    App.AddFeatureUse("Databases");

                    // Database summaries are bound by an awaited helper, so its exceptions reach
                    // the catch below.
                    await BindDbSummaryToVm((SqlDbSummaryVM)selectedItem);
                    break;
                case nameof(TranLogVM):
                    App.AddFeatureUse("TranLog");
                    if (TranLog1 == null)
                    {
                        TranLog1 = new Sql.TranLog();
                        AddControlToMainWindow(TranLog1);
                    }

                    var tranLog = (TranLogVM)selectedItem;
                    // Opening the transaction log turns on drive counters for the parent server
                    // locally. When the app is connected, the service is also told to set the flag
                    // for that server name. Nothing in this handler turns the flag back off.
                    tranLog.SqlDb.ParentSqlServer.IncludeDriveCounters = true;
                    if (App.IsConnectedToPriteZaService)
                    {
                        App.PriteZaServerProxy.Service.SetFlagIncludeDriveCounters(
                            tranLog.SqlDb.ParentSqlServer.Name, true);
                    }

                    // Events are rewired only when the view model changes. The previous
                    // TranLogVM's database loses HandleDbRefresh, the new database gains it, and
                    // the grid is pointed at the new entries, so reselecting the same node adds no
                    // second handler.
                    if (TranLog1.DataContext != tranLog)
                    {
                        if (TranLog1.DataContext is not EnterpriseVm or EnvironmentVM &&
                            TranLog1.DataContext is TranLogVM { SqlDb: not null } vm)
                        {
                            vm.SqlDb.DataRefreshed -= TranLog1.HandleDbRefresh;
                        }

                        // New sql db, hook up events
                        tranLog.SqlDb.DataRefreshed += TranLog1.HandleDbRefresh;
                        TranLog1.DataContext = tranLog;
                        // Log contents are loaded only the first time this view model is shown.
                        // Later visits bind the list it already holds.
                        if (!tranLog.HasLogContentsRefreshed)
                        {
                            TranLog1.RefreshData();
                        }

                        TranLog1.dataGridTranLog.ItemsSource = null;
                        TranLog1.dataGridTranLog.ItemsSource = tranLog.ListTranLogEntries;
                    }

                    TranLog1.Visibility = Visibility.Visible;
                    TranLog1.LoadUi();
                    TranLog1.UpdateGraphs();

                    // The health-check flag lives on the panel, not on the view model. Whether
                    // checks run depends on the panel's history rather than on which database is
                    // selected.
                    if (!TranLog1.HasRunHealthchecks)
                    {
                        await TranLog1.RefreshHealthchecks();
                    }

                    break;
                case nameof(ErrorLogVM):
                    App.AddFeatureUse("Errors");
                    if (ErrorLog1 == null)
                    {
                        ErrorLog1 = new Sql.ErrorLog();
                        AddControlToMainWindow(ErrorLog1);
                    }

                    var errorlog = (ErrorLogVM)selectedItem;
                    // The grid source changes only with the view model, while SetUi and LoadUi run
                    // on every visit.
                    if (ErrorLog1.DataContext != errorlog)
                    {
                        ErrorLog1.DataContext = errorlog;

                        ErrorLog1.dataGridErrorLog.ItemsSource = null;
                        ErrorLog1.dataGridErrorLog.ItemsSource = errorlog.ErrorLogData.Errors;
                    }

                    ErrorLog1.Visibility = Visibility.Visible;
                    ErrorLog1.SetUi();
                    ErrorLog1.LoadUi();
                    break;
                case nameof(SsrsVM):
                    App.AddFeatureUse("Ssrs");
                    if (Ssrs1 == null)
                    {
                        Ssrs1 = new Sql.Ssrs();
                        AddControlToMainWindow(Ssrs1);
                    }

                    var ssrs = (SsrsVM)selectedItem;
                    if (Ssrs1.DataContext != ssrs)
                    {
                        Ssrs1.DataContext = ssrs;
                        // A view model that already holds executions is rebound straight to
                        // SsrsExecutionList. Otherwise RefreshData loads them, and the grid source
                        // is not set here.
                        if (!ssrs.Ssrs.HasRefreshedExecutions)
                        {
                            Ssrs1.RefreshData();
                        }
                        else
                        {
                            Ssrs1.dataGridSsrsExecutions.ItemsSource = null;
                            Ssrs1.dataGridSsrsExecutions.ItemsSource = ssrs.Ssrs.SsrsExecutionList;
                        }
                    }

                    Ssrs1.Visibility = Visibility.Visible;
                    break;
                case nameof(SqlDbVM):
                    App.AddFeatureUse("SqlDbDash");
                    // The database dashboard is bound by a helper after the usage entry is
                    // recorded.
                    BindSqlDbVmToDashboard((SqlDbVM)selectedItem);
                    break;
                case nameof(TablesVM):
                    App.AddFeatureUse("Tables");
                    if (Tables1 == null)
                    {
                        Tables1 = new Sql.Tables { DataContext = null };
                        AddControlToMainWindow(Tables1);
                    }

                    var tablesvm = (TablesVM)selectedItem;
                    // This is the same disable guard as the query and index nodes, here against
                    // _currentlySelectedTableNode.
                    if (_disableTableNodeSelection && !_currentlySelectedTableNode.Equals(tablesvm))
                    {
                        //node was cancelled, do not actually move to it
                        tablesvm.IsSelected = false;
                        break;
                    }

                    // The DataContext is cleared before being assigned, so bindings re-evaluate
                    // even when tablesvm is already the context. Refresh runs only for a view
                    // model not yet refreshed.
                    Tables1.DataContext = null;
                    Tables1.DataContext = tablesvm;
                    if (!tablesvm.HasRefreshed)
                    {
                        Tables1.Refresh();
                    }

                    Tables1.DataContext = tablesvm;
                    // The treemap and the grid both read TableList. The radio buttons are reset so
                    // that every visit opens on the grid view with the chart option off.
                    Tables1.TablesTreemap.ItemsSource = tablesvm.Tables.TableList;
                    Tables1.dataGridTables.ItemsSource = tablesvm.Tables.TableList;
                    Tables1.Visibility = Visibility.Visible;
                    Tables1.LoadUi();
                    Tables1.DataContext = tablesvm;
                    Tables1.RadioButtonTablesGrid.IsChecked = true;
                    Tables1.RadioButtonTablesChart.IsChecked = false;
                    break;
                case nameof(FilesVM):
                    App.AddFeatureUse("Files");
                    var filesVm = (FilesVM)selectedItem;
                    // Files are bound by an awaited helper, so its failures are logged by the
                    // catch below.
                    await BindFilesVmToDashboard(filesVm);
                    break;
                case nameof(SqlDbQueriesVM):
                    App.AddFeatureUse("DbPlanStats");
                    if (SqlDbQueries1 == null)
                    {
                        SqlDbQueries1 = new Sql.SqlDbQueries();
                        AddControlToMainWindow(SqlDbQueries1);
                    }

                    var sqlDbQueries = (SqlDbQueriesVM)selectedItem;
                    // Database query nodes share the query disable flag with server query nodes,
                    // but they compare against _currentlySelectedDbQueryNode.
                    if (_disableQueryNodeSelection && !_currentlySelectedDbQueryNode.Equals(sqlDbQueries))
                    {
                        //node was cancelled, do not actually move to it
                        sqlDbQueries.IsSelected = false;
                        break;
                    }

                    SqlDbQueries1.DataContext = sqlDbQueries;

                    // As with the server queries panel, each source is cleared and reassigned, and
                    // then Refresh(false) and LoadUi run. This case sets no title and does not
                    // call HideDashboards.
                    SqlDbQueries1.DataGridSlowest.ItemsSource = null;
                    SqlDbQueries1.DataGridSlowest.ItemsSource = sqlDbQueries.SqlQueries.ListSlowQueries;
                    SqlDbQueries1.DataGridRecent.ItemsSource = null;
                    SqlDbQueries1.DataGridRecent.ItemsSource = sqlDbQueries.SqlQueries.ListRecentQueries;
                    SqlDbQueries1.DataGridExpensiveCpu.ItemsSource = null;
                    SqlDbQueries1.DataGridExpensiveCpu.ItemsSource = sqlDbQueries.SqlQueries.ListCpuQueries;
                    SqlDbQueries1.DataGridExpensiveReads.ItemsSource = null;
                    SqlDbQueries1.DataGridExpensiveReads.ItemsSource = sqlDbQueries.SqlQueries.ListReadsQueries;
                    SqlDbQueries1.Refresh(false);
                    SqlDbQueries1.Visibility = Visibility.Visible;
                    SqlDbQueries1.LoadUi();
                    break;
                case nameof(SqlServerActivityVM):
                    ShowSqlActivity();
                    break;
                case nameof(PgServerActivityVmDt):
                    // Postgres activity and health-check nodes are handed to binding helpers, the
                    // health check through the same helper used for MySQL.
                    BindPgActivityToDashboard((PgServerActivityVmDt)selectedItem);
                    break;
                case nameof(PgServerHealthCheckVmDt):
                    BindHealthCheckVMToDashboard((PgServerHealthCheckVmDt)selectedItem);
                    break;
                case nameof(PgServerQueryAnalysisVmDt):
                    App.AddFeatureUse("Pg Queries");
                    if (PgQueries1 == null)
                    {
                        PgQueries1 = new Pg.PgQueries();
                        AddControlToMainWindow(PgQueries1);
                    }

                    var pgqueries = (PgServerQueryAnalysisVmDt)selectedItem;
                    PgQueries1.DataContext = pgqueries;
                    HideDashboards();
                    PgQueries1.Visibility = Visibility.Visible;
                    if (!pgqueries.HasRefreshed)
                    {
                        await pgqueries.RefreshAnalysis();
                    }

                    break;
                case nameof(PgServerDeadlocksVmDt):
                    App.AddFeatureUse("Pg DeadlocksVmDt");
                    if (PgDeadlocks1 == null)
                    {
                        PgDeadlocks1 = new Pg.PgDeadlocks();
                        AddControlToMainWindow(PgDeadlocks1);
                    }

                    HideDashboards();
                    PgDeadlocks1.Visibility = Visibility.Visible;
                    PgDeadlocks1.DataContext = (PgServerDeadlocksVmDt)selectedItem;
                    break;
                case nameof(PgServerLogVmDt):
                    // The Postgres log node is shown through its own helper, passed the cast node.
                    ShowPostgresLog((PgServerLogVmDt)selectedItem);
                    break;
                case nameof(PgServerSettingsVmDt):
                    if (PgServerSettings1 == null)
                    {
                        PgServerSettings1 = new Pg.PgServerSettings();
                        AddControlToMainWindow(PgServerSettings1);
                    }

                    PgServerSettings1.Visibility = Visibility.Visible;
                    // The settings panel takes the node as its DataContext without a cast.
                    PgServerSettings1.DataContext = selectedItem;
                    break;
                case nameof(PgServerDrivesVmDt):
                    BindDrivesVmToDashboard((PgServerDrivesVmDt)selectedItem);
                    break;
                case nameof(SqlDbActivityVM):
                    App.AddFeatureUse("DbActivity");
                    var sqlDbActivityVm = (SqlDbActivityVM)selectedItem;
                    // Full query text collection is switched on, and data refreshed, only when the
                    // server has a ServerModel. When it is null, nothing is rebound, and an
                    // existing panel is still shown with its previous context.
                    if (sqlDbActivityVm.SqlServerVM.ServerModel != null)
                    {
                        sqlDbActivityVm.SqlServerVM.ServerModel.IncludeQueryFullQueryText = true;
                        sqlDbActivityVm.RefreshData();
                        if (SqlServerActivity1 == null)
                        {
                            SqlServerActivity1 = new Sql.SqlServerActivity();
                            AddControlToMainWindow(SqlServerActivity1);
                        }

                        if (SqlServerActivity1.DataContext != sqlDbActivityVm)
                        {
                            // When the panel moves to a different view model, activity events are
                            // unbound first, unless the old context was null or an EnterpriseVm.
                            if (SqlServerActivity1.DataContext != null &&
                                SqlServerActivity1.DataContext is not EnterpriseVm)
                            {
                                // Remove old events
                                UnbindActivityEvents();
                            }

                            // Clearing the context before assigning it forces bindings to
                            // re-evaluate. SetVmRefreshMode then runs against the new context
                            // before HandleServerRefresh is attached to the new server's
                            // DataRefreshed.
                            SqlServerActivity1.DataContext = null;
                            SqlServerActivity1.DataContext = sqlDbActivityVm;
                            SqlServerActivity1.SetVmRefreshMode();

                            sqlDbActivityVm.SqlServer.DataRefreshed += SqlServerActivity1.HandleServerRefresh;
                        }
                    }

                    // This null check covers the case where ServerModel was null on first use, so
                    // the panel was never built.
                    if (SqlServerActivity1 != null)
                    {
                        SqlServerActivity1.Visibility = Visibility.Visible;
                        await SqlServerActivity1.RefreshManualIfRequired();
                    }

                    break;
                case nameof(SqlServerProfilerVM):
                    if (SqlServerProfiler1 == null)
                    {
                        SqlServerProfiler1 = new Sql.SqlServerProfiler();
                        AddControlToMainWindow(SqlServerProfiler1);
                    }

                    SqlServerProfiler1.DataContext = selectedItem;
                    // The profiler control is passed to HideDashboards rather than being made
                    // visible here. The Azure profiler case does the same with the same shared
                    // control.
                    HideDashboards(SqlServerProfiler1);
                    break;
                case nameof(DefaultTraceVMDt):
                    App.AddFeatureUse("DefaultTrace");
                    if (DefaultTrace1 == null)
                    {
                        DefaultTrace1 = new Sql.DefaultTrace();
                        AddControlToMainWindow(DefaultTrace1);
                    }

                    var defaultTraceVM = (DefaultTraceVMDt)selectedItem;
                    // The context changes only for a different view model, but Refresh(false) is
                    // awaited on every visit before LoadUi.
                    if (DefaultTrace1.DataContext != defaultTraceVM)
                    {
                        DefaultTrace1.DataContext = null;
                        DefaultTrace1.DataContext = defaultTraceVM;
                    }

                    DefaultTrace1.Visibility = Visibility.Visible;
                    await DefaultTrace1.Refresh(false);
                    DefaultTrace1.LoadUi();
                    break;
                case nameof(SqlDbLocksVM):
                    App.AddFeatureUse("DbLocks");
                    if (SqlDbLocks1 == null)
                    {
                        SqlDbLocks1 = new Sql.SqlDbLocks();
                        AddControlToMainWindow(SqlDbLocks1);
                    }

                    var locks = (SqlDbLocksVM)selectedItem;
                    // The panel is shown before loading, so it appears while the first refresh
                    // runs. The refresh happens only when the view model changes and has not
                    // refreshed before; LoadUi runs every time.
                    SqlDbLocks1.Visibility = Visibility.Visible;
                    if (SqlDbLocks1.DataContext != locks)
                    {
                        SqlDbLocks1.DataContext = null;
                        SqlDbLocks1.DataContext = locks;
                        if (!locks.HasRefreshed)
                        {
                            await SqlDbLocks1.Refresh();
                        }
                    }

                    SqlDbLocks1.LoadUi();

                    break;
                case nameof(WaitsVM):
                    App.AddFeatureUse("Waits");
                    if (Waits1 == null)
                    {
                        Waits1 = new Sql.Waits();
                        AddControlToMainWindow(Waits1);
                    }

                    var waitsVm = (WaitsVM)selectedItem;
                    // Query waits are enabled on the server model on every visit, and
                    // SetServerWaitsFlag is called as well only when the app is connected to the
                    // service.
                    waitsVm.SqlServerVM.ServerModel.IncludeQueryWaits = true;
                    if (App.IsConnectedToPriteZaService)
                    {
                        waitsVm.SetServerWaitsFlag();
                    }

                    if (Waits1.DataContext != waitsVm)
                    {
                        // When the view model changes, the previous WaitsVM's handler is detached,
                        // and the new view model is marked selected and subscribed. The three pie
                        // charts and three grids are then bound to its lists, with each grid
                        // cleared first so it rebinds.
                        if (Waits1.DataContext is not EnterpriseVm or EnvironmentVM &&
                            Waits1.DataContext is WaitsVM wVm && wVm.SqlServerVM != null)
                        {
                            wVm.DataRefreshed -= Waits1.HandleSqlServerRefresh;
                        }

                        waitsVm.IsSelected = true;

                        // New sql server, hook up events
                        waitsVm.DataRefreshed += Waits1.HandleSqlServerRefresh;

                        Waits1.DataContext = waitsVm;

                        Waits1.totalWaitsPieChart.ItemsSource = waitsVm.TotalWaitForPieChartList;
                        Waits1.CurrentWaitsPieChart.ItemsSource = waitsVm.CurrentWaitForPieChartList;
                        Waits1.AccumulatingWaitsPieChart.ItemsSource = waitsVm.AccumulatingWaitForPieChartList;
                        Waits1.dataGridTotalWaits.ItemsSource = null;
                        Waits1.dataGridAccumulatingWaits.ItemsSource = null;
                        Waits1.dataGridCurrentWaits.ItemsSource = null;


                        Waits1.dataGridTotalWaits.ItemsSource = waitsVm.ListTotalWaits;
                        Waits1.dataGridAccumulatingWaits.ItemsSource = waitsVm.ListAccumulatingWaits;
                        Waits1.dataGridCurrentWaits.ItemsSource = waitsVm.ListCurrentWaits;
                    }

                    Waits1.Visibility = Visibility.Visible;


                    // Data is refreshed on every visit, including a reselect of the same node. The
                    // refresh is awaited so that UpdateUi and LoadUi both see the new lists.
                    await waitsVm.RefreshData(true);
                    Waits1.UpdateUi();
                    Waits1.LoadUi();
                    break;
                case nameof(SqlServerHealthCheckVM):
                    BindSqlServerHealthCheckVMToDashboard((SqlServerHealthCheckVM)selectedItem);
                    break;
                case nameof(SqlDbHealthCheckVM):
                    BindSqlDbHealthCheckVMToDashboard((SqlDbHealthCheckVM)selectedItem);
                    break;
                case nameof(SqlAlertsVM):
                    // Alerts, Agent and AlwaysOn require HasEnterpriseFeatures for the current
                    // engine version. Otherwise only the license warning is shown, and the panel
                    // stays hidden from the reset above.
                    if (!Helper.HasEnterpriseFeatures(App.EngineVersion))
                    {
                        ShowEnterpriseLicenseWarning();
                    }
                    else
                    {
                        await ShowSqlAlerts();
                    }

                    break;

                case nameof(SqlServerDeadlocksVM):
                    // Deadlocks are shown by an awaited helper that takes no argument.
                    await ShowDeadlocks();
                    break;

                case nameof(AgentVM):
                    if (!Helper.HasEnterpriseFeatures(App.EngineVersion))
                    {
                        ShowEnterpriseLicenseWarning();
                    }
                    else
                    {
                        if (Agent1 == null)
                        {
                            Agent1 = new Sql.Agent();
                            AddControlToMainWindow(Agent1);
                        }

                        App.AddFeatureUse("Agent");
                        var vm = (AgentVM)selectedItem;

                        Agent1.Visibility = Visibility.Visible;

                        // give time for chart wiring up 
                        Thread.SpinWait(200);

                        // SpinWait blocks the UI thread for 200 spin iterations, a count of loops
                        // rather than a time span. The context and the three job grids are bound
                        // after it.
                        Agent1.DataContext = vm;
                        Agent1.DgJobHistory.ItemsSource = null;
                        Agent1.DgJobHistory.ItemsSource = vm.Agent.AgentJobExecutionList;

                        Agent1.DgJobSchedule.ItemsSource = null;
                        Agent1.DgJobSchedule.ItemsSource = vm.Agent.AgentJobScheduledExecutionList;

                        Agent1.DgJobActive.ItemsSource = null;
                        Agent1.DgJobActive.ItemsSource = vm.SqlServer.ActiveJobs;
                        // BindSelectedActiveJobRow runs last, after the active-jobs grid has its
                        // source.
                        Agent1.BindSelectedActiveJobRow();
                    }

                    break;

                case nameof(AlwaysOnVM):
                    if (!Helper.HasEnterpriseFeatures(App.EngineVersion))
                    {
                        ShowEnterpriseLicenseWarning();
                    }
                    else
                    {
                        if (AlwaysOn1 == null)
                        {
                            AlwaysOn1 = new Sql.AlwaysOn();
                            AddControlToMainWindow(AlwaysOn1);
                        }

                        var vm = (AlwaysOnVM)selectedItem;
                        // Old handlers and bindings are torn down only when the previous context
                        // was an AlwaysOnVM rather than an EnterpriseVm or EnvironmentVM. The
                        // handler is removed even when the same view model is reselected, which
                        // leaves one subscription after it is added again below.
                        var isEnterprise = AlwaysOn1.DataContext is EnterpriseVm;
                        var isEnvironmentVM = AlwaysOn1.DataContext is EnvironmentVM;
                        if (!isEnterprise && !isEnvironmentVM)
                        {
                            if (AlwaysOn1.DataContext is AlwaysOnVM oldVm && oldVm != null)
                            {
                                if (oldVm.SqlServer != null)
                                {
                                    oldVm.DataRefreshed -= AlwaysOn1.HandleRefresh;
                                }

                                // The replica and database grids and charts are cleared only for a
                                // different view model, so reselecting keeps them.
                                if (vm != oldVm)
                                {
                                    AlwaysOn1.DataGridReplicas.ItemsSource = null;
                                    AlwaysOn1.DataGridDatabases.ItemsSource = null;
                                    AlwaysOn1.UnbindReplicaCharts();
                                    AlwaysOn1.UnbindDatabaseCharts();
                                }
                            }
                        }


                        App.AddFeatureUse("AlwaysOn");
                        AlwaysOn1.DataContext = vm;

                        // The handler is subscribed on every visit. The removal above keeps this
                        // from stacking, but it only runs when the old context has a SqlServer.
                        vm.DataRefreshed += AlwaysOn1.HandleRefresh;
                        AlwaysOn1.DataGridGroups.ItemsSource = vm.SqlServer.ListAlwaysOnGroups;

                        AlwaysOn1.SetData();
                        AlwaysOn1.Visibility = Visibility.Visible;
                        // SetData runs before the panel is made visible, and LoadUi runs after.
                        AlwaysOn1.LoadUi();
                    }

                    break;
                case nameof(HistoryShortcutVM):
                    HistoryShortcutSelected();
                    break;
                case nameof(AzureDbHealthCheckVMDt):
                    BindAzureDbHealthCheckVMToDashboard((AzureDbHealthCheckVMDt)selectedItem);
                    break;
                case nameof(AzureDbQueriesDirectVM):
                    // The direct and server variants of Azure queries, activity, tables and locks
                    // each share one helper that takes no argument.
                    ShowAzureDbQueries();
                    break;
                case nameof(AzureDbQueriesServerVM):
                    ShowAzureDbQueries();
                    break;
                case nameof(AzureDbQueryStoreVM):
                    App.AddFeatureUse(nameof(AzureDbQueryStoreVM));
                    if (SqlDbQueryStore1 == null)
                    {
                        SqlDbQueryStore1 = new Sql.SqlDbQueryStore();
                        AddControlToMainWindow(SqlDbQueryStore1);
                    }

                    HideDashboards();
                    SqlDbQueryStore1.SetActiveUi((AzureDbQueryStoreVM)selectedItem);
                    break;
                case nameof(AzureDbProfilerVM):
                    App.AddFeatureUse(nameof(AzureDbProfilerVM));
                    if (SqlServerProfiler1 == null)
                    {
                        SqlServerProfiler1 = new Sql.SqlServerProfiler();
                        AddControlToMainWindow(SqlServerProfiler1);
                    }

                    SqlServerProfiler1.DataContext = selectedItem;
                    HideDashboards(SqlServerProfiler1);
                    break;
                case nameof(AzureDbWaitsVM):
                    App.AddFeatureUse("AzureDbWaits");
                    if (AzureDbWaits1 == null)
                    {
                        AzureDbWaits1 = new Sql.Waits();
                        AddControlToMainWindow(AzureDbWaits1);
                    }

                    var azureDbWaitsVm = (AzureDbWaitsVM)selectedItem;
                    azureDbWaitsVm.IsSelected = true;
                    // Each visit marks the Azure waits node as selected, enables the waits query
                    // on its database model and sets the server waits flag. This happens whether
                    // or not the view model changed, and without the connection check used for
                    // WaitsVM.
                    azureDbWaitsVm.AzureDbVM.AzureDb.IncludeWaitsQuery();
                    azureDbWaitsVm.SetServerWaitsFlag();


                    if (AzureDbWaits1.DataContext != azureDbWaitsVm)
                    {
                        // This is the same handover as the SQL Server waits panel, using a
                        // separate Waits control. The grids read the lists held on the Azure
                        // database model, while the pie charts read the view model's lists.
                        if (AzureDbWaits1.DataContext is not EnterpriseVm or EnvironmentVM &&
                            AzureDbWaits1.DataContext is AzureDbWaitsVM azWaitsVm && azWaitsVm.AzureDb != null)
                        {
                            azWaitsVm.DataRefreshed -= AzureDbWaits1.HandleSqlServerRefresh;
                        }

                        // New sql server, hook up events
                        azureDbWaitsVm.DataRefreshed += AzureDbWaits1.HandleSqlServerRefresh;

                        AzureDbWaits1.DataContext = azureDbWaitsVm;
                        AzureDbWaits1.dataGridTotalWaits.ItemsSource = null;
                        AzureDbWaits1.dataGridAccumulatingWaits.ItemsSource = null;
                        AzureDbWaits1.dataGridCurrentWaits.ItemsSource = null;
                        AzureDbWaits1.dataGridCurrentWaits.ItemsSource = azureDbWaitsVm.AzureDbVM.AzureDb
                            .ListCurrentWaits;
                        AzureDbWaits1.dataGridTotalWaits.ItemsSource =
                            azureDbWaitsVm.AzureDbVM.AzureDb.ListTotalWaits;
                        AzureDbWaits1.dataGridAccumulatingWaits.ItemsSource =
                            azureDbWaitsVm.AzureDbVM.AzureDb.ListAccumulatingWaits;


                        // Pie charts
                        AzureDbWaits1.totalWaitsPieChart.ItemsSource = azureDbWaitsVm.TotalWaitForPieChartList;
                        AzureDbWaits1.CurrentWaitsPieChart.ItemsSource = azureDbWaitsVm.CurrentWaitForPieChartList;
                        AzureDbWaits1.AccumulatingWaitsPieChart.ItemsSource =
                            azureDbWaitsVm.AccumulatingWaitForPieChartList;
                    }

                    HideDashboards();
                    AzureDbWaits1.Visibility = Visibility.Visible;
                    AzureDbWaits1.LoadUi();
                    // The refresh copies the model's waits into the shown lists at once.
                    azureDbWaitsVm.RefreshData(true);

                    break;
                case nameof(DesktopAzureServerVM):
                    App.AddFeatureUse("AzureServerDash");
                    BindAzureServerVmToDashboard((DesktopAzureServerVM)selectedItem);
                    break;
                case nameof(DesktopAzureDbVM):
                    App.AddFeatureUse("AzureDbDash");
                    BindAzureDbVmToDashboard((DesktopAzureDbVM)selectedItem);
                    break;
                case nameof(AzureDbActivityDirectVM):
                    ShowAzureDbActivity();
                    break;
                case nameof(AzureDbActivityServerVM):
                    ShowAzureDbActivity();
                    break;
                case nameof(AzureDbMemoryDesktopVM):
                    App.AddFeatureUse("AzureDbMemoryVM");

                    // This case unbinds and hides dashboards a second time, after the same calls
                    // at the top of the handler.
                    UnbindDashboards();
                    HideDashboards();

                    if (AzureDbMemory1 == null)
                    {
                        AzureDbMemory1 = new Azure.AzureDbMemory();
                        AddControlToMainWindow(AzureDbMemory1);
                    }

                    // The view model is read from the tree's first entry in SelectedItems rather
                    // than from selectedItem.
                    var mem = (AzureDbMemoryDesktopVM)TreeViewDbExplorer.SelectedItems[0];
                    if (AzureDbMemory1.DataContext != mem)
                    {
                        // Binds the charts and attaches the refresh handler only when the panel
                        // switches to a different memory VM.
                        AzureDbMemory1.SetDataContext(mem);
                    }

                    // DisplayAverages follows the app-wide ShowHourBaseline setting on every
                    // visit. The Y axis is reset with SetYAxis(false) before the panel is shown
                    // and loaded.
                    mem.DisplayAverages = App.ShowHourBaseline;
                    AzureDbMemory1.SetYAxis(false);
                    AzureDbMemory1.Visibility = Visibility.Visible;

                    AzureDbMemory1.LoadUi();

                    break;
                case nameof(AzureDbTablesDirectVM):
                    ShowAzureDbTables();
                    break;
                case nameof(AzureDbTablesServerVM):
                    ShowAzureDbTables();
                    break;
                case nameof(AzureDbLocksDirectVM):
                    ShowAzureDbLocks();
                    break;
                case nameof(AzureDbLocksServerVM):
                    ShowAzureDbLocks();
                    break;
                case nameof(AzureDbDeadlocksVM):
                    App.AddFeatureUse("AzureDbDeadlocks");
                    if (AzureDbDeadlocks1 == null)
                    {
                        AzureDbDeadlocks1 = new Sql.Deadlocks { DataContext = null };
                        AddControlToMainWindow(AzureDbDeadlocks1);
                    }

                    var vm2 = (AzureDbDeadlocksVM)selectedItem;
                    HideDashboards();
                    AzureDbDeadlocks1.Visibility = Visibility.Visible;
                    // For a new view model, deadlocks are fetched when it has never refreshed;
                    // otherwise the existing list is kept and a default deadlock is selected.
                    // Reselecting the same node does neither.
                    if (AzureDbDeadlocks1.DataContext != vm2)
                    {
                        AzureDbDeadlocks1.DataContext = vm2;
                        if (!vm2.HasRefreshed)
                        {
                            await AzureDbDeadlocks1.RefreshDeadlocks();
                        }
                        else
                        {
                            AzureDbDeadlocks1.SetDefaultSelectedDeadlock();
                        }
                    }

                    break;
                case nameof(AzureDbIndexesVMDt):
                    App.AddFeatureUse("AzureDbIndexes");
                    if (AzureDbIndexes1 == null)
                    {
                        AzureDbIndexes1 = new Sql.Indexes();
                        // This Indexes control is separate from the SQL Server one, so each keeps
                        // its own tab and context. Both are guarded by the same disable flag and
                        // _currentlySelectedIndexNode.
                        AzureDbIndexes1.tabTotalUsage.IsSelected = true;
                        AddControlToMainWindow(AzureDbIndexes1);
                    }

                    var azDb = (AzureDbIndexesVMDt)selectedItem;
                    if (_disableIndexNodeSelection && !_currentlySelectedIndexNode.Equals(azDb))
                    {
                        //node was cancelled, do not actually move to it
                        azDb.IsSelected = false;
                        break;
                    }

                    // The control is passed to HideDashboards and then made visible before its
                    // DataContext is set.
                    HideDashboards(AzureDbIndexes1);
                    AzureDbIndexes1.Visibility = Visibility.Visible;
                    AzureDbIndexes1.DataContext = azDb;
                    break;
                case nameof(AzureDbSummaryVM):
                    App.AddFeatureUse("AzureDbSummary");
                    if (AzureDbSummary1 == null)
                    {
                        AzureDbSummary1 = new Azure.AzureDbSummary();
                        AddControlToMainWindow(AzureDbSummary1);
                    }

                    var dbSummary = (AzureDbSummaryVM)selectedItem;
                    if (AzureDbSummary1.DataContext != dbSummary)
                    {
                        // UpdateCollections runs before binding. The grid's DataContext, not its
                        // ItemsSource, is set to the server's ListDbMetaData.
                        dbSummary.UpdateCollections();
                        AzureDbSummary1.DataContext = dbSummary;
                        AzureDbSummary1.dataGridDbSummary.DataContext = dbSummary.AzureServer.ListDbMetaData;
                    }

                    HideDashboards();
                    AzureDbSummary1.Visibility = Visibility.Visible;
                    break;
                case nameof(AzureDbAlertsVMDt):
                    // Azure database and Postgres alert nodes share the BindAlerts helper used for
                    // MySQL.
                    BindAlerts((AzureDbAlertsVMDt)selectedItem);
                    break;
                case nameof(PgServerAlertsVmDt):
                    BindAlerts((PgServerAlertsVmDt)selectedItem);
                    break;
                case nameof(AzureElasticPoolVMDt):
                    App.AddFeatureUse("AzureElasticPool");
                    if (AzureElasticPool1 == null)
                    {
                        AzureElasticPool1 = new Azure.AzureElasticPool();
                        AddControlToMainWindow(AzureElasticPool1);
                    }

                    var ep = (AzureElasticPoolVMDt)selectedItem;
                    if (AzureElasticPool1.DataContext != ep)
                    {
                        AzureElasticPool1.DataContext = ep;
                        // A new pool resets the database chart selector to its first entry and
                        // calls SetSelectDb. BindControls runs on every visit after the panel is
                        // visible.
                        AzureElasticPool1.GraphDbCombo.SelectedIndex = 0;
                        AzureElasticPool1.SetSelectDb();
                    }

                    HideDashboards();
                    AzureElasticPool1.Visibility = Visibility.Visible;
                    AzureElasticPool1.BindControls();
                    break;
            }
        }
        catch (Exception ex)
        {
            // An exception from any case, awaited calls included, is logged and queued with the
            // app. The async void handler then returns normally instead of letting the exception
            // escape.
            logger.Error(ex);
            App.EnqueueException(ex, "Error in mainwindow switch");
        }
        finally
        {
            // The arrow cursor is restored after every dispatch, including the Lite returns and
            // cases that threw.
            Cursor = Cursors.Arrow;
        }
    }
}
