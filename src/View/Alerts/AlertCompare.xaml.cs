/*
 * Shows one alert trigger, picked by name, as it is configured on each alerter found in the
 * environment, so that servers can be compared side by side. When the window opens,
 * GetAlertsConfigs collects the alerter view models from the environment's master server list. It
 * fills the combo with the trigger names of the first alerter and binds the grid to copies of
 * every trigger with the initial name. Choosing another name rebinds the grid, and clicking or
 * typing in the grid shows the active row's major recipients, recipient groups and ignore list.
 * The edit button finds the matching server node in the main window's tree, opens its alerts view
 * on the same trigger, and closes this window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using priteZaCommon;
using priteZaCommon.DTO;
using quateRo.ViewModel;
using quateRo.ViewModel.Sql;
using NLog;
using Trigger = priteZaCommon.DTO.Trigger;

namespace quateRo.View.Alerts
{
    /// <summary>
    /// A copy of a trigger that also records the alerter it came from, so that rows from different
    /// servers can share one grid.
    /// </summary>
    public class ComparableTrigger : Trigger
    {
        public string ServerName { get; set; }
        public InstanceType InstanceType { get; set; }
        public string ServerGroupName { get; set; }

        public ComparableTrigger()
        {
        }

        /// <summary>
        /// Copies only the settings listed below. Description is cleared instead of being taken
        /// from t, and the server name, instance type and group come from the alerter that owns t.
        /// </summary>
        public ComparableTrigger(Trigger t, string serverName,  InstanceType instanceType, string serverGroupName) 
        {
            EmailAddressMajor = t.EmailAddressMajor;
            EmailAddressMinor = t.EmailAddressMinor;
            Enabled = t.Enabled;
            ServerGroupName = serverGroupName;
            Frequency = t.Frequency;
            ThresholdUsed = t.ThresholdUsed;
            IgnoreDbList = t.IgnoreDbList;
            MajorRecipientGroups = t.MajorRecipientGroups;
            MajorRecipients = t.MajorRecipients;
            MajorThreshold = t.MajorThreshold;
            MinorRecipientGroups = t.MinorRecipientGroups;
            MinorRecipients = t.MinorRecipients;
            MinorThreshold = t.MinorThreshold;
            Name = t.Name;
            SendEmail = t.SendEmail;
            SendEmailMinor = t.SendEmailMinor;
            SendPagerDutyMajor = t.SendPagerDutyMajor;
            SendPagerDutyMinor = t.SendPagerDutyMinor;
            SendSlack = t.SendSlack;
            SendSlackMinor = t.SendSlackMinor;
            ServerName = serverName;
            WriteToEventLog = t.WriteToEventLog;
            WriteToEventLogMinor = t.WriteToEventLogMinor;
         
            DurationUsed = t.DurationUsed;
            Description = "";
            InstanceType = instanceType;


        }
    }


    /// <summary>
    /// Interaction logic for AlertCompare.xaml
    /// </summary>
    public partial class AlertCompare : MahApps.Metro.Controls.MetroWindow
    {
        static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Names of the triggers on the first collected alerter, used as the combo's items.
        /// </summary>
        List<string> AlertNames = new List<string>();
        /// <summary>
        /// The rows shown in the grid. The same list instance is cleared and refilled on every
        /// rebind.
        /// </summary>
        List<ComparableTrigger> TriggerList = new List<ComparableTrigger>();
        /// <summary>
        /// Filled once when the window opens. Later rebinds reuse it and do not scan the server
        /// list again.
        /// </summary>
        List<DesktopAlerterVM> AlerterVMList = new List<DesktopAlerterVM>();


        /// <summary>
        /// The name of initialTrigger preselects the combo and decides what the grid shows first.
        /// </summary>
        public AlertCompare(Trigger initialTrigger)
        {
            this.InitializeComponent();
            GetAlertsConfigs(initialTrigger);
        }

        private void GetAlertsConfigs(Trigger initialTrigger)
        {

            // Any exception while collecting is only logged, and the window stays open with
            // whatever was gathered before the failure.
            try
            {
                // Alerters come from two kinds of entries: controllable servers expose theirs
                // through GetAlerterVm, and SQL server nodes keep it among their children.
                foreach (var item in App.Mw.EnvVm.ServerVmsMasterList)
                {
                    if (item is IControllableServerObjectVm itemz)
                    {
                        // An Azure server has none: its databases hold the alerters.
                        if (itemz.GetAlerterVm() is DesktopAlerterVM alerter)
                            AlerterVMList.Add(alerter);
                    }
                    else if (item is SqlServerVMDt svr)
                    {
                        foreach (var ser in svr.Children)
                        {
                            // Matches on the exact runtime type name, so a subclass of SqlAlertsVM
                            // would not be picked up here.
                            if (ser.GetType().Name == "SqlAlertsVM")
                            {
                                AlerterVMList.Add((DesktopAlerterVM)ser);
                            }
                        }
                    }
                }



                // Only the first alerter supplies names, so a trigger that exists only on other
                // alerters cannot be chosen from the combo.
                var firstAlerter = AlerterVMList.FirstOrDefault();
                if (firstAlerter == null)
                    _logger.Info("No alertervm found");
                else
                {
                    foreach (var item in firstAlerter.Triggers.ListTriggers)
                    {
                        AlertNames.Add(item.Name);
                    }
                    AlertCombo.ItemsSource = AlertNames;
                    // Setting SelectedItem may fire the combo's SelectionChanged handler, which
                    // rebinds the grid before the explicit call below does it again.
                    AlertCombo.SelectedItem = initialTrigger.Name;
                }


                // Also runs when no alerter was found; the grid is then bound to an empty list.
                BindAllTriggersOfType(initialTrigger.Name);

            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

        }

        /// <summary>
        /// Compares names exactly and case-sensitively across every collected alerter. For example,
        /// three alerters that each have a trigger with this name give three rows, and an alerter
        /// holding two triggers with the name adds two.
        /// </summary>
        private void BindAllTriggersOfType(string triggerName)
        {
            TriggerList.Clear();
            foreach (var avm in AlerterVMList)
            {
                foreach (var t in avm.Triggers.ListTriggers)
                {
                    if (t.Name == triggerName)
                    {
                        var ctrig = new ComparableTrigger(t, avm.InstanceName, avm.InstanceType,
                            avm.GroupName);
                        TriggerList.Add(ctrig);
                    }
                }
            }

            // Clearing the source first makes the grid re-read TriggerList, because the same list
            // instance is assigned again.
            this.DataGridTriggers.ItemsSource = null;
            this.DataGridTriggers.ItemsSource = TriggerList;

        }

  

        private void dataGridCurrentAlerts_KeyUp(object sender, KeyEventArgs e)
        {
            BindSelectedTrigger();
        }


        private void dataGridCurrentAlerts_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BindSelectedTrigger();
        }

        /// <summary>
        /// Shows only the major recipients and groups, one per line, and each entry is followed by
        /// a newline. For example, recipients a and b give "a\nb\n". Minor recipients are not
        /// shown.
        /// </summary>
        private void BindSelectedTrigger()
        {
            // Every row is a ComparableTrigger, so the cast to its base Trigger holds whenever a
            // row is active.
            var trigger = (Trigger)this.DataGridTriggers.ActiveItem;
            if (trigger == null)
                return;

            var sb = "";
            foreach (Recipient item in trigger.MajorRecipients)
            {
                    sb += item.Email + "\n";
            }

            EmailsText.Text = sb;

             sb = "";
            foreach (TriggerRecipientGroup item in trigger.MajorRecipientGroups)
            {
                sb += item.Name + "\n";
            }

            EmailGroupsText.Text = sb;

            FilterText.Text = trigger.IgnoreDbList;

        }

        private void DataGridCurrentAlerts_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void DataGrid_MouseMove(object sender, MouseEventArgs e)
        {

        }

        private void DataGrid_MouseLeave(object sender, MouseEventArgs e)
        {

        }
        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
        }
        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {

        }

        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
        }

        private void AlertCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo's items are the strings in AlertNames, so the selected item is the trigger
            // name itself.
            var selectedTriggerType = (sender as ComboBox).SelectedItem as string;
            BindAllTriggersOfType(selectedTriggerType);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ButtonEdit_Click(object sender, RoutedEventArgs e)
        {
            var tb = (ComparableTrigger) DataGridTriggers.ActiveItem;
            if (tb == null)
                return;

            App.AddFeatureUse("EntShowAlertConfig");


            // Searches only the direct children of the first tree source, and only SQL server
            // nodes whose Name equals the row's ServerName.
            var rootNode = App.Mw.EnvVm.TreeviewSourceVmList[0];
            SqlAlertsVM innerChild = null;

            for (var i = 0; i < rootNode.Children.Count; i++)
            {

                if (rootNode.Children[i] is SqlServerVMDt svr)
                {
                    if (svr.Name == tb.ServerName)
                    {
                        svr.IsExpanded = true;
                        foreach (var itemChild in svr.Children)
                        {
                            if (itemChild.GetType().Name == "SqlAlertsVM")
                            {
                                itemChild.IsExpanded = true;
                                itemChild.IsSelected = true;
                                innerChild = (SqlAlertsVM) itemChild;
                                // The alerts view opens before the trigger is looked up, so it
                                // stays shown even if no trigger with that name exists there.
                                App.Mw.ShowSqlAlerts(innerChild);
                                var myTrigger = innerChild.Triggers.ListTriggers
                                    .FirstOrDefault(x => x.Name == tb.Name);


                                if (myTrigger == null)
                                    break;

                                App.Mw.Alerts1.BindTriggerPropertyPanel(myTrigger);
                                App.Mw.Alerts1.HighlightTriggerInGrid(myTrigger);
                                App.Mw.Alerts1.TabConfigureAlerts.IsSelected = true;
                                // Leaves only the inner loop; the outer loop still checks the
                                // remaining root children.
                                break;
                            }
                        }
                    }
                }
            }

            // Closes in every case, including when no node or trigger matched.
            this.Close();
        }
    }
}
