using priteZaCommon;
using priteZaCommon.DTO;
using Trigger = priteZaCommon.DTO.Trigger;
using quateRo.ViewModel.Sql;
using priteZaCommon.Model.Azure;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Linq;

namespace quateRo.ViewModel.Azure
{
    /// <summary>
    /// Alerts for one Azure database. When connected to the central service, alerts are copied from
    /// the model. Otherwise they are evaluated locally, except in lite mode and inside a
    /// maintenance window.
    /// </summary>
    public class AzureDbAlertsVMDt : DesktopAlerterVM
    {
        // This class needs to be a desktop vm so that we have a SqlConnection
        public DesktopAzureDbVM AzureDbVm { get; set; }


        /**
         *  General architecture:
         *  
         *  a VM (that implements IAlerterVM) gets populated with Alert objects / functions
         *  
         *  so alert can:
         *      -determine when an action needs to be taken
         *      -track its state (check if the user acknowledged it)
         *      -refresh itself (periodically gather metrics from the data source)
         *      
         *  The containing control should just call refresh every minute or so
         *  
         *  The control VM can to some extent invoke instance actions and implement rest of UI which is not specific to currently configured server (local / offline / central)
         *  
         *  
         * **/
        public AzureDbAlertsVMDt(DesktopAzureDbVM azDbVm, XElement serverConfigXml) : base(InstanceType.AzureSql, azDbVm.AzureDb, azDbVm.AzureDb.InstanceName, serverConfigXml)
        {
            // using dispatcher; Calling codes use BeginInvoke on us

            AzureDbVm = azDbVm;
            
            AzureDbVm.AzureDb.DataRefreshed += Model_DataRefreshed;

        }


        /// <summary>
        /// The work is queued on the UI thread at DataBind priority, so the handler returns before
        /// it runs. Exceptions inside are logged, not rethrown.
        /// </summary>
        private async void AzureDb_DataRefreshed(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, new Action(async () =>
            {
                try
                { 

                    // no need to restart alerts every datafresh event now that the every minute queries are queried from the server
                    CreateNewAlerts = false;

                    if (this.AzureDbVm.AzureDb == null)
                    {
                        return;
                    }

                    // CreateNewAlerts follows ExecuteEveryMinuteQueries on each refresh.
                    if (AzureDbVm.AzureDb.ExecuteEveryMinuteQueries)
                    {
                        CreateNewAlerts = true;
                    }

                    if (App.IsConnectedToPriteZaService)
                    {
                        // The displayed list is replaced wholesale under its lock. Each alert is
                        // copied into a new object, so the displayed list shares no instances with
                        // the model.
                        lock (this.Alerts.CurrentDisplayedAlerts)
                        {
                            this.Alerts.CurrentDisplayedAlerts.Clear();

                            if (this.AzureDbVm?.AzureDb?.CurrentlyDisplayedAlerts != null)
                            {
                                foreach (var alert in this.AzureDbVm?.AzureDb?.CurrentlyDisplayedAlerts)
                                {
                                    var ourCopy = new Alert
                                    {
                                        Description = alert.Description,
                                        DetectedValue = alert.DetectedValue,
                                        Instance = alert.Instance,
                                        InstanceType = InstanceType.SqlServer,
                                        Name = alert.Name,
                                        Priority = alert.Priority,
                                        Threshold = alert.Threshold,
                                        StartedTime = alert.StartedTime,
                                        Trigger = alert.Trigger,
                                        UniqueId = alert.UniqueId,
                                        JiraId = alert.JiraId,
                                        JiraUrl = alert.JiraUrl
                                    };

                                    this.Alerts.CurrentDisplayedAlerts.Add(ourCopy);
                                }
                            }
                        }

                        // nothing to do with the data at the moment, since the alerts are server side
                        // but to be safe, we may need to do something for updating
                        this.UpdateUiLists();


                        // Pending alert changes are sent only when connected to the service.
                        if (this.ListAlertsToUpdateOnServer.Count > 0)
                        {
                            this.SendAlertUpdatesToServer();
                        }
                    }
                    else
                    {
                        if (App.IsLiteModeEnabled)
                        {
                            return;
                        }

                        if (AzureDbVm.AzureDb.ExecuteEveryMinuteQueries)
                        {
                            var maintenanceWindow = new MaintenanceWindows();

                            // are we inside a daily maintenance window?
                            if (maintenanceWindow.DailyDurationHours > 0)
                            {
                                // parse start time at 00:30 format
                                string startTime = maintenanceWindow.DailyStartTime;
                                // The start time must be "HH:mm" with two-digit fields: characters
                                // 0-1 are hours and 3-4 are minutes. A short or non-numeric value
                                // throws, is logged, and skips the refresh. Example: "00:30" gives
                                // 0 h 30 min.
                                int hours = int.Parse(startTime.Substring(0, 2));
                                int minutes = int.Parse(startTime.Substring(3, 2));
                                DateTime now = DateTime.Now;
                                // The window is anchored to today's date. Its start is exclusive
                                // and its end inclusive. Example: "02:00" for 3 hours covers after
                                // 02:00 up to and including 05:00.
                                DateTime maintenanceWindowStartTime = new DateTime(now.Year, now.Month, now.Day, hours, minutes, 0);
                                DateTime maintenanceWindowEndTime = maintenanceWindowStartTime.AddHours(maintenanceWindow.DailyDurationHours);

                                if (now > maintenanceWindowStartTime
                                    && now <= maintenanceWindowEndTime)
                                {
                                    return;
                                }
                            }

                            // are we inside a weekly maintenance window?
                            if (maintenanceWindow.WeeklyDurationHours > 0)
                            {
                                // parse start time at 00:30 format
                                string startTime = maintenanceWindow.WeeklyStartTime;
                                int hours = int.Parse(startTime.Substring(0, 2));
                                int minutes = int.Parse(startTime.Substring(3, 2));
                                DateTime now = DateTime.Now;

                                // WeeklyDay must be Monday | Tuesday | Wednesday | Thursday
                                // Friday | Saturday | Sunday
                                bool dayFound = false;
                                // WeeklyDay must match DayOfWeek.ToString() exactly, for example
                                // "Sunday". Otherwise the code walks back one day at a time, at
                                // most eight days, to the most recent matching day. A name that
                                // never matches leaves dayFound false, so no weekly window
                                // applies.
                                if (DateTime.Now.DayOfWeek.ToString() == maintenanceWindow.WeeklyDay)
                                {
                                    dayFound = true;
                                }
                                else
                                {
                                    int counter = 0;
                                    while (!dayFound && counter < 8)
                                    {
                                        now = now.AddDays(-1);
                                        counter++;
                                        if (now.DayOfWeek.ToString() == maintenanceWindow.WeeklyDay)
                                        {
                                            dayFound = true;
                                        }
                                    }
                                }

                                if (dayFound)
                                {
                                    // is current time within maintenance window?
                                    DateTime maintenanceWindowStartTime = new DateTime(now.Year, now.Month, now.Day, hours, minutes, 0);
                                    DateTime maintenanceWindowEndTime = maintenanceWindowStartTime.AddHours(maintenanceWindow.WeeklyDurationHours);

                                    if (DateTime.Now > maintenanceWindowStartTime
                                        && DateTime.Now <= maintenanceWindowEndTime)
                                    {
                                        return;
                                    }
                                }
                            }


                            // Reached only outside both maintenance windows.
                            await base.Refresh(refreshData: true);
                        }
                    }
                }

                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }));
        }




        protected override void AddAlert(Trigger trigger, string description, string value)
        {
            // Every alert raised here gets priority "Major" and empty extra fields.
            Alerts.AddAlert(trigger, InstanceName, InstanceType.AzureSql, description, value, "Major", "", "", "", "");
        }
    }
}
