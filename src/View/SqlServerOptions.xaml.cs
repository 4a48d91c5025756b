/*
 * Shows a dialog for editing one SQL Server instance's sampling, timeout, logging and
 * maintenance-window settings. SetUi fills the controls from SqlServerVm first. When the app is
 * connected to the service, GetServiceServers then overwrites them with the matching Server
 * element from the service's servers XML. okButton_Click copies the control values back into the
 * view model and writes each one as an attribute through Helper.WriteServersFileAttribute. SetUi
 * reads SqlServerVm, so that property must be set before it runs; the second constructor sets it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using NLog;

using priteZaCommon;
using priteZaCommon.DTO;
using quateRo.ViewModel.Sql;

using MahApps.Metro.Controls;
using Xceed.Wpf.Toolkit;

namespace quateRo.View
{
    // ReSharper disable once RedundantExtendsListEntry
    public partial class SqlServerOptions : MetroWindow

    {
        /// <summary>
        /// Used as the Type filter when reading server settings and as the type argument when
        /// writing them, so both sides address the same kind of Server element.
        /// </summary>
        private readonly string _instanceTypeString = priteZaCommon.InstanceType.SqlServer.ToString();
        /// <summary>
        /// Assigned only when GetServiceServers finds a matching Server element; otherwise it keeps
        /// its previous value, which starts as null.
        /// </summary>
        private XElement _settingServerElement;
        #region Constructors and Destructors
            private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
            /// <summary>
            /// Sets Owner to the main window but leaves SqlServerVm null, so SetUi fails until the
            /// property is assigned.
            /// </summary>
            public SqlServerOptions()
        {
            this.InitializeComponent();
            Owner = App.Mw;
        }

        /// <summary>
        /// Starts the heavy-queries box unchecked, so false is saved unless the service supplies a
        /// value. Owner is not set on this path.
        /// </summary>
        public SqlServerOptions(SqlServerVMDt sqlServerVM)
        {
            InitializeComponent();
            SqlServerVm = sqlServerVM;
            checkServiceHeavyQueries.IsChecked = false;
        }
        #endregion


        #region Properties

        public SqlServerVMDt SqlServerVm { get; set; }

        public List<int> SampleFrequencyValues { get;  set; }

       #endregion

        #region Methods
        /// <summary>
        /// get any serverside set options
        /// </summary>
        /// <returns></returns>
        private async Task GetServiceServers()
        {

            // Any exception is logged and swallowed. The cursor reset below sits outside the try,
            // so the wait cursor is cleared on both success and failure.
            try
            {
                Cursor = Cursors.Wait;
                // Replaces the app-wide App.ServersXMLFile with the service's copy before it is
                // searched.
                ServersMeta servers = await App.PriteZaServerProxy.Service.RequestServers();
                App.ServersXMLFile = servers.ServersXMLFile;

                // Matches on both Type and Name. A Server element lacking either attribute makes
                // Value throw, and the catch below handles that.
                IEnumerable<XElement> serverList =
                    App.ServersXMLFile.Descendants("Server").Where(
                        server => server.Attribute("Type").Value == _instanceTypeString && server.Attribute("Name").Value == SqlServerVm.ServerModel.Name);


                // With no match, the controls keep the local values that SetUi set just before
                // this call.
                if (serverList.FirstOrDefault() != null)
                {
                    _settingServerElement = serverList.First();
                    // Attributes are parsed in this order. If one is missing or unparsable, the
                    // controls above it already show service values and the ones below keep their
                    // local values.
                    ComboBoxSampleSeconds.SelectedValue = int.Parse(_settingServerElement.Attribute("RefreshInterval").Value);
                    queryTimeoutSecondsPicker.Value = int.Parse(_settingServerElement.Attribute("QueryTimeoutSeconds").Value);
                    retryConnectionMinutes.Value = int.Parse(_settingServerElement.Attribute("RetryConnectionMinutes").Value);
                    checkWriteToLog.IsChecked = bool.Parse(_settingServerElement.Attribute("WriteToLog").Value);
                    backgroundIntervalMinutes.Value = int.Parse(_settingServerElement.Attribute("BackgroundSamplingIntervalMinutes").Value);
                    checkDeadlockDetection.IsChecked = bool.Parse(_settingServerElement.Attribute("DetectDeadlockDetails").Value);
                    checkServiceHeavyQueries.IsChecked = bool.Parse(_settingServerElement.Attribute("AllowClientHeavyQueries").Value);
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            Cursor = Cursors.Arrow;
        }

        


        /// <summary>
        ///  Set form UI
        /// </summary>
        /// <returns></returns>
        public async Task SetUi()
        {
            Title = SqlServerVm.ServerModel.DisplayName + " - Instance Settings";
            // These are the only refresh choices, in seconds, that the combo offers.
            SampleFrequencyValues = new List<int> { 60, 30, 10, 5, 2 };
            ComboBoxSampleSeconds.ItemsSource = SampleFrequencyValues;

            // The local values come first; the service's settings for this server replace them.
            ComboBoxSampleSeconds.SelectedValue = SqlServerVm.ServerModel.RefreshIntervalSecs;
            queryTimeoutSecondsPicker.Value = SqlServerVm.ServerModel.QueryTimeoutSeconds;
            retryConnectionMinutes.Value = SqlServerVm.ServerModel.RetryConnectionMinutes;
            checkWriteToLog.IsChecked = SqlServerVm.WriteToLog;
            backgroundIntervalMinutes.Value = SqlServerVm.ServerModel.BackgroundSamplingIntervalMinutes;
            checkDeadlockDetection.IsChecked = SqlServerVm.ServerModel.DetectDeadlockDetails;

            // The heavy-queries option is shown and loaded only when connected. Otherwise it stays
            // hidden with its constructor value, which is still saved on OK.
            if (App.IsConnectedToPriteZaService)
            {
                checkServiceHeavyQueries.Visibility = Visibility.Visible;
                labelServiceHeavyQueries.Visibility = Visibility.Visible;
                await GetServiceServers();

            }
            else
            {
                checkServiceHeavyQueries.Visibility = Visibility.Collapsed;
                labelServiceHeavyQueries.Visibility = Visibility.Collapsed;
            }

            // set wind combos 
            foreach (ComboBoxItem item in WeeklyStartDayCombo.Items)
            {
                item.IsSelected = false;
                // Selects the item whose text equals WeeklyDay. With no match nothing stays
                // selected, and okButton_Click then falls back to index 0.
                if (item.Content.ToString() == SqlServerVm.MaintenanceWindows.WeeklyDay)
                {
                    item.IsSelected = true;
                }
            }

            try
            {
                // Expects "HH:mm": characters 0-1 are the hour and 3-4 the minute, so "02:30"
                // gives 2 and 30. Today's date is attached only because the picker holds a
                // DateTime.
                string st = SqlServerVm.MaintenanceWindows.DailyStartTime;
                // A string shorter than five characters or a non-numeric part throws here. The
                // remaining maintenance controls are then skipped.
                string hr = st.Substring(0, 2);
                string min = st.Substring(3, 2);
                DateTime now = DateTime.Now;
                DateTime wStartTime = new DateTime(now.Year, now.Month, now.Day, int.Parse(hr), int.Parse(min),0);
                DailyStartTime.Value = wStartTime;


                st = SqlServerVm.MaintenanceWindows.WeeklyStartTime;
                hr = st.Substring(0, 2);
                min = st.Substring(3, 2);
                now = DateTime.Now;
                wStartTime = new DateTime(now.Year, now.Month, now.Day, int.Parse(hr), int.Parse(min), 0);
                WeeklyStartTime.Value = wStartTime;

                DailyDuration.Value = SqlServerVm.MaintenanceWindows.DailyDurationHours;
                WeeklyDuration.Value = SqlServerVm.MaintenanceWindows.WeeklyDurationHours;
            }
            catch (Exception ex)
            {
                // Parse failures go only to debug output, and the untouched controls keep their
                // XAML defaults.
                Debug.WriteLine(ex);
            }
        }
        #endregion

        #region Event Handling
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // maint windows
                string dailyStartTime = "";
                string weeklyStartTime = "";
                // This is the reverse of the parsing in SetUi: hour 9 and minute 5 become "09:05".
                // An empty picker makes .Value throw, and the catch below handles it.
                dailyStartTime = DailyStartTime.Value.Value.Hour.ToString().PadLeft(2, '0') + ":" +
                                 DailyStartTime.Value.Value.Minute.ToString().PadLeft(2, '0');
                weeklyStartTime = WeeklyStartTime.Value.Value.Hour.ToString().PadLeft(2, '0') + ":" +
                                  WeeklyStartTime.Value.Value.Minute.ToString().PadLeft(2, '0');
               

                // Feature use is recorded before any value is copied, so it counts even if a later
                // step throws.
                App.AddFeatureUse("SqlServerOptionsSave", null);

                SqlServerVm.ServerModel.RefreshIntervalSecs = int.Parse(ComboBoxSampleSeconds.SelectedValue.ToString());
                SqlServerVm.ServerModel.QueryTimeoutSeconds = int.Parse(queryTimeoutSecondsPicker.Value.ToString());
                SqlServerVm.ServerModel.RetryConnectionMinutes = int.Parse(retryConnectionMinutes.Value.ToString());
              
                // Casting a null IsChecked throws here. Assignments made before this line stay in
                // the view model.
                SqlServerVm.WriteToLog = (bool)checkWriteToLog.IsChecked;
                SqlServerVm.ServerModel.BackgroundSamplingIntervalMinutes = int.Parse(backgroundIntervalMinutes.Value.ToString());
                SqlServerVm.ServerModel.DetectDeadlockDetails = (bool)checkDeadlockDetection.IsChecked;
                SqlServerVm.AllowClientHeavyServiceQueries = (bool)checkServiceHeavyQueries.IsChecked;
                // With no day chosen, the first item is selected so that the ToString call below
                // has a value.
                if (WeeklyStartDayCombo.SelectedValue == null)
                {
                    WeeklyStartDayCombo.SelectedIndex = 0;
                }

                SqlServerVm.MaintenanceWindows.WeeklyDay = WeeklyStartDayCombo.SelectedValue.ToString();
                SqlServerVm.MaintenanceWindows.WeeklyDurationHours = int.Parse(WeeklyDuration.Value.ToString());
                SqlServerVm.MaintenanceWindows.DailyDurationHours = int.Parse(DailyDuration.Value.ToString());
                SqlServerVm.MaintenanceWindows.DailyStartTime = dailyStartTime;
                SqlServerVm.MaintenanceWindows.WeeklyStartTime = weeklyStartTime;
                // Runs only after all five MaintenanceWindows fields are assigned, so the summary
                // reflects the new values.
                SqlServerVm.SetMaintWindowSummary();

                // save to server xml file
                Helper.WriteServersFileAttribute(SqlServerVm.ServerModel.Name, _instanceTypeString, "RefreshInterval",
                    ComboBoxSampleSeconds.SelectedValue.ToString(), false);
                // Each setting is written as an attribute on the Server element found by name and
                // instance type, using the control's string form, e.g. "True" for a checked box.
                Helper.WriteServersFileAttribute(SqlServerVm.ServerModel.Name, _instanceTypeString, "QueryTimeoutSeconds",
                    queryTimeoutSecondsPicker.Value.ToString(), false);
                Helper.WriteServersFileAttribute(SqlServerVm.ServerModel.Name, _instanceTypeString, "RetryConnectionMinutes",
                    retryConnectionMinutes.Value.ToString(), false);
                Helper.WriteServersFileAttribute(SqlServerVm.ServerModel.Name, _instanceTypeString, "WriteToLog",
                    checkWriteToLog.IsChecked.ToString(), false);
                Helper.WriteServersFileAttribute(SqlServerVm.ServerModel.Name, _instanceTypeString, "DetectDeadlockDetails",
                    checkDeadlockDetection.IsChecked.ToString(), false);
                Helper.WriteServersFileAttribute(SqlServerVm.ServerModel.Name, _instanceTypeString,
                    "BackgroundSamplingIntervalMinutes",
                    backgroundIntervalMinutes.Value.ToString(), false);
             
                // maint wind
                Helper.WriteServersFileAttribute(SqlServerVm.ServerModel.Name, _instanceTypeString, "MaintWindowDailyStartTime", SqlServerVm.MaintenanceWindows.DailyStartTime, false);
                Helper.WriteServersFileAttribute(SqlServerVm.ServerModel.Name, _instanceTypeString, "MaintWindowDailyDurationHours", SqlServerVm.MaintenanceWindows.DailyDurationHours.ToString(), false);
                Helper.WriteServersFileAttribute(SqlServerVm.ServerModel.Name, _instanceTypeString, "MaintWindowWeeklyDay", SqlServerVm.MaintenanceWindows.WeeklyDay, false);
                Helper.WriteServersFileAttribute(SqlServerVm.ServerModel.Name, _instanceTypeString, "MaintWindowWeeklyStartTime", SqlServerVm.MaintenanceWindows.WeeklyStartTime, false);
                // This is the only call passing true, and it stays last in the sequence.
                Helper.WriteServersFileAttribute(SqlServerVm.ServerModel.Name, _instanceTypeString, "MaintWindowWeeklyDurationHours", SqlServerVm.MaintenanceWindows.WeeklyDurationHours.ToString(), true);

            }
            catch (Exception ex)
            {
                // The error is logged and queued to the app. There is no rollback, so the view
                // model and file may be partly updated.
                string myMsg = "Settings save error: " + ex.Message;
                logger.Error(myMsg);
               App.EnqueueException(ex, "Settings save error");

            }
            // This sits outside the try, so the dialog reports success even when saving threw.
            DialogResult = true;
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel copies nothing from the controls into the view model or the servers file.
            DialogResult = false;
        }
        #endregion
    }
}
