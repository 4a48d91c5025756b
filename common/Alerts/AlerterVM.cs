/*
 * Runs alerting for one monitored instance and keeps its alert lists in step with the bound UI
 * collections. Refresh tests each enabled trigger through the AlertEngine held in Alerts, which
 * raises or stops alerts and fires events. The constructor's handlers queue those alerts in two
 * pending lists under one lock, and Refresh drains the lists after testing to send notifications
 * and resolve Jira issues. Changed alerts wait in the engine's AlertsToUpdateInDb queue until
 * UpdateAlertsLocal writes them to the local alerts file, which is opened by whichever method
 * first needs it, as the trigger file is. Subclasses supply settings, trigger tests and snooze
 * storage through the virtual members.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Atlassian.Jira;
using priteZaCommon.DTO;
using priteZaCommon.Model;

namespace priteZaCommon.Vm
{
    /// <summary>
    /// The alerts node of one monitored instance. In direct mode it tests the instance's triggers
    /// on each refresh (not while snoozed or inside a maintenance window), raises and ends alerts,
    /// stores them in the local alerts file and sends the notifications the triggers ask for.
    /// </summary>
    public abstract class AlerterVM : TreeViewItemVM
    {
        private readonly string _localAppDataFolder;
        /// <summary>
        /// Alerts raised since the last drain. This list and _stoppedAlerts are both guarded by
        /// locking this list object.
        /// </summary>
        private readonly List<Alert> _pendingNotifications = new List<Alert>();
        /// <summary>
        /// Alerts that ended since the last drain. Refresh reads this list to move their Jira
        /// issues to Done.
        /// </summary>
        private readonly List<Alert> _stoppedAlerts = new List<Alert>();
        private string _currentAlertsTitle;
        private bool _isBusy;
        private bool _isSnoozed;
        private string _snoozeStatusText;

        protected ITriggerManager _TriggerManager;
        protected BackgroundWorker _bgwSendAlertUpdatesToServer;
        protected List<Alert> _listAlertHistory = new List<Alert>();

        protected string _slackWebHookUrl;
        protected string _slackUserName;
        protected string _slackChannel;
        protected bool _slackIncludeMinor;
        protected bool _slackSendSummary;
        protected string _teamsMajorUrl;
        protected string _teamsMinorUrl;
        protected string _sendGridApiKey;
        protected string _pagerDutyIntegrationKey;
        protected string _jiraServerUrl;
        protected string _jiraProject;
        protected string _jiraUser;
        protected string _jiraKey;
        protected string _jiraIssueType;
        protected bool _jiraAutoComplete;
        protected string _sMTPServer;
        protected string _sMTPUser;
        protected string _sMTPPort;
        protected string _enableSSL;
        protected string _sMTPPassword;
        protected string _sMTPCc;
        protected string _emailFrom;
        protected bool _groupAlerts;

        protected AlerterVM(string localAppDataFolder, InstanceType instanceType, XElement serverConfigXml,
            string enabledIconPath, string disabledIconPath, bool isLiteMode)
            : base(null, false, enabledIconPath, disabledIconPath, isLiteMode)
        {
            _localAppDataFolder = localAppDataFolder;
            InstanceType = instanceType;
            MaintenanceWindows = ReadMaintenanceWindows(serverConfigXml);
            Alerts = new AlertEngine(this);
            // The engine fires these events while Refresh tests triggers. The alerts are only
            // queued here, so notifying happens once, after all triggers are tested.
            Alerts.AlertRaised += (s, alert) =>
            {
                lock (_pendingNotifications)
                {
                    _pendingNotifications.Add(alert);
                }
            };
            Alerts.AlertStopped += (s, alert) =>
            {
                lock (_pendingNotifications)
                {
                    // The lock is taken on _pendingNotifications, not on this list, so a single
                    // lock covers both queues.
                    _stoppedAlerts.Add(alert);
                }
            };
        }

        public AlertEngine Alerts { get; }
        public AlertTriggers Triggers { get; } = new AlertTriggers();
        public TriggerDbFile TriggerDb { get; private set; }
        public AlertsDbFile AlertsDb { get; private set; }
        public IAlertingModel DbModel { get; set; }
        public string InstanceName { get; set; }
        public InstanceType InstanceType { get; }
        public string GroupName { get; set; }
        /// <summary>
        /// Read on each refresh: the server's options change the object the server view model
        /// shares with its alerter.
        /// </summary>
        public MaintenanceWindows MaintenanceWindows { get; set; }

        public AsyncObservableCollection<Alert> CurrentDisplayedAlertsCollection { get; } = new AsyncObservableCollection<Alert>();
        public AsyncObservableCollection<Alert> AlertHistoryCollection { get; } = new AsyncObservableCollection<Alert>();
        public AsyncObservableCollection<Alert> UnclearedAlertsCollection { get; } = new AsyncObservableCollection<Alert>();

        /// <summary>
        /// Alert changes (e.g. cleared by the user) still to be sent to the service.
        /// </summary>
        public List<Alert> ListAlertsToUpdateOnServer { get; } = new List<Alert>();

        /// <summary>
        /// Set on refreshes that ran the every-minute queries; only those raise new alerts.
        /// </summary>
        public bool CreateNewAlerts { get; set; } = true;

        public bool WriteToEventLogFlag { get; set; }
        public string EventLogPerms { get; set; }
        public bool ProductAllowsSendNotifications { get; set; } = true;
        public DateTime? SnoozeEndDt { get; set; }

        public string CurrentAlertsTitle
        {
            get => _currentAlertsTitle;
            set
            {
                _currentAlertsTitle = value;
                OnPropertyChanged(nameof(CurrentAlertsTitle));
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        public bool IsSnoozed
        {
            get => _isSnoozed;
            private set
            {
                _isSnoozed = value;
                OnPropertyChanged(nameof(IsSnoozed));
            }
        }

        public string SnoozeStatusText
        {
            get => _snoozeStatusText;
            private set
            {
                _snoozeStatusText = value;
                OnPropertyChanged(nameof(SnoozeStatusText));
            }
        }

        private static MaintenanceWindows ReadMaintenanceWindows(XElement serverConfigXml)
        {
            // With a null config every attribute reads as null.
            string Attr(string name) => serverConfigXml?.Attribute(name)?.Value;
            // A missing or non-numeric duration leaves TryParse's result at 0 hours.
            int.TryParse(Attr("MaintWindowDailyDurationHours"), out var dailyHours);
            int.TryParse(Attr("MaintWindowWeeklyDurationHours"), out var weeklyHours);
            return new MaintenanceWindows
            {
                DailyStartTime = Attr("MaintWindowDailyStartTime"),
                DailyDurationHours = dailyHours,
                WeeklyDay = Attr("MaintWindowWeeklyDay"),
                WeeklyStartTime = Attr("MaintWindowWeeklyStartTime"),
                WeeklyDurationHours = weeklyHours
            };
        }

        public void OpenTriggerFile()
        {
            try
            {
                TriggerDb = TriggerDbFile.Open(_localAppDataFolder);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not open the trigger file");
            }
        }

        public void OpenAlertsFile()
        {
            try
            {
                AlertsDb = AlertsDbFile.Open(_localAppDataFolder);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not open the alerts file");
            }
        }

        public virtual Task GetTriggerData()
        {
            if (TriggerDb == null)
            {
                OpenTriggerFile();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Loads the instance's triggers from the local trigger file. An instance with none yet gets
        /// the built-in triggers of its type, which are stored for it.
        /// </summary>
        public void PopulateTriggerList()
        {
            if (TriggerDb == null)
            {
                OpenTriggerFile();
            }
            if (TriggerDb == null)
            {
                return;
            }
            // Blocks on the task because this method is synchronous.
            var triggers = TriggerDb.GetTriggers(InstanceName, InstanceType).Result;
            if (triggers.Count == 0)
            {
                // The defaults are written back so the next load finds stored triggers and does
                // not create them again.
                triggers = AlertEngine.CreateDefaultTriggers(InstanceType);
                TriggerDb.WriteTriggers(InstanceName, InstanceType, triggers);
            }
            Triggers.ListTriggers = new AsyncObservableCollection<Trigger>(triggers);
            // A stored snooze end still in the future makes the instance start snoozed.
            var snoozeTime = TriggerDb.GetSnoozeEndTime(InstanceName, InstanceType);
            if (snoozeTime != null)
            {
                SetSnoozeEndTime(snoozeTime);
            }
        }

        /// <summary>
        /// Tests every enabled trigger, Major first: a trigger over its Major threshold raises a
        /// Major alert, otherwise one over its Minor threshold a Minor alert, otherwise its alerts
        /// end. Nothing is tested while snoozed or inside a maintenance window. New alerts are then
        /// stored and notified.
        /// </summary>
        public async Task Refresh(bool refreshData)
        {
            // A null SnoozeEndDt compares as false, so no snooze end means not snoozed. A null
            // MaintenanceWindows means never in a window.
            if (SnoozeEndDt > DateTime.Now || MaintenanceWindows?.IsCurrentTimeInWindow() == true)
            {
                return;
            }
            // Without fresh data only the stored alerts and notifications are brought up to date.
            var triggers = refreshData ? Triggers.ListTriggers.Where(x => x.Enabled).ToList() : new List<Trigger>();
            foreach (var trigger in triggers)
            {
                try
                {
                    // Major is tested first, and Minor only when Major fails. A value over both
                    // thresholds therefore raises a Major alert only.
                    if (await TestTrigger(trigger, AlertEngine.Major))
                    {
                        // When CreateNewAlerts is false, a trigger that fires raises nothing and
                        // stops nothing, so its current alerts stay as they are.
                        if (CreateNewAlerts)
                        {
                            AddAlert(trigger, Describe(trigger, AlertEngine.Major), FormatValue(trigger));
                        }
                    }
                    else if (await TestTrigger(trigger, AlertEngine.Minor))
                    {
                        if (CreateNewAlerts)
                        {
                            // The Minor alert is added directly on the engine, while the Major
                            // alert goes through the overridable AddAlert.
                            Alerts.AddAlert(trigger, InstanceName, InstanceType, Describe(trigger, AlertEngine.Minor),
                                FormatValue(trigger), AlertEngine.Minor, FormatThreshold(trigger.MinorThreshold), "", "", "");
                        }
                    }
                    else
                    {
                        // Only a trigger that passes neither test ends its alerts on this
                        // instance.
                        Alerts.StopAlerts(trigger.Name, InstanceName);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"Testing trigger {trigger.Name} on {InstanceName}");
                }
            }

            // Writes the alerts raised or stopped above before notifications go out.
            UpdateAlertsLocal();
            List<Alert> raised, stopped;
            // Both queues are swapped out under the lock. Events fired while notifications are
            // being sent wait for the next refresh.
            lock (_pendingNotifications)
            {
                raised = _pendingNotifications.ToList();
                _pendingNotifications.Clear();
                stopped = _stoppedAlerts.ToList();
                _stoppedAlerts.Clear();
            }
            if (raised.Count > 0)
            {
                await SendNotifications(raised);
            }
            // Resolving is only attempted when some ended alert has a Jira issue.
            if (stopped.Any(x => !string.IsNullOrEmpty(x.JiraId)))
            {
                await ResolveJiraIssues(stopped);
            }
            // The Jira issues of the alerts are stored with them.
            UpdateAlertsLocal();
        }

        private string FormatValue(Trigger trigger)
        {
            // Example: 87.456 gives "87.46" and 90.0 gives "90". With no last value the result is
            // an empty string.
            return Alerts.GetLastValue(trigger.Name)?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
        }

        private static string FormatThreshold(double? threshold)
        {
            return threshold?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// Example: a value of 95 against a threshold of 90 gives "CPU is 95, over the … threshold
        /// of 90", with the priority text in the gap and any detail on a new line.
        /// </summary>
        private string Describe(Trigger trigger, string priority)
        {
            var threshold = priority == AlertEngine.Minor ? trigger.MinorThreshold : trigger.MajorThreshold;
            if (threshold == null)
            {
                // A trigger without a threshold for this priority falls back to its own
                // description.
                return trigger.Description;
            }
            // Any value other than "under", null included, reads as "over".
            var direction = trigger.LessThanMoreThan == "under" ? "under" : "over";
            var detail = Alerts.GetLastDetail(trigger.Name);
            return $"{trigger.Name} is {FormatValue(trigger)}, {direction} the {priority} threshold of {FormatThreshold(threshold)}" +
                   (string.IsNullOrEmpty(detail) ? "" : "\n" + detail);
        }

        /// <summary>
        /// Subclasses can override this to test a trigger another way. The base version asks the
        /// engine to test it against DbModel.
        /// </summary>
        protected virtual Task<bool> TestTrigger(Trigger trigger, string priority)
        {
            return Alerts.TestAlert(trigger, priority, DbModel);
        }

        protected virtual void AddAlert(Trigger trigger, string description, string value)
        {
            Alerts.AddAlert(trigger, InstanceName, InstanceType, description, value, AlertEngine.Major,
                FormatThreshold(trigger.MajorThreshold), "", "", "");
        }

        /// <summary>
        /// Reads the notification settings (addresses, hooks, keys) before notifications go out.
        /// </summary>
        protected virtual void RefreshAppSettings()
        {
        }

        /// <summary>
        /// The alert's trigger raises no more alerts on this instance, and the alert ends.
        /// </summary>
        public void AddIgnoreAlert(Alert alert)
        {
            // CurrentDisplayedAlerts is the lock this class takes around the engine's alert lists.
            lock (Alerts.CurrentDisplayedAlerts)
            {
                // The name is added only once, so ignoring the same alert twice leaves a single
                // entry.
                if (!Alerts.IgnoredAlertNames.Contains(alert.Name))
                {
                    Alerts.IgnoredAlertNames.Add(alert.Name);
                }
            }
            Alerts.StopAlerts(alert.Name, alert.Instance);
            UpdateUiLists();
        }

        /// <summary>
        /// Writes the queued alert changes to the local alerts file.
        /// </summary>
        public void UpdateAlertsLocal()
        {
            List<Alert> toSave;
            // The queue is emptied under its lock. Alerts queued while the file is being written
            // wait for the next call.
            lock (Alerts.AlertsToUpdateInDb)
            {
                toSave = Alerts.AlertsToUpdateInDb.ToList();
                Alerts.AlertsToUpdateInDb.Clear();
            }
            // With nothing to write, the alerts file is not opened.
            if (toSave.Count == 0)
            {
                return;
            }
            if (AlertsDb == null)
            {
                OpenAlertsFile();
            }
            // If the file still could not be opened, the write fails into the catch, so the alerts
            // stay queued.
            try
            {
                AlertsDb.SaveAlerts(toSave);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not write the alerts file");
                lock (Alerts.AlertsToUpdateInDb)
                {
                    // The alerts go back at the front, ahead of any queued meanwhile, so the next
                    // write keeps their order.
                    Alerts.AlertsToUpdateInDb.InsertRange(0, toSave);
                }
            }
        }

        public async Task GetAlertsHistoryFromLocal(DateTime? startTime, DateTime? endTime)
        {
            if (AlertsDb == null)
            {
                OpenAlertsFile();
            }
            // Pending changes are written first, so the history read back includes them.
            UpdateAlertsLocal();
            var history = await AlertsDb.GetAlertsHistory(InstanceName, InstanceType, startTime, endTime);
            lock (Alerts.CurrentDisplayedAlerts)
            {
                for (int i = 0; i < history.Count; i++)
                {
                    var alert = history[i];
                    alert.Alerter = this;
                    // The trigger is looked up again by name among the loaded triggers. An alert
                    // whose trigger is gone keeps the trigger it was stored with.
                    alert.Trigger = Triggers.ListTriggers.FirstOrDefault(x => x.Name == alert.Name) ?? alert.Trigger;
                    // The current alerts stay the same objects as their history entries.
                    history[i] = Alerts.CurrentDisplayedAlerts.FirstOrDefault(x => x.AlertId == alert.AlertId) ?? alert;
                }
                Alerts.ListAlertHistory = history;
            }
        }

        public virtual void ClearAllAlerts()
        {
            if (AlertsDb == null)
            {
                OpenAlertsFile();
            }
            // With no instance arguments, the enterprise variant below clears the stored alerts of
            // all instances.
            AlertsDb?.ClearAllAlerts(InstanceName, InstanceType);
            SetAllAlertsCleared();
            UpdateUi();
        }

        public virtual void ClearAllEnterpriseAlerts()
        {
            if (AlertsDb == null)
            {
                OpenAlertsFile();
            }
            AlertsDb?.ClearAllAlerts();
            SetAllAlertsCleared();
            UpdateUi();
        }

        /// <summary>
        /// Marks this instance's alerts cleared in memory and empties the uncleared lists.
        /// </summary>
        public void SetAllAlertsCleared()
        {
            lock (Alerts.CurrentDisplayedAlerts)
            {
                // Both lists are marked, because an uncleared alert need not be in the loaded
                // history.
                foreach (var alert in Alerts.ListAlertHistory.Concat(Alerts.UnclearedAlerts))
                {
                    alert.Status = AlertStatus.Cleared;
                }
                Alerts.UnclearedAlerts.Clear();
            }
            // A copy is iterated because the UI may change the collection meanwhile.
            foreach (var alert in AlertHistoryCollection.ToList())
            {
                alert.Status = AlertStatus.Cleared;
            }
            lock (UnclearedAlertsCollection)
            {
                UnclearedAlertsCollection.Clear();
            }
        }

        public virtual void UpdateUi()
        {
            UpdateUiLists();
            UpdateUiText();
        }

        /// <summary>
        /// Brings the bound collections in line with the engine's lists, keeping the objects
        /// that stay.
        /// </summary>
        public void UpdateUiLists()
        {
            List<Alert> current, history, uncleared;
            lock (Alerts.CurrentDisplayedAlerts)
            {
                current = Alerts.CurrentDisplayedAlerts.ToList();
                history = Alerts.ListAlertHistory.ToList();
                // Cleared alerts are left out, so they drop from the uncleared view on the next
                // sync.
                uncleared = Alerts.UnclearedAlerts.Where(x => x.Status != AlertStatus.Cleared).ToList();
            }
            Sync(CurrentDisplayedAlertsCollection, current);
            lock (AlertHistoryCollection)
            {
                Sync(AlertHistoryCollection, history);
            }
            lock (UnclearedAlertsCollection)
            {
                Sync(UnclearedAlertsCollection, uncleared);
            }
        }

        /// <summary>
        /// Removes the items missing from source, then appends the new ones in source order, and
        /// leaves remaining items where they are. Example: target [A,B] and source [B,C] give
        /// [B,C].
        /// </summary>
        private static void Sync(AsyncObservableCollection<Alert> target, List<Alert> source)
        {
            foreach (var gone in target.Where(x => !source.Contains(x)).ToList())
            {
                target.Remove(gone);
            }
            foreach (var added in source.Where(x => !target.Contains(x)))
            {
                target.Add(added);
            }
        }

        public void UpdateUiText()
        {
            // Example: three current alerts give "Current Alerts (3)".
            CurrentAlertsTitle = CurrentDisplayedAlertsCollection.Count == 0
                ? "Current Alerts"
                : $"Current Alerts ({CurrentDisplayedAlertsCollection.Count})";
        }

        /// <summary>
        /// The stored snooze end is "yyyyMMddHHmmss"; a missing or unreadable one means not snoozed.
        /// </summary>
        public void SetSnoozeEndTime(string snoozeTime)
        {
            // TryParseExact returns false for null, so a missing value also clears SnoozeEndDt.
            SnoozeEndDt = DateTime.TryParseExact(snoozeTime, "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var end) ? end : (DateTime?)null;
            UpdateSnoozeStatus();
        }

        /// <summary>
        /// Snoozes the instance's alerts for the hours given (0 ends the snooze). The end is kept
        /// in the trigger store, so it lasts over a restart.
        /// </summary>
        public void Snooze(int hours)
        {
            // Zero or a negative number stores DateTime.MinValue, "00010101000000". It reads back
            // as a past time, so the snooze ends.
            var end = hours > 0 ? DateTime.Now.AddHours(hours) : DateTime.MinValue;
            var snoozeTime = end.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            SetSnoozeEndTime(snoozeTime);
            if (TriggerDb == null)
            {
                OpenTriggerFile();
            }
            // The end is written to the trigger store and also handed to SaveSnoozeTime for the
            // subclass to keep.
            TriggerDb?.WriteSnoozeEndTime(InstanceName, InstanceType, snoozeTime);
            SaveSnoozeTime(snoozeTime);
        }

        /// <summary>
        /// Where the program keeps the snooze end beside the trigger store.
        /// </summary>
        protected virtual void SaveSnoozeTime(string snoozeTime)
        {
        }

        public void UpdateSnoozeStatus()
        {
            // A null end compares as false, so the instance counts as not snoozed.
            IsSnoozed = SnoozeEndDt > DateTime.Now;
            SnoozeStatusText = IsSnoozed ? $"Alerts snoozed until {SnoozeEndDt:g}" : "";
            // The disabled icon marks a snoozed instance in the tree.
            IconPath = IsSnoozed ? _disabledIconPath : _enabledIconPath;
        }

        /// <summary>
        /// Gives this instance the triggers of another instance of the same type.
        /// </summary>
        public async Task CopyLocalConfigFromServer(string sourceInstanceName)
        {
            if (TriggerDb == null)
            {
                OpenTriggerFile();
            }
            var triggers = await TriggerDb.GetTriggers(sourceInstanceName, InstanceType);
            if (triggers.Count == 0)
            {
                // If the source has no stored triggers, its preset triggers are used. If there are
                // none either, the empty list writes nothing below.
                triggers = AlertEngine.CreatePresetTriggers(sourceInstanceName, InstanceType) ?? triggers;
            }
            await CopyLocalConfigFromTriggers(triggers);
        }

        public Task CopyLocalConfigFromTriggers(List<Trigger> triggers)
        {
            if (TriggerDb == null)
            {
                OpenTriggerFile();
            }
            // An empty list leaves this instance's stored triggers untouched, but they are still
            // reloaded.
            if (triggers.Count > 0)
            {
                TriggerDb.WriteTriggers(InstanceName, InstanceType, triggers);
            }
            PopulateTriggerList();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Gives each named instance of the same type this instance's triggers; those of the given
        /// alerters reload them.
        /// </summary>
        public Task CopyLocalConfigToServers(List<string> serverNames, IEnumerable<AlerterVM> alerters = null)
        {
            if (TriggerDb == null)
            {
                OpenTriggerFile();
            }
            foreach (var server in serverNames)
            {
                // Every named server gets this instance's current trigger list under the same
                // instance type.
                TriggerDb.WriteTriggers(server, InstanceType, Triggers.ListTriggers.ToList());
            }
            // Only alerters of the same type, other than this one, whose name matches without
            // regard to case reload their triggers.
            foreach (var alerter in (alerters ?? Enumerable.Empty<AlerterVM>()).Where(x => x != this && x.InstanceType == InstanceType &&
                         serverNames.Contains(x.InstanceName, StringComparer.OrdinalIgnoreCase)))
            {
                alerter.PopulateTriggerList();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends the new alerts through each channel their triggers select; a failing channel is
        /// logged and does not stop the others.
        /// </summary>
        protected async Task SendNotifications(List<Alert> alerts)
        {
            // With notifications turned off, nothing is sent on any channel.
            if (!ProductAllowsSendNotifications)
            {
                return;
            }
            // Settings are read again here, so changes made since the last alert apply to these
            // alerts.
            RefreshAppSettings();

            bool IsMajor(Alert a) => a.Priority == AlertEngine.Major;

            // Major alerts follow the trigger's SendEmail and Minor alerts its SendEmailMinor.
            var emailAlerts = alerts.Where(a => IsMajor(a) ? a.Trigger.SendEmail : a.Trigger.SendEmailMinor).ToList();
            // With grouping on, three alerts go out as one e-mail with the subject "3 alerts on
            // <instance>". Otherwise each alert gets its own e-mail.
            var batches = _groupAlerts && emailAlerts.Count > 1 ? new List<List<Alert>> { emailAlerts } : emailAlerts.Select(a => new List<Alert> { a }).ToList();
            foreach (var batch in batches)
            {
                await Try("e-mail", () => SendEmailAsync(batch));
            }

            if (!string.IsNullOrEmpty(_slackWebHookUrl))
            {
                // A Minor alert goes to Slack only when both its trigger flag and the global
                // include-minor setting are on.
                var slackAlerts = alerts.Where(a => IsMajor(a) ? a.Trigger.SendSlack : a.Trigger.SendSlackMinor && _slackIncludeMinor).ToList();
                // With summary on, several alerts are joined into one message, one line each.
                var texts = _slackSendSummary && slackAlerts.Count > 1
                    ? new List<string> { string.Join("\n", slackAlerts.Select(Summary)) }
                    : slackAlerts.Select(Summary).ToList();
                foreach (var text in texts)
                {
                    await Try("Slack", () => AlertSender.PostSlack(_slackWebHookUrl, _slackChannel, _slackUserName, text));
                }
            }

            if (!string.IsNullOrEmpty(_jiraServerUrl) && !string.IsNullOrEmpty(_jiraProject))
            {
                // An issue is created for every new alert without one, Major or Minor, whatever
                // the trigger's flags.
                foreach (var alert in alerts.Where(x => string.IsNullOrEmpty(x.JiraId)))
                {
                    await Try("Jira", () => CreateJiraIssue(alert));
                }
            }

            foreach (var alert in alerts)
            {
                // Teams uses the URL for the alert's priority; an empty URL skips Teams for that
                // priority.
                var teamsUrl = IsMajor(alert) ? _teamsMajorUrl : _teamsMinorUrl;
                if (!string.IsNullOrEmpty(teamsUrl))
                {
                    await Try("Teams", () => AlertSender.PostTeams(teamsUrl, Subject(alert), alert.Description));
                }

                if (!string.IsNullOrEmpty(_pagerDutyIntegrationKey) &&
                    (IsMajor(alert) ? alert.Trigger.SendPagerDutyMajor : alert.Trigger.SendPagerDutyMinor))
                {
                    // The key instance/name makes repeats of the same alert update one PagerDuty
                    // incident. Major alerts are sent as critical and Minor alerts as warning.
                    await Try("PagerDuty", () => AlertSender.SendPagerDuty(_pagerDutyIntegrationKey, Summary(alert), alert.Instance,
                        IsMajor(alert) ? "critical" : "warning", alert.Instance + "/" + alert.Name));
                }

                // Both the instance-wide flag and the trigger's flag for the alert's priority must
                // be on.
                if (WriteToEventLogFlag && (IsMajor(alert) ? alert.Trigger.WriteToEventLog : alert.Trigger.WriteToEventLogMinor))
                {
                    WriteEventLog(alert);
                }
            }
        }

        private async Task CreateJiraIssue(Alert alert)
        {
            var issue = Jira.CreateRestClient(_jiraServerUrl, _jiraUser, _jiraKey).CreateIssue(_jiraProject);
            issue.Type = _jiraIssueType;
            issue.Summary = Subject(alert);
            issue.Description = alert.Description;
            await issue.SaveChangesAsync();
            // The issue key and its browse link are stored on the alert and queued. Refresh's
            // second UpdateAlertsLocal writes them to the file.
            alert.JiraId = issue.Key.Value;
            alert.JiraUrl = _jiraServerUrl.TrimEnd('/') + "/browse/" + alert.JiraId;
            Alerts.QueueForDb(alert);
        }

        /// <summary>
        /// With Jira's auto-complete chosen, the issues of alerts that ended are moved to Done.
        /// </summary>
        private async Task ResolveJiraIssues(List<Alert> stopped)
        {
            RefreshAppSettings();
            // Settings are read first, so the checks below use current values.
            if (!ProductAllowsSendNotifications || !_jiraAutoComplete || string.IsNullOrEmpty(_jiraServerUrl))
            {
                return;
            }
            var jira = Jira.CreateRestClient(_jiraServerUrl, _jiraUser, _jiraKey);
            foreach (var alert in stopped.Where(x => !string.IsNullOrEmpty(x.JiraId)))
            {
                // The issue is moved with the transition named "Done". A failure is logged for
                // that alert, and the other alerts still go on.
                await Try("Jira", async () => await (await jira.Issues.GetIssueAsync(alert.JiraId)).WorkflowTransitionAsync("Done"));
            }
        }

        private async Task SendEmailAsync(List<Alert> alerts)
        {
            var addresses = new List<string>();
            // Recipient groups are fetched only when some alert names one and a trigger manager is
            // set.
            var groups = alerts.Any(a => (IsMajorAlert(a) ? a.Trigger.MajorRecipientGroups : a.Trigger.MinorRecipientGroups).Count > 0) && _TriggerManager != null
                ? await _TriggerManager.GetRecipientGroups()
                : new List<RecipientGroup>();
            foreach (var alert in alerts)
            {
                var major = IsMajorAlert(alert);
                var t = alert.Trigger;
                addresses.AddRange((major ? t.MajorRecipients : t.MinorRecipients).Select(r => r.Email));
                foreach (var g in major ? t.MajorRecipientGroups : t.MinorRecipientGroups)
                {
                    // A group id that matches no fetched group adds no addresses.
                    addresses.AddRange(groups.Where(x => x.Id == g.Id).SelectMany(x => x.Members).Select(r => r.Email));
                }
                var extra = major ? t.EmailAddressMajor : t.EmailAddressMinor;
                if (!string.IsNullOrWhiteSpace(extra))
                {
                    addresses.AddRange(extra.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()));
                }
            }
            var to = string.Join(",", addresses.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase));
            // With no recipients, no e-mail is sent.
            if (to.Length == 0)
            {
                return;
            }

            var subject = alerts.Count == 1 ? Subject(alerts[0]) : $"{alerts.Count} alerts on {InstanceName}";
            var body = new StringBuilder();
            foreach (var alert in alerts)
            {
                // Subject and description are HTML-encoded because the body is sent as HTML.
                body.Append("<p><b>").Append(System.Net.WebUtility.HtmlEncode(Subject(alert))).Append("</b><br/>")
                    .Append(System.Net.WebUtility.HtmlEncode(alert.Description ?? "")).Append("<br/>Started ")
                    .Append(alert.StartedTime.ToString("g")).Append("</p>");
            }

            // SMTP and SendGrid are each used when set, so with both set the e-mail goes out
            // twice.
            if (!string.IsNullOrEmpty(_sMTPServer))
            {
                // An SSL setting that is missing or not "true"/"false" means no SSL.
                var ssl = bool.TryParse(_enableSSL, out var enableSsl) && enableSsl;
                // SendSmtp blocks, so it runs on a pool thread to keep this method asynchronous.
                await Task.Run(() => AlertSender.SendSmtp(_sMTPServer, _sMTPPort, _sMTPUser, _sMTPPassword, ssl, _emailFrom, to, _sMTPCc, subject, body.ToString()));
            }
            if (!string.IsNullOrEmpty(_sendGridApiKey))
            {
                var response = await AlertSender.SendEmailSendGrid(_sendGridApiKey, to, _sMTPCc, subject, body.ToString(), _emailFrom);
                // A SendGrid refusal is logged here rather than thrown, so Try does not see it.
                if (!AlertSender.IsSendGridResponseOk(response))
                {
                    _logger.Error($"SendGrid answered {response.StatusCode}");
                }
            }
        }

        private static bool IsMajorAlert(Alert alert) => alert.Priority == AlertEngine.Major;

        private static string Subject(Alert alert) => $"{alert.Priority} alert: {alert.Name} on {alert.Instance}";

        private static string Summary(Alert alert) => $"{Subject(alert)}: {alert.Description}";

        /// <summary>
        /// Any exception from one channel is logged with its name, so the remaining channels still
        /// send.
        /// </summary>
        private async Task Try(string channel, Func<Task> send)
        {
            try
            {
                await send();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Sending {channel} alert notification for {InstanceName}");
            }
        }

        private void WriteEventLog(Alert alert)
        {
            try
            {
                EventLog.WriteEntry("Application", Summary(alert),
                    alert.Priority == AlertEngine.Major ? EventLogEntryType.Error : EventLogEntryType.Warning);
                // EventLogPerms keeps the outcome of the last write, "OK" or the error message.
                EventLogPerms = "OK";
            }
            catch (Exception ex)
            {
                EventLogPerms = ex.Message;
                _logger.Error(ex, "Writing the alert to the event log");
            }
        }

        public override void Dispose()
        {
            // Writes any queued alert changes before the worker and the base are disposed.
            UpdateAlertsLocal();
            _bgwSendAlertUpdatesToServer?.Dispose();
            base.Dispose();
        }
    }
}
