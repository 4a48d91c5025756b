/*
 * Connects one SQL Server view model to the desktop alerting base class. The constructor copies
 * the group name, event-log flag, maintenance windows, snooze time and title from the server view
 * model, then subscribes to its DataRefreshed event; Dispose removes that subscription. On each
 * refresh the enabled triggers decide which extra data the server model collects. The rest of the
 * work then runs on the UI dispatcher. When connected to the service, it passes the displayed
 * alerts in and sends any pending updates. Otherwise it reads the previous minute's error log and
 * runs the local Refresh. TestTrigger holds the error log's current-minute lock while an alert
 * test reads that table.
 */
using priteZaCommon;
using priteZaCommon.DTO;
using System;
using System.Xml.Linq;
using Application = System.Windows.Application;
using Dispatcher = System.Windows.Threading.Dispatcher;
using priteZaCommon.Vm;
using System.Threading.Tasks;

namespace quateRo.ViewModel.Sql
{
    public class SqlAlertsVM : DesktopAlerterVM
    {
        public SqlServerVMDt SqlServerVM { get; set; }
        public RelayCommand CopyConfig { get; set; }

        /// <summary>
        /// The base call dereferences sqlServerVM.ServerModel, so both must be non-null before the
        /// body runs.
        /// </summary>
        public SqlAlertsVM(SqlServerVMDt sqlServerVM, XElement serverConfigXml) : base(InstanceType.SqlServer, sqlServerVM.ServerModel, sqlServerVM.ServerModel.Name, serverConfigXml)
        {
            SqlServerVM = sqlServerVM;
            GroupName = sqlServerVM.ServerGroupName;
            WriteToEventLogFlag = SqlServerVM.WriteAlerts;
            // The server's options change this object, so the refreshes see a changed window.
            MaintenanceWindows = sqlServerVM.MaintenanceWindows;

            // The snooze time is looked up in the servers XML file by instance type and server
            // name, and SetSnoozeEndTime turns it into the snooze end.
            var snoozeTime = Helper.GetConfServerAttribute(App.ServersXMLFile, InstanceType.SqlServer.ToString(),
                sqlServerVM.Name,
                "AlertsSnoozeTime");

            SetSnoozeEndTime(snoozeTime);
            ControlTitle = SqlServerVM?.ServerModel?.DisplayName;


            // This subscription keeps the handler running on every refresh until Dispose removes
            // it, so each instance needs a matching Dispose.
            SqlServerVM.DataRefreshed += SqlServerDataRefreshed;


        }

        public virtual void Dispose()
        {
            SqlServerVM.DataRefreshed -= SqlServerDataRefreshed;
        }

        /// <summary>
        /// Trigger data is loaded on a thread-pool thread. The trigger list is built here only in
        /// local mode with a known InstanceName, because the service handles triggers when
        /// connected.
        /// </summary>
        public async Task InitDataAsync()
        {
            await Task.Run(() =>
            {
                GetTriggerData();

                if (App.IsConnectedToPriteZaService == false && InstanceName != null)
                {
                    PopulateTriggerList();
                }
                
            });
        }

        /// <summary>
        /// Everything before the dispatcher call runs on the raising thread and only sets
        /// collection flags on the server model. All UI-bound work is inside the dispatcher
        /// callback, whose try/catch logs failures.
        /// </summary>
        public async void SqlServerDataRefreshed(object sender, EventArgs e)
        {

            // The default trace is wanted only while the sort warning, file autogrowth or
            // mirroring state change trigger is enabled. A missing sort warning trigger clears the
            // flag outright.
            if (Triggers.TrigSortWarnings != null)
            {
                if (Triggers.TrigSortWarnings.Enabled == true || Triggers.TrigFileAutoGrowths.Enabled == true ||
                    Triggers.TrigDatabaseMirroringStateChange.Enabled == true)
                {
                    SqlServerVM.ServerModel.IncludeDefaultTrace = true;
                }
                else
                {
                    SqlServerVM.ServerModel.IncludeDefaultTrace = false;
                }
            }
            else
            {
                SqlServerVM.ServerModel.IncludeDefaultTrace = false;
            }

            // The drive triggers read the host's counters, which connect once asked for.
            if (Triggers.TrigFreeDiskSpace?.Enabled == true || Triggers.TrigDiskQueueLength?.Enabled == true)
            {
                SqlServerVM.ServerModel.IncludeDriveCounters = true;
            }

            // ControlTitle, alerts and lists are bound to the view, so they are changed on the
            // dispatcher at DataBind priority.
            await Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, new Action(async () =>
            {
                try
                {
                    ControlTitle = SqlServerVM?.ServerModel?.DisplayName;
                    if (string.IsNullOrEmpty(ControlTitle))
                    {
                        ControlTitle = "Alerts";
                    }

                    // CreateNewAlerts follows ExecuteEveryMinuteQueries and stays false when there
                    // is no server model.
                    CreateNewAlerts = false;
                    if (SqlServerVM.ServerModel != null)
                        if (SqlServerVM.ServerModel.ExecuteEveryMinuteQueries)
                            CreateNewAlerts = true;
                    
                    // When connected, the service tests the triggers. The client only takes the
                    // alerts the service reports as displayed, and sends local changes when at
                    // least one is queued.
                    if (App.IsConnectedToPriteZaService)
                    {
                        Alerts.InjectCurrentDisplayedAlerts(SqlServerVM?.ServerModel?.CurrentlyDisplayedAlerts);
                        if (ListAlertsToUpdateOnServer.Count > 0)
                        {
                            SendAlertUpdatesToServer();
                        }
                    }
                    else
                    {
                        
                        // Returning here also skips UpdateUiLists below.
                        if (SqlServerVM.ServerModel == null || App.IsLiteModeEnabled)
                            return;
                        
                        if (Triggers.TrigFailedJobs != null)
                        {
                            SqlServerVM.ServerModel.IncludeQueryFailedJobs = Triggers.TrigFailedJobs.Enabled;
                        }

                        if (SqlServerVM.ServerModel.ExecuteEveryMinuteQueries &&
                            SqlServerVM.MasterEnableAlerts)
                        {
                            // During a maintenance window the local alert pass and the UI list
                            // update are both skipped for this refresh.
                            if (SqlServerVM.MaintenanceWindows.IsCurrentTimeInWindow())
                                return;

                            // The error log triggers test the previous minute's rows, read first.
                            SqlServerVM.ErrorLogVm?.GetPrevMinuteLogEntries();
                            // This is awaited inside the callback, so UpdateUiLists below runs
                            // only after it finishes.
                            await Refresh(true);
                        }
                    }

                    // && binds tighter than ||, so lists update when every-minute queries run, or
                    // when there is no display name (including a null model).
                    if (SqlServerVM.ServerModel != null && SqlServerVM.ServerModel.ExecuteEveryMinuteQueries ||
                        SqlServerVM?.ServerModel?.DisplayName == null)
                        UpdateUiLists();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }));
        }

        /// <summary>
        /// When ErrorLogVm is null, or the test throws, the result is false.
        /// </summary>
        protected override async Task<bool> TestTrigger(priteZaCommon.DTO.Trigger trigger, string priority)
        {
            if (App.IsConnectedToPriteZaService)
            {
                if ((DateTime.Now - LastServerTriggersRetrievalTime).Minutes > 10)
                {
                    LastServerTriggersRetrievalTime = DateTime.Now;
                }
            }
            bool returnVal = false;
            try
            {
                if (SqlServerVM.ErrorLogVm != null)
                {
                    // The lock keeps the current-minute error log table fixed while TestAlert
                    // reads it; the finally block releases it.
                    await SqlServerVM.ErrorLogVm.CurrentMinuteErrorLogDtLock.WaitAsync();
                    returnVal = await Alerts.TestAlert(trigger, priority, SqlServerVM.ServerModel, SqlServerVM.ErrorLogVm.CurrentMinuteErrorLogDt);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                // Release runs only when ErrorLogVm exists, matching the WaitAsync above.
                SqlServerVM.ErrorLogVm?.CurrentMinuteErrorLogDtLock.Release();
            }

            return returnVal;
        }

        /// <summary>
        /// Every alert raised here gets "Major" severity and empty strings for the five trailing
        /// fields.
        /// </summary>
        protected override void AddAlert(priteZaCommon.DTO.Trigger trigger, string description, string value)
        {
            Alerts.AddAlert(trigger, InstanceName, InstanceType.SqlServer, description, value, @"Major", @"", @"", "", "");
        }
    }
}
