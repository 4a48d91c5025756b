/*
 * These are the main window's handlers for menus, context menus, the systray and routed commands.
 * Most act on the first selected node in TreeViewDbExplorer, testing or casting it to a server,
 * alerter or logger view model before opening a dialog or panel. Panels such as PgServerLog1 or
 * IndexTasksLive1 are created on first use, added once through AddControlToMainWindow, and later
 * shown by calling HideDashboards and then setting Visibility. The history region compares the
 * dates checked in InstanceLoggedDaysList with the dates SqlServerHistory1 already holds, both to
 * enable the comparison button and to load a comparison.
 */
using FontAwesome.WPF;
using Infragistics.Windows.DataPresenter.Events;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Model;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;
using priteZaCommon.Vm.MySql;
using priteZaCommon.Vm.Pg;
using quateRo.ViewModel;
using quateRo.ViewModel.Azure;
using quateRo.ViewModel.MySql;
using quateRo.ViewModel.Pg;
using quateRo.ViewModel.Sql;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;

namespace quateRo.View
{
   /// <summary>
   /// Interaction logic for MainWindow.xaml
   /// </summary>
   public partial class MainWindow : MahApps.Metro.Controls.MetroWindow, INotifyPropertyChanged
   {
      #region ShowSubWindowMethods

      /// <summary>
      /// Builds a new permissions control for the database on every call, replacing whatever
      /// AzurePermissions1 held. It refreshes before making the control visible, then switches to
      /// the requested tab.
      /// </summary>
      public void ShowAzureDbPermissions(DesktopAzureDbVM azDbVm, Azure.AzurePermissionWindowTab tab = Azure.AzurePermissionWindowTab.DatabaseState)
      {
         AzurePermissions1 = new Azure.AzurePermissions(azDbVm);
         AzurePermissions1.Refresh();
         AzurePermissions1.Visibility = Visibility.Visible;
         AzurePermissions1.SelectTab(tab);
      }

      /// <summary>
      /// Same sequence as the Azure variant: new control, Refresh, show, then select the tab. It
      /// shares the PgPermissions1 field with ShowPostgresPermissions, so the most recent call of
      /// either method owns that field.
      /// </summary>
      public void ShowPgPermissions(PgServerVmDt pgVm, Pg.PgPermissionWindowTab tab = Pg.PgPermissionWindowTab.PgMonitor)
      {
         PgPermissions1 = new Pg.PgPermissions(pgVm);
         PgPermissions1.Refresh();
         PgPermissions1.Visibility = Visibility.Visible;
         PgPermissions1.SelectTab(tab);
      }

      /// <summary>
      /// Creates a fresh MySqlPermissions for vm, refreshes it, then makes it visible. The tab
      /// argument is not read here.
      /// </summary>
      public void ShowMySqlPermissions(MySqlServerVmDt vm, Pg.PgPermissionWindowTab tab = Pg.PgPermissionWindowTab.PgMonitor)
      {
         MySqlPermissions1 = new MySql.MySqlPermissions(vm);
         MySqlPermissions1.Refresh();
         MySqlPermissions1.Visibility = Visibility.Visible;
      }

      /// <summary>
      /// Same construction as ShowPgPermissions, but the method ends once the control is visible.
      /// </summary>
      public void ShowPostgresPermissions(PgServerVmDt vm, Pg.PgPermissionWindowTab tab = Pg.PgPermissionWindowTab.PgMonitor)
      {
         PgPermissions1 = new Pg.PgPermissions(vm);
         PgPermissions1.Refresh();
         PgPermissions1.Visibility = Visibility.Visible;
      }

      /// <summary>
      /// Opens the popup modally, centred on this window, so the caller blocks until the user
      /// closes it.
      /// </summary>
      public void ShowSqlErrorsSummaryPopup(List<LoggedSqlError> loggedSqlErrorsList)
      {
         Popups.SqlErrorSummaryPopup po = new Popups.SqlErrorSummaryPopup(loggedSqlErrorsList);
         po.Owner = this;
         po.WindowStartupLocation = WindowStartupLocation.CenterOwner;
         po.ShowDialog();
      }

      /// <summary>
      /// A null view model is ignored. The log panel is created and added to the window only on
      /// first use. Later calls just swap its DataContext and show it again, so the panel is never
      /// added twice.
      /// </summary>
      public void ShowPostgresLog(PgServerLogVmDt vm)
      {
         if (vm == null)
            return;

         if (PgServerLog1 == null)
         {
            PgServerLog1 = new Pg.PgServerLog();
            AddControlToMainWindow(PgServerLog1);
         }

         HideDashboards();
         PgServerLog1.DataContext = vm;
         PgServerLog1.Visibility = Visibility.Visible;
      }
      #endregion

      #region SqlServer Context Menu
      /// <summary>
      /// The Settings command is disabled for the reader service role and enabled in every other
      /// case.
      /// </summary>
      private void SqlServerSettings_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         if (App.ServiceRoleIsReader)
         {
            e.CanExecute = false;
            return;
         }
         e.CanExecute = true;
      }

      /// <summary>
      /// async void because it is a routed command handler; control returns to WPF at the first
      /// await inside ShowSqlServerSettings.
      /// </summary>
      private async void SqlServerSettings_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         await ShowSqlServerSettings();
      }

      /// <summary>
      /// The check compares the runtime type name as a string, so only an object whose exact type
      /// is named SqlServerVMDt passes; a subclass has a different name and returns early.
      /// </summary>
      private async Task ShowSqlServerSettings()
      {
         if (TreeViewDbExplorer.SelectedItems[0].GetType().Name != "SqlServerVMDt")
            return;

         var svm = (SqlServerVMDt)TreeViewDbExplorer.SelectedItems[0];
         SqlServerOptions dlg = new SqlServerOptions(svm) { Owner = this };
         // SetUi is awaited before ShowDialog so the dialog's controls are populated before its
         // modal loop starts.
         await dlg.SetUi();
         dlg.ShowDialog();
      }

      /// <summary>
      /// Metrics Hub is offered only when the enterprise edition is enabled and the app is not
      /// white-labelled; both conditions must hold.
      /// </summary>
      private void SqlServerMetricsHub_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         if (App.IsEnterpriseEnabled() && !App.IsAppWhiteLabel)
         {
            e.CanExecute = true;
            return;
         }
         e.CanExecute = false;
      }

      private void SqlServerMetricsHub_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         ShowMetricsHub();
      }

      private void ShowMetricsHub()
      {
         // The white-label test is repeated here, so calling ShowMetricsHub directly is also
         // blocked.
         if (App.IsAppWhiteLabel)
            return;

         // The feature use is recorded before the selection is checked, so it counts even when the
         // selected node is not a SQL Server.
         App.AddFeatureUse("ViewMetricsHub");
         if (TreeViewDbExplorer.SelectedItems[0].GetType().Name != "SqlServerVMDt")
            return;

         var svm = (SqlServerVMDt)TreeViewDbExplorer.SelectedItems[0];
         _metricsHubPopup = new MetricsHubPopup();
         // The popup is kept in _metricsHubPopup and given the server's UniqueReportingGuid before
         // it is shown modally.
         _metricsHubPopup.SetGuid(svm.UniqueReportingGuid);
         _metricsHubPopup.ShowDialog();
      }

      /// <summary>
      /// Disconnect follows the same rule as Settings: reader role disabled, every other role
      /// enabled.
      /// </summary>
      private void DisconnectSqlServer_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         if (App.ServiceRoleIsReader)
         {
            e.CanExecute = false;
            return;
         }
         e.CanExecute = true;
      }

      private void DisconnectSqlServer_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         DisconnectServer();
      }

      /// <summary>
      /// Disconnects the selected server after a Yes/No confirmation. The selected node is cast to
      /// IControllableServerObjectVm and told to disconnect. The server's persisted entry is then
      /// removed, through the service when one is connected and from the local servers XML
      /// otherwise. Finally the view model is removed and the dashboard and tree selection are
      /// cleared.
      /// </summary>
      private void DisconnectServer()
      {
         if (TreeViewDbExplorer.SelectedItems.Count == 0)
         {
            return;
         }
         string msg = "Are you sure you want to disconnect? All server settings will be lost!";
         string caption = "Disconnect Server/Instance";
         MessageBoxButton buttons = MessageBoxButton.YesNo;
         MessageBoxImage icon = MessageBoxImage.Warning;
         MessageBoxResult result = MessageBox.Show(msg, caption, buttons, icon);
         if (result == MessageBoxResult.Yes)
         {
            App.AddFeatureUse("DisconnectServer");
            // start is taken before Disconnect so the recorded operation time covers the
            // disconnect, the persistence step and the UI cleanup.
            DateTime start = DateTime.Now;
            IControllableServerObjectVm sqlVm = (IControllableServerObjectVm)TreeViewDbExplorer.SelectedItems[0];
            sqlVm.Disconnect();

            if (App.IsConnectedToPriteZaService)
            {
               // In service mode the service is asked to drop the server by name and instance
               // type; the local XML is not touched.
               App.PriteZaServerProxy.Service.RequestDisconnectServer(sqlVm.Name, sqlVm.InstanceType);
            }
            else
            {
               try
               {
                  // Matches Server elements whose Name attribute equals the server name and whose
                  // Type attribute equals InstanceType.ToString(). A Server element missing either
                  // attribute throws a NullReferenceException, which the catch below logs.
                  var el = App.ServersXMLFile.Descendants("Server").Where(x => x.Attribute("Name").Value.Equals(sqlVm.Name) && x.Attribute("Type").Value.Equals(sqlVm.InstanceType.ToString()));
                  if (el != null)
                  {
                     // Remove on the query removes every matching element from its parent. With
                     // zero matches nothing is removed, but the file is still saved.
                     el.Remove();
                     App.ServersXMLFile.Save((string)Application.Current.Properties["ServersFile"]);
                  }
                  else
                  {
                     Debug.WriteLine("Server not found in xml");
                  }
               }
               catch (Exception ex)
               {
                  // An XML failure is logged and queued rather than rethrown, so the view model is
                  // still removed below.
                  logger.Error(ex);
                  App.EnqueueException(ex, "mainwindow MenuItem_Disconnect_Click, Server.xml write error.");
               }
            }
            // Runs after either branch, so the tree entry disappears even if the persistence step
            // failed.
            RemoveServerVm(sqlVm);

            // The dashboard's DataContext is cleared so it no longer binds to the removed server.
            SqlServerDashboard1.DataContext = null;
            UnSelectServerNodes();
            TreeViewDbExplorer.SelectedItems.Clear();
            App.AddOperationTime("DisconnectedServer", start);
         }
      }

      #endregion

      /// <summary>
      /// Resolves a display name to a logger by keeping only the text before the first space. SQL
      /// Server names are then compared with underscores turned into backslashes, so "SRV_INST
      /// extra" becomes "SRV\INST". MySQL and Postgres names are compared without that replacement.
      /// Azure servers are not matched by their own name; their DesktopAzureDbVM children are
      /// matched on AzureDb.InstanceName. All comparisons ignore case through ToUpper. The first
      /// match in ServerVmsMasterList order wins, and null is returned when nothing matches.
      /// </summary>
      public IHistoryLogger GetLoggerByInstanceName(string name)
      {
         name = name.Split(' ')[0];
         foreach (var vm in EnvVm.ServerVmsMasterList)
         {
            if (vm is SqlServerVMDt)
            {
               SqlServerVMDt ssVm = (SqlServerVMDt)vm;
               // The replaced form is used only for the SQL Server comparison; the other branches
               // use name as split.
               var instance = name.Replace("_", "\\");
               if (ssVm.Name.ToUpper() == instance.ToUpper())
               {
                  return ssVm;
               }
            }
            if (vm is MySqlServerVmDt)
            {
               MySqlServerVmDt msVm = (MySqlServerVmDt)vm;
               if (msVm.Name.ToUpper() == name.ToUpper())
               {
                  return msVm;
               }
            }
            if (vm is PgServerVmDt)
            {
               PgServerVmDt msVm = (PgServerVmDt)vm;
               if (msVm.Name.ToUpper() == name.ToUpper())
               {
                  return msVm;
               }
            }
            if (vm is DesktopAzureServerVM)
            {
               DesktopAzureServerVM svm = (DesktopAzureServerVM)vm;
               foreach (var cvm in svm.Children)
               {
                  if (cvm is DesktopAzureDbVM)
                  {
                     DesktopAzureDbVM dvm = (DesktopAzureDbVM)cvm;
                     if (dvm.AzureDb.InstanceName.ToUpper() == name.ToUpper())
                     {
                        return dvm;
                     }
                  }
               }
            }
         }
         return null;
      }

      /// <summary>
      /// Unlike GetLoggerByInstanceName, this match is exact and case-sensitive, with no splitting
      /// or underscore replacement.
      /// </summary>
      public SqlServerVMDt GetSqlServerVm(string name)
      {
         foreach (var vm in EnvVm.ServerVmsMasterList)
         {
            if (vm is SqlServerVMDt)
            {
               SqlServerVMDt ssVm = (SqlServerVMDt)vm;
               if (ssVm.Name == name)
               {
                  return ssVm;
               }
            }
         }
         return null;
      }

      /// <summary>
      /// Walks up the visual tree until it reaches a node whose type is exactly T; a subclass of T
      /// does not stop the walk. It returns null if the root is passed without a match, and the
      /// input itself if it is already a T.
      /// </summary>
      static DependencyObject VisualUpwardSearch<T>(DependencyObject source)
      {
         while (source != null && source.GetType() != typeof(T))
         {
            source = VisualTreeHelper.GetParent(source);
         }

         return source;
      }

      #region INotifyProperty
      public event PropertyChangedEventHandler PropertyChanged;
      private void OnPropertyChanged(string propertyName)
      {
         // The null-conditional call makes raising safe when no handler is attached.
         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
      }
      #endregion

      #region LoadSpreadsheets

      /// <summary>
      /// ShowReports is awaited before Reports1 is used, so the reports view is prepared before the
      /// grid is loaded into it.
      /// </summary>
      public async Task LoadSpreadsheet(DataGrid dg, string title)
      {
         await ShowReports();
         Reports1.LoadSpreadsheet(dg, title);
      }

      /// <summary>
      /// Same order as LoadSpreadsheet, but the Infragistics grid is appended to the report
      /// workbook.
      /// </summary>
      public async Task AddDataGridToReportWorkBook(Infragistics.Windows.DataPresenter.XamDataGrid dg, string title)
      {
         await ShowReports();
         Reports1.AddDataGridToWorkBook(dg, title);
      }
      #endregion


      private void ConnectionModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         // A null SelectedValue, as happens while the combo is cleared, does not start a
         // connection attempt.
         if (ConnectionModeCombo.SelectedValue != null)
         {
            ConnectServiceFromComboEvent();
         }
      }

      #region SystrayMenuClicks

      /// <summary>
      /// The systray Exit and Close items both just close the window.
      /// </summary>
      private void MenuItemSystray_Click(object sender, EventArgs e)
      {
         Close();
      }

      private void MenuItemClose_Click(object sender, EventArgs e)
      {
         Close();
      }

      private async void CurrentAlertsMenu_Click(object sender, EventArgs e)
      {
         // The alerts view is awaited first, so Enterprise1 is shown before the current-alerts tab
         // is selected. The next two handlers follow the same order for the inbox and history
         // tabs.
         await ShowEnterpriseCurrentAlerts();
         Enterprise1.TabCurrent.IsSelected = true;
      }

      private async void UnclearedAlertsMenu_Click(object sender, EventArgs e)
      {
         await ShowEnterpriseCurrentAlerts();
         Enterprise1.TabInbox.IsSelected = true;
      }

      private async void HistoricAlertsMenu_Click(object sender, EventArgs e)
      {
         await ShowEnterpriseCurrentAlerts();
         Enterprise1.TabHistory.IsSelected = true;
      }

      #region Settings Menu Clicks
      private void MenuItemServerOptions_Click(object sender, EventArgs e)
      {
         // Service options only apply with a service connection; otherwise the click does nothing.
         if (App.IsConnectedToPriteZaService)
         {
            var so = new Popups.ServiceOptions { Owner = this };
            so.SetUi();
            so.ShowDialog();
         }
      }

      /// <summary>
      /// The settings bar is selected first. DesktopApp1 is created once and reused, then placed in
      /// the settings container under a fixed title.
      /// </summary>
      private void MenuItemDesktopOptions_Click(object sender, EventArgs e)
      {
         SettingsBar.IsSelected = true;
         if (DesktopApp1 == null)
         {
            DesktopApp1 = new Settings.DesktopApplication();
         }
         AddSettingControlToContainer(DesktopApp1, "Desktop Preferences");
      }

      private void MenuItemAlertsEmail_Click(object sender, EventArgs e)
      {
         // WarnEnterpriseNotEnabled returning true stops the handler before any settings UI
         // changes.
         if (WarnEnterpriseNotEnabled())
            return;

         SettingsBar.IsSelected = true;
         if (DesktopEmail1 == null)
         {
            DesktopEmail1 = new Settings.DesktopEmail();
         }

         // The same DesktopEmail1 control is used in both modes; only the container title differs,
         // adding the short app title when connected to the service.
         if (App.IsConnectedToPriteZaService)
         {
            AddSettingControlToContainer(DesktopEmail1, $"Email ({App.AppTitleShort} Server)");
         }
         else
         {
            AddSettingControlToContainer(DesktopEmail1, "Email");
         }
      }
      #endregion

      private async void LiveViewer_Click(object sender, EventArgs e)
      {
         // Dashboards are hidden before the live servers view is awaited.
         HideDashboards();
         await ShowLiveServers();
      }

      private async void Alerts_Click(object sender, EventArgs e)
      {
         await ShowEnterpriseCurrentAlerts();
      }

      private void MenuItemTips_Click(object sender, EventArgs e)
      {
         ShowStartupTipsBox();
      }

      private void CheckForUpdate_Click(object sender, EventArgs e)
      {
         // Each click creates a new update dialog instance, replacing any reference held in
         // AutoUpdateDialog1.
         AutoUpdateDialog1 = new AutoUpdateDialog();
         AutoUpdateDialog1.Visibility = Visibility.Visible;
         AutoUpdateDialog1.Show();
      }

      private void License_Click(object sender, EventArgs e)
      {
         // The evaluation dialog opens directly on the license entry pane, with its go-back button
         // hidden.
         Crypto.EvaluationInfoDialog eid = new Crypto.EvaluationInfoDialog(App.License);
         eid.StartPane = Crypto.EvaluationDialogPane.EnterLicense;
         eid.btnEnterLicenseGoBack.Visible = false;
         bool? ok = eid.ShowDialogInt();
         // Only an explicit true result refreshes the license metadata and rebuilds the title. For
         // example, "<long title> - Lite Edition" becomes "<long title> - Lite Edition (Enterprise
         // Edition Demo Has Expired)".
         if (ok == true)
         {
            App.SetLMetaData();
            Title = $"{App.AppTitleLong} - {App.EngineVersionName} Edition";
            if (App.EngineVersion == App.EngineVersionEnum.Lite)
            {
               Title += " (Enterprise Edition Demo Has Expired)";
            }
         }
      }

      private void AboutMenuItem_Click(object sender, EventArgs e)
      {
         // The About window is modal and owned by this window.
         About ab = new About();
         ab.Owner = this;
         bool? ok = ab.ShowDialog();
      }

      public void ShowSentToConsultant()
      {
         // Opens the consultant window modally over this window; the Get Consultant Help button
         // also comes through here.
         SendToConsultant sc = new SendToConsultant();
         sc.Owner = this;
         sc.ShowDialog();
      }

      #region ViewLogs
      private void ViewErrorLog_Click(object sender, EventArgs e)
      {
         // The log path is built from LocalAppDataFolder plus a fixed file name. A missing file
         // produces an information box instead of an attempt to open it.
         string filePath = App.LocalAppDataFolder + "\\" + "DtErrorLogCurrentExecution.txt";
         try
         {
            if (!File.Exists(filePath))
            {
               MessageBox.Show("No error file found", "Info", MessageBoxButton.OK);
               return;
            }
            Process.Start(filePath);
         }
         catch (Exception ex)
         {
            // should not cause a recursive error to crash the app...
            App.EnqueueException(ex, "");
         }
      }

      private void ViewInfoLog_Click(object sender, EventArgs e)
      {
         // Same as the error log handler, for the info log file; failures are queued, not shown.
         string filePath = App.LocalAppDataFolder + "\\" + "DtInfoLogCurrentExecution.txt";
         try
         {
            if (!File.Exists(filePath))
            {
               MessageBox.Show("No info file found", "Info", MessageBoxButton.OK);
               return;
            }
            Process.Start(filePath);
         }
         catch (Exception ex)
         {
            App.EnqueueException(ex, "");
         }
      }
      #endregion
      #endregion

      #region Dev Actions
      private void LockThreadMenuItem_Click(object sender, EventArgs e)
      {
         // The property pattern applies only when the dashboard's DataContext is a
         // SqlServerDashboardVM whose ParentSqlServerVM is a SqlServerVMDt; any other context is
         // ignored.
         if (SqlServerDashboard1.DataContext is SqlServerDashboardVM { ParentSqlServerVM: SqlServerVMDt vm })
         {
            vm.DebugLock = true;
         }
      }

      #endregion


      #region Treeview Context Menu Selections
      /// <summary>
      /// Turns the current tree selection into its alerter node. An empty selection gives null, and
      /// a selected AlerterVM is returned as it is. A selected IHistoryLogger is expanded and
      /// deselected, and its alerter is selected and returned, or null if it has none.
      /// </summary>
      private AlerterVM SelectCurrentServerAlertsNode()
      {
         if (TreeViewDbExplorer.SelectedItems.Count == 0)
         {
            return null;
         }
         else if (TreeViewDbExplorer.SelectedItems[0] is AlerterVM)
         {
            return (AlerterVM)TreeViewDbExplorer.SelectedItems[0];
         }
         else if (TreeViewDbExplorer.SelectedItems[0] is IHistoryLogger)
         {
            var svm = (IHistoryLogger)TreeViewDbExplorer.SelectedItems[0];
            svm.IsExpanded = true;
            // The logger is deselected before its alerter is selected, so the child becomes the
            // selected node.
            svm.IsSelected = false;
            var alerter = svm.GetAlerterVm();
            if (alerter == null)
               return null;

            alerter.IsSelected = true;
            return alerter;
         }
         return null;
      }

      /// <summary>
      /// Every current-server alert handler selects the alerter node, then shows the alerts view,
      /// and only in the enterprise edition goes on to pick a tab. Here the returned alerter is
      /// discarded and ShowSqlAlerts gets no argument.
      /// </summary>
      private void CurrentServerAlertsMenu_Click(object sender, EventArgs e)
      {
         SelectCurrentServerAlertsNode();
         ShowSqlAlerts();
         if (!App.IsEnterpriseEnabled())
            return;

         Alerts1.TabCurrent.IsSelected = true;
      }

      private void CurrentServerUnclearedAlertsMenu_Click(object sender, EventArgs e)
      {
         SelectCurrentServerAlertsNode();
         ShowSqlAlerts();
         if (!App.IsEnterpriseEnabled())
            return;

         Alerts1.TabInbox.IsSelected = true;
      }

      private void CurrentServerHistoricAlertsMenu_Click(object sender, EventArgs e)
      {
         SelectCurrentServerAlertsNode();
         ShowSqlAlerts();
         if (!App.IsEnterpriseEnabled())
            return;

         Alerts1.TabHistory.IsSelected = true;
      }

      private void CurrentServerConfigAlertsMenu_Click(object sender, EventArgs e)
      {
         // Unlike the sibling handlers, this one passes the resolved alerter, which may be null,
         // to ShowSqlAlerts.
         AlerterVM alerter = SelectCurrentServerAlertsNode();
         ShowSqlAlerts(alerter);
         if (!App.IsEnterpriseEnabled())
            return;

         Alerts1.TabConfigureAlerts.IsSelected = true;
         Alerts1.ShowDescriptionGrid();
      }

      private void CurrentServerAddCustomAlertsMenu_Click(object sender, EventArgs e)
      {
         SelectCurrentServerAlertsNode();
         ShowSqlAlerts();
         if (!App.IsEnterpriseEnabled())
            return;

         Alerts1.TabConfigureAlerts.IsSelected = true;
         Alerts1.ShowDescriptionGrid();
         // After the configure tab and description grid are shown, the custom-alert window is
         // opened on top of them.
         Alerts1.ShowNewCustomAlertWindow();
      }

      private void CurrentServerCopyConfigAlertsMenu_Click(object sender, EventArgs e)
      {
         SelectCurrentServerAlertsNode();
         ShowSqlAlerts();
         if (!App.IsEnterpriseEnabled())
            return;

         Alerts1.TabConfigureAlerts.IsSelected = true;
         Alerts1.ShowDescriptionGrid();
         // Same sequence as the configure handler, then the copy-settings window is opened.
         Alerts1.ShowCopySettingsWindow();
      }

      private void CurrentServerMaintWindowsMenu_Click(object sender, EventArgs e)
      {
         SelectCurrentServerAlertsNode();
         ShowSqlAlerts();
         if (!App.IsEnterpriseEnabled())
            return;

         Alerts1.TabConfigureAlerts.IsSelected = true;
         Alerts1.ShowDescriptionGrid();
         // Same sequence as the configure handler, then the maintenance window view is opened.
         Alerts1.ShowMaintWindow();
      }

      /// <summary>
      /// A null trigger is only written to the debug output; execution continues.
      /// </summary>
      public void ShowTriggerConfigForAlert(Alert alert)
      {
         if (alert.Trigger == null)
         {
            Debug.WriteLine("ShowTriggerConfigForAlert called with NULL trigger");
         }

         App.AddFeatureUse("EntShowAlertConfig");
         // Searches the tree for the server node matching the alert. In group mode, servers sit
         // one level below the groups under the first child of the root. Otherwise they are the
         // root's direct children.
         TreeViewItemVM rootvm = EnvVm.TreeviewSourceVmList[0];
         AlerterVM alerter = null;
         if (EnvVm.IsTreeViewGroupMode)
         {
            var svmRoot = rootvm.Children[0];
            foreach (var gvm in svmRoot.Children)
            {
               // Every child of that first node is cast to ServerGroupVM, so a child of another
               // type throws InvalidCastException here.
               var groupVm = (ServerGroupVM)gvm;
               foreach (var svm in groupVm.Children)
               {
                  // ?? keeps the latest non-null match, so when several nodes match, the last one
                  // visited wins, and a later miss does not erase an earlier hit.
                  alerter = SelectServerAlerterNodeFromAlert(svm, alert) ?? alerter;
               }
            }
         }
         else
         {
            for (int i = 0; i < rootvm.Children.Count; i++)
            {
               alerter = SelectServerAlerterNodeFromAlert(rootvm.Children[i], alert) ?? alerter;
            }
         }
         // The root is deselected before the alerts view opens, which may receive a null alerter
         // if no node matched.
         rootvm.IsSelected = false;

         ShowSqlAlerts(alerter);
         Alerts1.ShowTriggerForAlert(alert);
         Alerts1.TabConfigureAlerts.IsSelected = true;
      }

      /// <summary>
      /// Only a SqlServerVMDt node for a SqlServer alert whose Name equals alert.Instance yields an
      /// alerter; that node is expanded first. Every other node returns null.
      /// </summary>
      private AlerterVM SelectServerAlerterNodeFromAlert(TreeViewItemVM tvi, Alert alert)
      {
         // could have created a vmInterface for the common props, but inheritance does the job just as well,
         // and saves losing strong type passing to AlerterVM created in ExpandHistoryLoggerForAlerter

         if (tvi is SqlServerVMDt && alert.InstanceType == InstanceType.SqlServer)
         {
            SqlServerVMDt svm = (SqlServerVMDt)tvi;
            if (svm.Name == alert.Instance)
            {
               svm.IsExpanded = true;
               return ExpandHistoryLoggerForAlerter(svm);
            }
         }

         if (tvi is AzureServerVM && alert.InstanceType == InstanceType.AzureSql)
         {
            AzureServerVM azureVm = (AzureServerVM)tvi;
         }
         return null;
      }

      /// <summary>
      /// Expands and selects the logger's alerter node and returns it for the caller to pass on.
      /// </summary>
      private AlerterVM ExpandHistoryLoggerForAlerter(IHistoryLogger logger)
      {
         AlerterVM alerter = logger.GetAlerterVm();
         alerter.IsExpanded = true;
         alerter.IsSelected = true;
         return alerter;
      }

      #endregion

      #region History UI

      private void ComparisonOpen_Click(object sender, RoutedEventArgs e)
      {
         // Delegates to the same validation and loading used by the comparison routine below.
         LoadHistoryComparisonFromUISelections();
      }

      /// <summary>
      /// Returns true only when history is loaded, the selected instance equals the loaded one, at
      /// least one date is checked, and the checked dates differ from the loaded ones but are equal
      /// in number. With loaded {1,2}: checked {3,4} gives true, {1,2} gives false and {3} gives
      /// false. SequenceEqual depends on order, so the same dates listed in a different order count
      /// as different.
      /// </summary>
      private bool IsComparisonOptionAvailable()
      {
         if (SqlServerHistory1.LoadedDataParams == null)
            return false;

         // a.  Already currently viewing historic data on main grid
         //     AND Data in UI is from a different date and or host
         // b.  Number of dates selected in UI is the same as main grid


         // Number of loaded dates
         int previousCount = SqlServerHistory1.LoadedDataParams.Dates.Count;

         // list of selected dates in UI
         List<int> selectedList = new List<int>();
         // Dates are collected in InstanceLoggedDaysList order, which is the order SequenceEqual
         // sees.
         foreach (HistoryInstanceDate hid in InstanceLoggedDaysList)
         {
            if (hid.Selected)
            {
               selectedList.Add(hid.LogDate);
            }
         }

         // Same instance is selected, has some dates selected in UI, and dataparams for the original history exist
         if (ListInstances.SelectedItem != null
         && selectedList.Count > 0
         && ListInstances.SelectedItem.ToString() == SqlServerHistory1.CurrentlyLoadedInstance)
         {
            // Dates won't compare if number selected differs. Time ranges can be different.

            // count same and dates selected := days in right grid
            if (selectedList.SequenceEqual(SqlServerHistory1.LoadedDataParams.Dates))
               return false;


            if (selectedList.Count == previousCount)
               return true;
         }
         return false;
      }

      public void UpdateComparisonButtonAvailability()
      {
         // Recomputed on every date checkbox change, so the button tracks the current selection.
         if (IsComparisonOptionAvailable())
         {
            ComparisonOpen.IsEnabled = true;
         }
         else
         {
            ComparisonOpen.IsEnabled = false;
         }
      }

      /// <summary>
      /// Repeats the availability rules, but explains each failure in a message box instead of
      /// returning false. The busy text is set before validation, so it is changed even when
      /// validation fails.
      /// </summary>
      public void LoadHistoryComparisonFromUISelections()
      {
         SqlServerHistory1.BusyIndicator1.BusyContent = "Reading history comparison data...";

         // instance in list to view := listInstance.SelectedValue
         // loaded to compare to := currentlyLoadedInstance

         // list of selected dates in UI
         List<int> selList = new List<int>();
         foreach (HistoryInstanceDate hid in InstanceLoggedDaysList)
         {
            if (hid.Selected)
            {
               selList.Add(hid.LogDate);
            }
         }

         if (ListInstances.SelectedItem != null && selList.Count > 0)
         {
            // Check a - already viewing data for that instance
            if (
                ListInstances.SelectedItem.ToString() == SqlServerHistory1.CurrentlyLoadedInstance
                    &&
                    selList.SequenceEqual(SqlServerHistory1.LoadedDataParams.Dates)
                )
            {
               MessageBox.Show("That instance and dates are already loaded! Select different data to compare.", "Selection Error", MessageBoxButton.OK);
               return;
            }

            // Check b - we must view number of days selected in UI as was loaded in previous time
            int prevCount = SqlServerHistory1.LoadedDataParams.Dates.Count;
            // The day counts must match, for example two loaded days need exactly two checked
            // days. Time ranges may still differ.
            if (selList.Count != prevCount)
            {
               MessageBox.Show($"Select the same number of days as is already loaded ({prevCount.ToString()}) to compare", "Selection Error", MessageBoxButton.OK);
               return;
            }

            // Both open buttons are disabled during the load. Afterwards only LogOpen is
            // re-enabled; ComparisonOpen stays disabled until a date checkbox change re-evaluates
            // it.
            LogOpen.IsEnabled = false;
            ComparisonOpen.IsEnabled = false;
            try
            {
               SqlServerHistory1.LoadComparison(ListInstances.SelectedItem.ToString(), selList, PerfHistoryRequestedStart, PerfHistoryRequestedEnd);
               // The requested time range is used for this one comparison and then cleared. If
               // LoadComparison throws, these lines are skipped and the range is kept.
               PerfHistoryRequestedStart = null;
               PerfHistoryRequestedEnd = null;

               SqlServerHistory1.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
               App.EnqueueException(ex);
               logger.Error(ex);
            }
            // Runs after both success and failure, since the catch does not rethrow.
            this.Cursor = Cursors.Arrow;
            LogOpen.IsEnabled = true;
         }
         else
         {
            MessageBox.Show("Select an instance and date(s) to view", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
         }
      }


      // Allow or disallow comparison button depending on UI selections.
      // Soon as history loaded, and user makes selection
      private void DateCheckbox_Checked(object sender, RoutedEventArgs e)
      {
         UpdateComparisonButtonAvailability();
      }

      private void DateCheckbox_Unchecked(object sender, RoutedEventArgs e)
      {
         UpdateComparisonButtonAvailability();
      }
      #endregion

      #region MenuEvents

      // Refresh event called from grid context menu
      private async void MenuItem_DbSummary_Refresh_Click(object sender, RoutedEventArgs e)
      {
         // OriginalSource is cast to MenuItem and its DataContext to SqlDbSummaryVM, so this
         // handler only suits menus bound to database summary rows.
         MenuItem menuItem = (MenuItem)e.OriginalSource;
         SqlDbSummaryVM vm = (SqlDbSummaryVM)menuItem.DataContext;
         await vm.CallLoadChildren();
      }

      private void MenuItem_Queries_Refresh_Click(object sender, RoutedEventArgs e)
      {
         // This overload handles routed clicks; the EventArgs overload below serves the shortcut.
         // Both force the refresh with true.
         SqlQueries1.Refresh(true);
      }

      // Shortcut to refresh events  for sql queries
      private void MenuItem_Queries_Refresh_Click(object sender, EventArgs e)
      {
         SqlQueries1.Refresh(true);
      }

      // Event buttons - export
      private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
      {
         // Opens the folder that exported grid files are written to.
         Helper.ViewExportFileFolder();
      }

      private void GetConsultantHelpButton_Click(object sender, RoutedEventArgs e)
      {
         // Records the feature use, then opens the consultant window.
         App.AddFeatureUse("GetConsultantHelpShw");
         ShowSentToConsultant();
      }

      #endregion


      #region Live Query And Index Maintenance
      private async void IndexDashboard_Click(object sender, RoutedEventArgs e)
      {
         // The index dashboard is awaited here and from the tree selection handler below, so both
         // routes share one path.
         await ShowIndexDashboard();
      }

      /// <summary>
      /// Active index tasks use the lazy panel pattern: create and add on first click, then hide
      /// the dashboards and show the panel.
      /// </summary>
      private void IndexActive_Click(object sender, RoutedEventArgs e)
      {
         if (IndexTasksLive1 == null)
         {
            IndexTasksLive1 = new Sql.IndexTasksLive();
            AddControlToMainWindow(IndexTasksLive1);
         }
         HideDashboards();
         IndexTasksLive1.Visibility = Visibility.Visible;
      }

      private void IndexTreeNode_Click(object sender, RoutedEventArgs e)
      {
         ShowIndexTreeNodeDetails();
      }

      /// <summary>
      /// The same create-once, hide, then show pattern, for index tree details.
      /// </summary>
      private void ShowIndexTreeNodeDetails()
      {
         if (IndexTreeDetails1 == null)
         {
            IndexTreeDetails1 = new Sql.IndexTreeDetails();
            AddControlToMainWindow(IndexTreeDetails1);
         }
         HideDashboards();
         IndexTreeDetails1.Visibility = Visibility.Visible;
      }

      private void IndexComplete_Click(object sender, RoutedEventArgs e)
      {
         // Completed index tasks follow the same lazy creation and display order.
         if (IndexCompleteTasks1 == null)
         {
            IndexCompleteTasks1 = new Sql.IndexCompleteTasks();
            AddControlToMainWindow(IndexCompleteTasks1);
         }
         HideDashboards();
         IndexCompleteTasks1.Visibility = Visibility.Visible;
      }

      private void IndexSchedules_Click(object sender, RoutedEventArgs e)
      {
         // Index schedules follow the same lazy creation and display order.
         if (IndexSchedules1 == null)
         {
            IndexSchedules1 = new Sql.IndexSchedules();
            AddControlToMainWindow(IndexSchedules1);
         }
         HideDashboards();
         IndexSchedules1.Visibility = Visibility.Visible;
      }

      private void TreeViewItem_Selected(object sender, RoutedEventArgs e)
      {
      }

      /// <summary>
      /// Selecting the index dashboard tree item opens the same view as the Index Dashboard button.
      /// </summary>
      private async void TreeViewItemIndexDashboard_Selected(object sender, RoutedEventArgs e)
      {
         await ShowIndexDashboard();
      }
      #endregion
   }
}
