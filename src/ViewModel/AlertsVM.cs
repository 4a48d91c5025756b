/*
 * AlertEmailVM lists every recipient and recipient group for one trigger at one priority and ticks
 * those already on the trigger. On any change to either list, it rewrites the trigger's matching
 * lists from the ticked entries and raises OnRecipientSelectionChange. DesktopAlerterVM branches
 * almost every operation on App.IsConnectedToPriteZaService. When connected, it loads triggers and
 * alert history through App.PriteZaServerProxy and queues alert edits for a BackgroundWorker.
 * Otherwise it works with local alert and trigger files. UpdateUi merges the loaded alerts into
 * the bound collections, guarded against re-entry, while IsBusy and _isHistoryBusy drop
 * overlapping trigger and history loads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using Ab2d;
using Infragistics.Controls.Grids;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Interfaces;
using priteZaCommon.Model;
using priteZaCommon.Vm;
using priteZaCommon.Helpers;
using quateRo.ViewModel;
using Trigger = priteZaCommon.DTO.Trigger;

namespace quateRo.ViewModel
{
    /// <summary>
    /// Minor priority reads and writes the trigger's Minor lists, and every other priority uses the
    /// Major lists.
    /// </summary>
    public class AlertEmailVM
    {
        /// <summary>
        /// Both fields are set only by the data constructor, so the handlers and sync below need
        /// that constructor, not the designer one.
        /// </summary>
        protected Trigger Trigger;
        protected priteZaCommon.Model.AlertPriority AlertPriority;
        /// <summary>
        /// Raised after every sync, once the trigger's lists already reflect the new selection.
        /// </summary>
        public event MyEventHandler OnRecipientSelectionChange;
        /// <summary>
        /// Entries wrap either a Recipient or a RecipientGroup, and IsSelected is what gets written
        /// back to the trigger.
        /// </summary>
        public ItemsChangeObservableCollection<SelectedRecipient> SelectableRecipients { get; set; }
        public ItemsChangeObservableCollection<SelectedRecipient> SelectableRecipientGroups { get; set; }

        public string AlertNameTitleLabel { get; set; }
        public string AlertPriorityLabel { get; set; }

        // Default constructor for XAML designer support (e.g., DesignInstance mock/dummy)
        public AlertEmailVM()
        {
            // Initialize default properties or mock data for XAML designer
            AlertNameTitleLabel = "Alert: MyAlertName";
            AlertPriorityLabel = "Priority: HIGH";
        }

        /// <summary>
        /// trigger, recipients and recipientGroups must be non-null, since each is dereferenced or
        /// enumerated. Example: recipients with Id 1 and Id 2, priority Major, and
        /// trigger.MajorRecipients holding Id 2 give two entries, Id 1 unticked and Id 2 ticked.
        /// </summary>
        public AlertEmailVM(Trigger trigger, priteZaCommon.Model.AlertPriority priority, List<RecipientGroup> recipientGroups, List<Recipient> recipients)
        {
            Trigger = trigger;
            AlertPriority = priority;
            AlertNameTitleLabel = "Alert: " + Trigger.Name;
            AlertPriorityLabel = "Priority: " + AlertPriority.ToString();

            SelectableRecipients= new ItemsChangeObservableCollection<SelectedRecipient>();
            SelectableRecipientGroups = new ItemsChangeObservableCollection<SelectedRecipient>();

            foreach (Recipient r in recipients)
            {
                var sr = new SelectedRecipient();
                sr.Recipient = r;
                // Chosen again for every recipient, but the result only depends on the priority.
                var rList = Trigger.MajorRecipients;
                if (AlertPriority == priteZaCommon.Model.AlertPriority.Minor)
                {
                    rList = Trigger.MinorRecipients;                    
                    if (Trigger.Name == "Instance Cpu %")
                    {
                        Debug.WriteLine("desktop new aevm Inst cpu minor recips: " + Trigger.MinorRecipients.Count.ToString());
                    }
                }

                sr.IsSelected = false;
                // Membership is matched by Id only, so a trigger entry with the same Id but a
                // different Email still ticks the box.
                if (rList.FirstOrDefault(x => x.Id == r.Id) != null)
                {
                    sr.IsSelected = true;
                }

                // An entry whose Email equals one already listed is skipped, so the first
                // recipient with a given Email wins.
                var existing = SelectableRecipients.FirstOrDefault(x => x.Email == sr.Email);
                if (existing == null)
                {
                    SelectableRecipients.Add(sr);
                }

            }

            SelectableRecipientGroups = new ItemsChangeObservableCollection<SelectedRecipient>();
            foreach (var g in recipientGroups)
            {
                var sr = new SelectedRecipient();
                sr.RecipientGroup = g;
                // Groups follow the same rule as recipients: Minor uses MinorRecipientGroups,
                // everything else MajorRecipientGroups, matched by Id.
                var rList = Trigger.MajorRecipientGroups;
                if (AlertPriority == priteZaCommon.Model.AlertPriority.Minor)
                {
                    rList = Trigger.MinorRecipientGroups;
                }
                sr.IsSelected = false;
                if (rList.FirstOrDefault(x => x.Id == g.Id) != null)
                {
                    sr.IsSelected = true;
                }
                // Groups are de-duplicated by the entry's Email as well, keeping the first.
                var existing = SelectableRecipientGroups.FirstOrDefault(x => x.Email == sr.Email);
                if (existing == null)
                {
                    SelectableRecipientGroups.Add(sr);
                }
            }
            // Subscribing only after both lists are filled means the Add calls above don't trigger
            // a sync or the event during construction.
            SelectableRecipients.CollectionChanged += SelectedRecipients_CollectionChanged;
            SelectableRecipientGroups.CollectionChanged += SelectedRecipients_CollectionChanged;
        }

        /// <summary>
        /// Either list can raise this, and both lists are always rewritten regardless of which one
        /// changed.
        /// </summary>
        private void SelectedRecipients_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            SyncRecipientModelSelection();
            OnRecipientSelectionChange?.Invoke(this, new EventArgs());
            Debug.WriteLine("YO");
        }

        /// <summary>
        /// Clears the chosen trigger list and refills it with new objects built only from the
        /// ticked entries. Any other data the earlier list entries held is dropped. Example: three
        /// entries with two ticked leave exactly two Recipients on the trigger.
        /// </summary>
        private void SyncRecipientModelSelection()
        {
            var rList = Trigger.MajorRecipients;
            if (AlertPriority == priteZaCommon.Model.AlertPriority.Minor)
            {
                rList = Trigger.MinorRecipients;
            }

            rList.Clear();
            // Each new Recipient carries only Email and Id, with Id taken from the wrapped
            // Recipient.
            rList.AddRange(SelectableRecipients.Where(sr => sr.IsSelected).Select(sr => new Recipient
            {
                Email = sr.Email, //NOTE**** if these recips have names, we need to use sr.Recip.Email
                Id = sr.Recipient.Id
            }));

            var gList = Trigger.MajorRecipientGroups;
            if (AlertPriority == priteZaCommon.Model.AlertPriority.Minor)
            {
                gList = Trigger.MinorRecipientGroups;
            }
            gList.Clear();
            // For groups, the entry's Email becomes the group Name and the Id comes from the
            // wrapped RecipientGroup.
            gList.AddRange(this.SelectableRecipientGroups.Where(srg => srg.IsSelected).Select(srg => new TriggerRecipientGroup
            {
                Name = srg.Email, //NOTE**** if these recips have names, we need to use sr.Recip.Email
                Id = srg.RecipientGroup.Id
            }));
        }

        public delegate void MyEventHandler(object source, EventArgs e);
    }

    /// <summary>
    /// This stuff is common to the desktop and server
    /// </summary>
    public abstract class DesktopAlerterVM : AlerterVM
    {
        protected Dispatcher _dispatcher;
        public RowsFilter historicAlertsNameFilter;
        public Trigger SelectedTrigger { get; set; }
        public DateTime LastServerTriggersRetrievalTime { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Filled by UpdateHourlyAlertCountBuckets from the current alert history.
        /// </summary>
        public ObservableCollection<HourlyAlertCount> HourlyAlertCountList { get; set; } = new ObservableCollection<HourlyAlertCount>();

        /// <summary>
        /// Re-entry flag for UpdateUi: a nested call returns at once instead of merging into
        /// collections that are mid-update.
        /// </summary>
        private bool _updatingUi;
        /// <summary>
        /// While set, GetAlertsHistory returns null instead of starting a second load.
        /// </summary>
        private bool _isHistoryBusy;
        /// <summary>
        /// Upper size for AlertHistoryCollection and UnclearedAlertsCollection in connected mode.
        /// Once it is exceeded, the entry at index 0 is removed.
        /// </summary>
        protected int HistoricAlertDisplayCount;

        /// <summary>
        /// Order matters. The non-Enterprise check sets ProductAllowsSendNotifications before the
        /// Free branch changes App.EngineVersion, so that branch doesn't affect the flag here.
        /// Setup runs last, after DbModel and InstanceName are set.
        /// </summary>
        protected DesktopAlerterVM(InstanceType instanceType, IAlertingModel dbModel, string instanceName, XElement serverConfigXml)
            : base(App.LocalAppDataFolder, instanceType, serverConfigXml, "Images\\error.png", "Images\\Greyed\\error_grey.png", App.IsLiteModeEnabled)
        {
            ControlTitle = "test > Alerts";
            CurrentAlertsTitle = "Current Alerts";
            EventLogPerms = "N/A";
            this.DbModel = dbModel;
            this.InstanceName = instanceName;

            if(App.EngineVersion != App.EngineVersionEnum.Enterprise)
            {
                ProductAllowsSendNotifications = false;
            }

            _TriggerManager = App.TriggerManager;

            // Only DoWork is wired, so the worker reports nothing back to the UI thread.
            _bgwSendAlertUpdatesToServer = new System.ComponentModel.BackgroundWorker();
            _bgwSendAlertUpdatesToServer.DoWork += _bgwSendAlertUpdatesToServer_DoWork;

            // Skip opening local alert files when using the server (no longer needed - Items/*.json replace AlertsDb and TriggerDb)
            if (!App.IsConnectedToPriteZaService)
            {
                // Both local files are opened on thread-pool tasks that aren't awaited, so
                // construction continues before they finish.
                Task.Run(() => OpenAlertsFile());//Init AlertsDb
                Task.Run(() => OpenTriggerFile());//Init TriggerDb
            }

            if (App.EngineVersionName == "Free")
            {
                // A Free engine is recorded as Lite, with its connection limit set to 100.
                App.ConcurrentConnectionsLimit = 100;
                App.EngineVersion = App.EngineVersionEnum.Lite;
            }

            Setup();
        }

        /// <summary>
        /// Passes a snapshot copy of AlertHistoryCollection, via ToList, and 96 to the helper,
        /// which updates HourlyAlertCountList.
        /// </summary>
        public void UpdateHourlyAlertCountBuckets()
        {
            Helper.UpdateHourlyAlertCountBuckets(this.AlertHistoryCollection.ToList(), this.HourlyAlertCountList, 96);
        }

        /// <summary>
        /// Unhooks App.HandleExceptionsEmitted after base disposal, so Alerts no longer forwards
        /// exceptions to the app.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (Alerts != null)
            {
                Alerts.ExceptionEmitted -= App.HandleExceptionsEmitted;
            }
        }

        /// <summary>
        /// Unlike Setup, this awaits the trigger load. It returns quickly without loading if
        /// another GetTriggerData call already has IsBusy set.
        /// </summary>
        public async Task InitDataAsync()
        {
            await Task.Run(async () =>
            {
                await GetTriggerData();
                if (!App.IsConnectedToPriteZaService) //if connected, the server will be taking care of the trigger loading
                {
                    if (InstanceName != null)
                    {
                        PopulateTriggerList();
                    }
                }
            });
        }

        /// <summary>
        /// Alerts raised this way are always Major, and the four trailing fields are left empty.
        /// </summary>
        protected override void AddAlert(Trigger trigger, string description, string value)
        {
            Alerts.AddAlert(trigger, InstanceName, InstanceType, description, value, "Major", "", "", "", "");
        }

        /// <summary>
        /// An async void event handler: it moves the work onto the UI dispatcher at DataBind
        /// priority, and its own errors are only logged. The Action is an async lambda, so the
        /// awaited dispatcher operation ends when the lambda first yields, not when Refresh
        /// completes.
        /// </summary>
        protected async void Model_DataRefreshed(object sender, EventArgs e)
        {
            await Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(async () =>
            {
                try
                {
                    // Reset on every refresh and set again only when the model runs its
                    // every-minute queries, so alerts are created only on those refreshes.
                    this.CreateNewAlerts = false;
                    if (DbModel == null)
                    {
                        // Returning here, or in Lite mode below, also skips UpdateUi for this
                        // refresh.
                        return;
                    }
                    if (DbModel.ExecuteEveryMinuteQueries)
                    {
                        this.CreateNewAlerts = true;
                    }

                    if (App.IsConnectedToPriteZaService)
                    {
                        // When connected, the model's currently displayed alerts are handed to
                        // Alerts, and any queued edits are flushed to the server.
                        Alerts.InjectCurrentDisplayedAlerts(DbModel?.CurrentlyDisplayedAlerts);
                        if (this.ListAlertsToUpdateOnServer.Count > 0)
                        {
                            SendAlertUpdatesToServer();
                        }
                    }
                    else
                    {
                        if (App.IsLiteModeEnabled)
                        {
                            return;
                        }
                        if (DbModel.ExecuteEveryMinuteQueries)
                        {
                            await Refresh(true);
                        }
                    }
                    UpdateUi();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }

            }));
        }

        /// <summary>
        /// Any exception is logged and reported as false, so a test that throws looks the same as a
        /// failed test.
        /// </summary>
        protected override async Task<bool> TestTrigger(Trigger trigger, string priority)
        {
            bool returnVal = false;
            try
            {
                returnVal = await Alerts.TestAlert(trigger, priority, DbModel);
            }
            catch(Exception ex)
            {
                _logger.Error(ex);
            }
            return returnVal;
        }

        /// <summary>
        /// Copies user settings into the notification fields, converting the SSL flag to its string
        /// form with ToString.
        /// </summary>
        protected override void RefreshAppSettings()
        {
            _slackWebHookUrl = Properties.Settings.Default.SlackUrl;
            _slackUserName = Properties.Settings.Default.SlackUserName;
            _slackChannel = Properties.Settings.Default.SlackChannel;
            _slackIncludeMinor = Properties.Settings.Default.SlackIncludeMinor;
            _slackSendSummary = Properties.Settings.Default.SlackSendSummary;

            _teamsMajorUrl = Properties.Settings.Default.TeamsMajorAlertWebHookUrl;
            _teamsMinorUrl = Properties.Settings.Default.TeamsMinorAlertWebHookUrl;

            _sendGridApiKey = Properties.Settings.Default.SendGridApiKey;

            _jiraServerUrl = Properties.Settings.Default.JiraServerUrl;
            _jiraProject = Properties.Settings.Default.JiraProject;
            _jiraUser = Properties.Settings.Default.JiraUser;
            _jiraKey = Properties.Settings.Default.JiraKey;
            _jiraIssueType = Properties.Settings.Default.JiraIssueType;
            _jiraAutoComplete = Properties.Settings.Default.JiraAutoComplete;

            _sMTPServer = Properties.Settings.Default.SMTPServer;
            _sMTPUser = Properties.Settings.Default.SMTPUser;
            _sMTPPort = Properties.Settings.Default.SMTPPort;
            _enableSSL = Properties.Settings.Default.EnableSSL.ToString();
            _sMTPPassword = Properties.Settings.Default.SMTPPassword;
            _sMTPCc = Properties.Settings.Default.SMTPCc;
            _emailFrom = Properties.Settings.Default.EmailFrom;
            _groupAlerts = Properties.Settings.Default.GroupAlertsEmail;

            _pagerDutyIntegrationKey = Properties.Settings.Default.PagerDutyIntegrationKey;
        }

        /// <summary>
        /// The trigger load here is started on a task that isn't awaited, so Setup returns before
        /// triggers arrive. Event-log writing is turned on only in local mode with a named
        /// instance.
        /// </summary>
        protected void Setup()
        {
            ControlTitle = "Alerts -> " + InstanceName;

            Task.Run(() =>
            {
                GetTriggerData();
                if (!App.IsConnectedToPriteZaService) //if connected, the server will be taking care of the trigger loading
                {
                    if (InstanceName != null)
                    {
                        PopulateTriggerList();
                    }
                }
            });

            WriteToEventLogFlag = false;

            if (!App.IsConnectedToPriteZaService)
            {
                if (InstanceName != null)
                {
                    WriteToEventLogFlag = true;
                }
            }
        }

        /// <summary>
        /// Returns null at once if a load is already running. Otherwise it returns the service list
        /// when connected, or Alerts.ListAlertHistory when local. After a failure, it still runs
        /// UpdateUi and returns whatever list that source already held.
        /// </summary>
        public async Task<List<Alert>> GetAlertsHistory(DateTime? startTime, DateTime? endTime)
        {
            if (_isHistoryBusy)
            {
                return null;
            }

            _isHistoryBusy = true;
            try
            {
                DateTime st = DateTime.Now;
                if (App.IsConnectedToPriteZaService)
                {
                    await GetAlertsHistoryFromService(startTime, endTime);
                    _logger.Info($"Get {_listAlertHistory.Count} historic alerts from service");
                }
                else
                {
                    await base.GetAlertsHistoryFromLocal(startTime, endTime);
                    _logger.Info($"Get {Alerts.ListAlertHistory.Count} historic alerts from local");
                }
                // Records the elapsed time of the whole load under "AlertsHistory".
                App.AddOperationTime("AlertsHistory", st);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                _isHistoryBusy = false;
            }

            UpdateUi();

            if (App.IsConnectedToPriteZaService)
            {
                return _listAlertHistory;
            }
            return Alerts.ListAlertHistory;
        }

        /// <summary>
        /// Does nothing unless connected. It replaces _listAlertHistory with the service result,
        /// then links each alert to a loaded trigger.
        /// </summary>
        public async Task GetAlertsHistoryFromService(DateTime? startTime, DateTime? endTime)
        {
            if (App.IsConnectedToPriteZaService)
            {
                this.IsBusy = true;
                _listAlertHistory = await Task.Run(async () =>
                {
                    var list = await App.PriteZaServerProxy.Service.RequestAlertsHistory(InstanceName, startTime, endTime, InstanceType);
                    return list;
                });
                Debug.WriteLine("GOT alert history from service");
                foreach (var alert in _listAlertHistory)
                {
                    // Links by trigger Name, taking the first match. An unmatched alert keeps
                    // whatever Trigger it already had.
                    var t = Triggers.ListTriggers
                        .FirstOrDefault(x => x.Name == alert.Name);
                    if (t != null)
                    {
                        alert.Trigger = t;
                    }
                    else
                    {
                        if (!alert.Name.ToLower().Contains("xvxcv")) //for internal tests
                        {
                            Debug.WriteLine("No trigger found for alert: " + alert.Name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears alerts for every instance, on the service or in the local file, opening the file
        /// first if needed. In both cases it then marks alerts cleared and refreshes the UI.
        /// </summary>
        public override void ClearAllEnterpriseAlerts()
        {
            if (App.IsConnectedToPriteZaService)
            {
                App.PriteZaServerProxy.Service.ClearAllEnterpriseAlerts();
            }
            else
            {
                if (AlertsDb == null)
                {
                    OpenAlertsFile();
                }

                AlertsDb.ClearAllAlerts();
            }
            this.SetAllAlertsCleared();
            UpdateUi();
        }

        /// <summary>
        /// In connected mode, it merges rather than replaces, so bound rows keep their object
        /// identity. Local mode uses UpdateUiLists, and both modes then refresh the text.
        /// Exceptions are logged, and the finally block always clears the re-entry flag.
        /// </summary>
        public override void UpdateUi()
        {
            if (_updatingUi)
            {
                return;
            }
            _updatingUi = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    foreach (var alert in Alerts.CurrentDisplayedAlerts)
                    {
                        // Alerts are identified by Name, Instance and StartedTime together.
                        // Example: "CPU" on S1 started 10:00 and "CPU" on S1 started 10:05 are two
                        // separate rows.
                        var existing = CurrentDisplayedAlertsCollection.FirstOrDefault(x => x.Name == alert.Name && x.Instance == alert.Instance && x.StartedTime == alert.StartedTime);
                        if (existing == null)
                        {
                            CurrentDisplayedAlertsCollection.Add(alert);
                        }
                        else
                        {
                            // A match only gets these four fields copied, so other properties of
                            // the bound object stay as they were.
                            existing.StoppedTime = alert.StoppedTime;
                            existing.Description = alert.Description;
                            existing.DetectedValue = alert.DetectedValue;
                            existing.Comment = alert.Comment;
                        }
                    }
                    for (int i = 0; i < CurrentDisplayedAlertsCollection.Count; i++)
                    {
                        var alert = CurrentDisplayedAlertsCollection[i];

                        // Any displayed row with no matching alert in
                        // Alerts.CurrentDisplayedAlerts is removed from the collection.
                        var y = Alerts.CurrentDisplayedAlerts.FirstOrDefault(x => x.Name == alert.Name && x.Instance == alert.Instance && x.StartedTime == alert.StartedTime);
                        if (y == null)
                        {
                            CurrentDisplayedAlertsCollection.RemoveAt(i);
                        }
                    }

                    if (_listAlertHistory != null)
                    {
                        foreach (var alert in _listAlertHistory)
                        {
                            var existing = AlertHistoryCollection.FirstOrDefault(x => x.Name == alert.Name && x.Instance == alert.Instance && x.StartedTime == alert.StartedTime);
                            if (existing != null) //if we already have the alert we might need to update items like the stopped time.
                            {
                                existing.StoppedTime = alert.StoppedTime;
                                existing.Description = alert.Description;
                                existing.DetectedValue = alert.DetectedValue;
                                existing.Comment = alert.Comment;
                            }
                            else//if the alert is not in our list we need to add it
                            {
                                AlertHistoryCollection.Add(alert);
                                // Example: with a limit of 100 and 100 rows, adding one makes 101,
                                // so the row at index 0, the earliest added, is dropped.
                                if (AlertHistoryCollection.Count > HistoricAlertDisplayCount)
                                {
                                    AlertHistoryCollection.RemoveAt(0);
                                }
                            }

                            // Open alerts are also listed as uncleared, with the same key and the
                            // same size limit.
                            if (alert.Status == AlertStatus.Open)
                            {
                                var y = UnclearedAlertsCollection.FirstOrDefault(x => x.Name == alert.Name && x.Instance == alert.Instance && x.StartedTime == alert.StartedTime);
                                if (y == null)
                                {
                                    UnclearedAlertsCollection.Add(alert);
                                    if (UnclearedAlertsCollection.Count > HistoricAlertDisplayCount)
                                    {
                                        UnclearedAlertsCollection.RemoveAt(0);
                                    }
                                }
                            }
                            // Drops any uncleared entry whose Status is no longer Open. This check
                            // runs after each history alert is processed.
                            var listAlertsToRemove = UnclearedAlertsCollection.Where(x => x.Status != AlertStatus.Open).ToList();
                            foreach (var alertToRemove in listAlertsToRemove)
                            {
                                UnclearedAlertsCollection.Remove(alertToRemove);
                            }
                        }
                    }
                }
                else
                {
                    UpdateUiLists();
                }
                UpdateUiText();

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                _updatingUi = false;
            }
        }

        /// <summary>
        /// Same as ClearAllEnterpriseAlerts, but scoped to this InstanceName and InstanceType.
        /// </summary>
        public override void ClearAllAlerts()
        {
            if (App.IsConnectedToPriteZaService)
            {
                App.PriteZaServerProxy.Service.ClearAllAlerts(InstanceName, InstanceType);
            }
            else
            {
                if (AlertsDb == null)
                {
                    OpenAlertsFile();
                }
                AlertsDb.ClearAllAlerts(InstanceName, InstanceType);
            }
            this.SetAllAlertsCleared();
            UpdateUi();
        }

        /// <summary>
        /// If the worker is still running, this call starts nothing, and whatever remains in
        /// ListAlertsToUpdateOnServer waits for the next call.
        /// </summary>
        public void SendAlertUpdatesToServer()
        {
            if (!_bgwSendAlertUpdatesToServer.IsBusy)
            {
                _bgwSendAlertUpdatesToServer.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Shares the IsBusy flag, so a call during another load returns without reloading. In
        /// connected mode, the service list replaces Triggers.ListTriggers. In local mode, it only
        /// opens the trigger file if it isn't open yet. Errors are logged and queued to the app,
        /// and IsBusy is then cleared before UpdateUi.
        /// </summary>
        public override async Task GetTriggerData()
        {
            if (IsBusy)
            {
                return;
            }
            IsBusy = true;
            var start = DateTime.Now;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    Triggers.ListTriggers = await Task.Run(async () =>
                    {
                        var l =  await App.PriteZaServerProxy.Service.RequestTriggers(InstanceName, InstanceType);

                        return l;
                    });
                    if (InstanceName.ToUpper().Contains("ANPR"))
                    {
                        Debug.WriteLine($"anpr got {Triggers.ListTriggers.Count} triggers");
                    }
                }
                else
                {
                    if (TriggerDb == null)
                    {
                        OpenTriggerFile();
                    }
                }
            }
            catch (Exception ex)
            {
                var msg = "Couldnt read triggers" + "\n" + ex.Message;
                _logger.Error(msg);
                App.EnqueueException(ex, msg);
            }
            IsBusy = false;
            UpdateUi();
            App.AddOperationTime("RequestTriggers", start);
        }

        /// <summary>
        /// Runs on the worker thread. It copies the queue, clears it, then sends the copy, so
        /// alerts queued after the copy wait for the next run.
        /// </summary>
        private void _bgwSendAlertUpdatesToServer_DoWork(object sender, DoWorkEventArgs e)
        {
            if (App.IsConnectedToPriteZaService)
            {
                try
                {
                    List<Alert> als = new List<Alert>();

                    foreach (Alert al in this.ListAlertsToUpdateOnServer)
                    {
                        als.Add(al);
                    }

                    // An empty queue skips the service call. If SaveUpdatedAlerts throws, the
                    // copied alerts are already off the queue and are only logged.
                    if (als.Count > 0)
                    {
                        ListAlertsToUpdateOnServer.Clear();

                        App.PriteZaServerProxy.Service.SaveUpdatedAlerts(InstanceName, InstanceType, als);
                    }
                }
                catch (Exception ex)
                {
                    App.EnqueueException(ex, "alertervm Service.SaveUpdatedAlerts");
                    _logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Connected mode queues the alert for the server worker. Local mode adds it to
        /// Alerts.AlertsToUpdateInDb while holding a lock on that list object.
        /// </summary>
        public void AddAlertToUpdateList(Alert al)
        {
            if (App.IsConnectedToPriteZaService)
            {
                this.ListAlertsToUpdateOnServer.Add(al);
            }
            else
            {
                lock (Alerts.AlertsToUpdateInDb)
                {
                    Alerts.AlertsToUpdateInDb.Add(al);
                }
            }
        }

        // This is called when all updates are complete. Once on startup and then after each sp execution loop
        public void FlushAlertUpdates()
        {
            // Pushes queued edits by whichever route matches the mode, and times the flush under
            // "FlushAlertUpdates".
            DateTime start = System.DateTime.Now;
            if (App.IsConnectedToPriteZaService)
            {
                SendAlertUpdatesToServer();
            }
            else
            {
                UpdateAlertsLocal();
            }
            App.AddOperationTime("FlushAlertUpdates", start);
        }

        /// <summary>
        /// The proxy timeout is set to 10 seconds for this call and set back to 1 minute in
        /// finally, even on failure. Triggers are reloaded afterwards whether or not the copy
        /// succeeded.
        /// </summary>
        public async Task CopyConfigFromServer(string sourceInstanceName)
        {
            if (App.IsConnectedToPriteZaService)
            {
                App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 0, 10));
                try
                {
                    await App.PriteZaServerProxy.Service.CopyConfigFromServer(sourceInstanceName, this.InstanceName, this.InstanceType);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex.Message);
                }
                finally
                {
                    App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 1, 0));
                }
                await GetTriggerData();
            }
            else
            {
                await base.CopyLocalConfigFromServer(sourceInstanceName);
            }
        }

        /// <summary>
        /// Unlike the other copy methods, this leaves the proxy timeout unchanged. Errors are
        /// logged, and triggers are reloaded regardless.
        /// </summary>
        public async Task CopyConfigFromTriggers(List<Trigger> triggers)
        {
            if (App.IsConnectedToPriteZaService)
            {
                try
                {
                    await Task.Run(async () =>
                    {
                        await App.PriteZaServerProxy.Service.CopyConfigFromTriggers(triggers, this.InstanceName, this.InstanceType);
                    });
                }
                catch (Exception ex)
                {
                    _logger.Error(ex.Message);
                }
                await GetTriggerData();
            }
            else
            {
                await base.CopyLocalConfigFromTriggers(triggers);
            }
        }

        /// <summary>
        /// Uses the same 10-second timeout pattern as CopyConfigFromServer. In local mode, the
        /// targets are resolved among every AlerterVM found in the server tree.
        /// </summary>
        public async Task CopyConfigToServers(List<String> serverNames)
        {
            if (App.IsConnectedToPriteZaService)
            {
                App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 0, 10));
                try
                {
                    await Task.Run(async () =>
                    {
                        await App.PriteZaServerProxy.Service.CopyConfigToServers(InstanceName, serverNames, InstanceType);
                    });
                }
                catch (Exception ex)
                {
                    _logger.Error(ex.Message);
                }
                finally
                {
                    App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 1, 0));
                }
                await GetTriggerData();
            }
            else
            {
                await base.CopyLocalConfigToServers(serverNames, FindAlerters(App.Mw.EnvVm.ServerVmsMasterList));
            }
        }

        /// <summary>
        /// The alerters in the tree under the given nodes.
        /// </summary>
        private static IEnumerable<AlerterVM> FindAlerters(IEnumerable<TreeViewItemVM> vms)
        {
            // Depth-first: an AlerterVM is taken as-is and its children aren't searched, while any
            // other node is searched through its children. Example: [folder [alerter A], alerter
            // B] yields A then B.
            return vms.SelectMany(vm => vm is AlerterVM alerter ? new[] { alerter } : FindAlerters(vm.Children.ToList()));
        }

        /// <summary>
        /// The servers file keeps the snooze end too, where the SQL Server alerts read it.
        /// </summary>
        protected override void SaveSnoozeTime(string snoozeTime)
        {
            // Writes snoozeTime unchanged as the AlertsSnoozeTime attribute of the entry matched
            // by InstanceName and the name of InstanceType.
            Helper.WriteServersFileAttribute(InstanceName, InstanceType.ToString(), "AlertsSnoozeTime", snoozeTime);
        }
    }
}
