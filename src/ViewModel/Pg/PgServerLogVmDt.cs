/*
 * Loads a server's log entries and log-related settings into UI collections, filters the displayed
 * entries by category checkboxes, and fetches deadlocks on request. When connected to the service,
 * Refresh gets settings and entries from it; otherwise it tests the settings and reads the log
 * through the model. It then lists each failing prerequisite and applies the filter. Each checkbox
 * setter reapplies the filter. The deadlocks view model calls RefreshDeadlocks through its
 * parent's LogVmDt, and a separate busy flag lets that run alongside a log refresh.
 */
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Pg;
using priteZaCommon.Model.Pg.PgServer;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Pg;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace quateRo.ViewModel.Pg
{
    public class PgServerLogVmDt : TreeViewItemVM
    {
        private string _logFile;
        private float _logSizeMb;
        private int _logEntriesRead;
        private bool _isRefreshing;
        private string _controlTitle;
        private bool _isDeadlocksSelected;
        private bool _isErrorSelected;
        private bool _isCheckpointSelected;
        private bool _isQuerySelected;
        private bool _isVacuumSelected;
        private bool _isOtherSelected;

        public string LogFile
        {
            get => _logFile;
            set
            {
                _logFile = value;
                OnPropertyChanged("LogFile");
            }
        }

        public float LogSizeMb
        {
            get => _logSizeMb;
            set
            {
                _logSizeMb = value;
                OnPropertyChanged("LogSizeMb");
            }
        }

        public int LogEntriesRead
        {
            get => _logEntriesRead;
            set
            {
                _logEntriesRead = value;
                OnPropertyChanged("LogEntriesRead");
            }
        }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set
            {
                _isRefreshing = value;
                OnPropertyChanged("IsRefreshing");
            }
        }

        public string ControlTitle
        {
            get => _controlTitle;
            set
            {
                _controlTitle = value;
                OnPropertyChanged("ControlTitle");
            }
        }

        /// <summary>
        /// Like the other five category setters, this raises the change and then rebuilds
        /// DisplayedLogEntries from AllLogEntries.
        /// </summary>
        public bool IsDeadlocksSelected
        {
            get => _isDeadlocksSelected;
            set
            {
                _isDeadlocksSelected = value;
                OnPropertyChanged("IsDeadlocksSelected");
                UpdateDisplayedLogRowFilter();
            }
        }

        public bool IsErrorSelected
        {
            get => _isErrorSelected;
            set
            {
                _isErrorSelected = value;
                OnPropertyChanged("IsErrorSelected");
                UpdateDisplayedLogRowFilter();
            }
        }

        public bool IsCheckpointSelected
        {
            get => _isCheckpointSelected;
            set
            {
                _isCheckpointSelected = value;
                OnPropertyChanged("IsCheckpointSelected");
                UpdateDisplayedLogRowFilter();
            }
        }

        public bool IsQuerySelected
        {
            get => _isQuerySelected;
            set
            {
                _isQuerySelected = value;
                OnPropertyChanged("IsQuerySelected");
                UpdateDisplayedLogRowFilter();
            }
        }

        public bool IsVacuumSelected
        {
            get => _isVacuumSelected;
            set
            {
                _isVacuumSelected = value;
                OnPropertyChanged("IsVacuumSelected");
                UpdateDisplayedLogRowFilter();
            }
        }

        public bool IsOtherSelected
        {
            get => _isOtherSelected;
            set
            {
                _isOtherSelected = value;
                OnPropertyChanged("IsOtherSelected");
                UpdateDisplayedLogRowFilter();
            }
        }

        /// <summary>
        /// Holds the subset of AllLogEntries that the checkbox filter picked.
        /// </summary>
        public AsyncObservableCollection<PgServer.LogEntry> DisplayedLogEntries { get; set; } =
            new AsyncObservableCollection<PgServer.LogEntry>();

        /// <summary>
        /// Holds every entry read by the last Refresh, unfiltered.
        /// </summary>
        public AsyncObservableCollection<PgServer.LogEntry> AllLogEntries { get; set; } =
            new AsyncObservableCollection<PgServer.LogEntry>();

        public AsyncObservableCollection<PgSettings> LogSettingsCollection { get; set; } =
            new AsyncObservableCollection<PgSettings>();

        public PgServerVm ParentPgServerVm;
        public PgServerLog ServerLogModel;
        public bool HasLoadedLog;
        /// <summary>
        /// Kept separate from IsRefreshing, so loading the log and fetching deadlocks do not block
        /// each other.
        /// </summary>
        protected bool _isRefreshingDeadlocks;

        #region CTor

        public PgServerLogVmDt()
        { }

        public PgServerLogVmDt(PgServerVm parent, bool lazyLoadChildren) :
            base(parent, lazyLoadChildren)
        {
            ParentPgServerVm = parent;
            ServerLogModel = ParentPgServerVm.ServerModel.ServerLog;
            _enabledIconPath = "Images\\report.png";
            _disabledIconPath = "Images\\Greyed\\report_grey.png";
            EnableIcon();

            ControlTitle = "Log";
            // All six categories start selected. Each assignment runs the filter, but it returns
            // at once because AllLogEntries is still empty.
            IsDeadlocksSelected = true;
            IsErrorSelected = true;
            IsCheckpointSelected = true;
            IsVacuumSelected = true;
            IsOtherSelected = true;
            IsQuerySelected = true;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Refreshes the DisplayedLogEntries based on the Displayed checkboxes.
        /// </summary>

        private void UpdateDisplayedLogRowFilter()
        {
            // With no entries, the filter returns without clearing DisplayedLogEntries. Refresh
            // clears both lists itself before loading.
            if (AllLogEntries.Count == 0)
                return;

            DisplayedLogEntries.Clear();

            foreach (var row in AllLogEntries)
            {
                // Writes to debug output only and does not affect which rows are shown.
                if (row.message.Contains("checkpoint "))
                    Debug.WriteLine("checkpoint line: " + row.message);
                // Categories are tested in order and the first match wins. For example, a row with
                // severity "ERROR" whose message contains "checkpoint " counts as an error and
                // shows only when IsErrorSelected. Deadlocks need the exact message "deadlock
                // detected", and all matches are case-sensitive, including the trailing spaces.
                var isFound = false;
                if (row.message == "deadlock detected")
                {
                    isFound = true;
                    if (IsDeadlocksSelected)
                        DisplayedLogEntries.Add(row);
                }
                else if (row.error_severity == "ERROR")
                {
                    isFound = true;
                    if (IsErrorSelected)
                        DisplayedLogEntries.Add(row);
                }
                else if (row.message.Contains("checkpoint "))
                {
                    isFound = true;
                    if (IsCheckpointSelected)
                        DisplayedLogEntries.Add(row);
                }
                else if (row.message.Contains("vacuum "))
                {
                    isFound = true;
                    if (IsVacuumSelected)
                        DisplayedLogEntries.Add(row);
                }
                else if (row.message.Contains("duration: "))
                {
                    isFound = true;
                    if (IsQuerySelected)
                        DisplayedLogEntries.Add(row);
                }

                // Rows that match no category fall under Other.
                if (isFound == false && IsOtherSelected)
                    DisplayedLogEntries.Add(row);
            }
        }

        public async Task Refresh()
        {
            // A second call while loading returns at once. The flag is reset after the catch
            // block, so a failed load does not block later ones.
            if (IsRefreshing) return;
            IsRefreshing = true;
            // Both lists are emptied before loading, so a load that fails leaves them empty rather
            // than stale.
            DisplayedLogEntries.Clear();
            AllLogEntries.Clear();
            try
            {
                List<PgServer.LogEntry> l;
                if (App.IsConnectedToPriteZaService)
                {
                    // Service values are copied into the local settings model, so the checks below
                    // read them the same way as after a local test. A null reply keeps the
                    // previous values.
                    var ls = await App.PriteZaServerProxy.Service.GetPgLogSettings(ParentPgServerVm.ServerModel.Name);
                    if (ls != null)
                    {
                        ServerLogModel.Settings.LogFile = ls.LogFile;
                        ServerLogModel.Settings.LogSizeMb = ls.LogSizeMb;
                        ServerLogModel.Settings.LoggingCollectorEnabled = ls.LoggingCollectorEnabled;
                        ServerLogModel.Settings.LoggingDestinationIncludesCsv = ls.LoggingDestinationIncludesCsv;
                        ServerLogModel.Settings.FileFdwExtensionEnabled = ls.FileFdwExtensionEnabled;
                        ServerLogModel.Settings.FileServerCreated = ls.FileServerCreated;
                    }
                    var settings = await App.PriteZaServerProxy.Service.GetPgServerSettings(ParentPgServerVm.ServerModel.Name);
                    // A null reply keeps the server's previous settings list.
                    if (settings != null) ParentPgServerVm.ServerModel.PgSettingsList = settings;
                }
                else
                {
                    await ServerLogModel.TestLogSettings();
                }

                // Only settings whose category contains "Logging" are shown.
                LogSettingsCollection.Clear();
                foreach (var setting in ParentPgServerVm.ServerModel.PgSettingsList)
                {
                    if (setting.category.Contains("Logging"))
                    {
                        LogSettingsCollection.Add(setting);
                    }
                }

                ClearErrorMessages();
                if (!ServerLogModel.Settings.LoggingCollectorEnabled.IsEnabled)
                    AddErrorToUi("Logging Collector Not Enabled");
                if (!ServerLogModel.Settings.LoggingDestinationIncludesCsv.IsEnabled)
                    AddErrorToUi("Logging Destination Does NOT Include CSV");
                if (!ServerLogModel.Settings.FileFdwExtensionEnabled.IsEnabled)
                    AddErrorToUi("File Fdw Extension Not Enabled");
                if (!ServerLogModel.Settings.FileServerCreated.IsEnabled)
                    AddErrorToUi("File Server Not Created");

                // Unlike the deadlocks view, entries are loaded even when a prerequisite failed.
                if (App.IsConnectedToPriteZaService)
                {
                    l = await App.PriteZaServerProxy.Service.GetPgLogEntries(ParentPgServerVm.ServerModel.Name, -1);
                }
                else
                {
                    l = await ParentPgServerVm.ServerModel.ServerLog.ReadLog();
                }

                foreach (var le in l)
                {
                    AllLogEntries.Add(le);
                }

                LogEntriesRead = AllLogEntries.Count;
                LogFile = ServerLogModel.Settings.LogFile;
                LogSizeMb = ServerLogModel.Settings.LogSizeMb;

                // Applies the current checkbox choices to the freshly loaded entries.
                UpdateDisplayedLogRowFilter();

                // Set only when the whole load finished without an exception.
                HasLoadedLog = true;
            }
            catch (Exception e)
            {
                // Exceptions only reach debug output, and the lists are left in whatever state the
                // load had reached.
                Debug.WriteLine(e.Message);
            }

            IsRefreshing = false;
        }

        public async Task<List<PgDeadlock>> RefreshDeadlocks()
        {
            // Returns null when a deadlock fetch is already running or when one throws. Otherwise
            // it returns the list from the service or from the log model.
            if (_isRefreshingDeadlocks) return null;
            _isRefreshingDeadlocks = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    var dds = await App.PriteZaServerProxy.Service.GetPgDeadlocks(ParentPgServerVm.ServerModel.Name);
                    return dds;
                }

                var d = await ServerLogModel.GetAllDeadlocks();
                return d;
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
            }
            finally
            {
                // The finally block clears the flag on the early returns as well as after an
                // exception.
                _isRefreshingDeadlocks = false;
            }

            return null;
        }

        #endregion
    }
}
