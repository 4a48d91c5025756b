/*
 * Code-behind for a WPF user control that shows SQL Server Agent jobs in three views: currently
 * running jobs polled every five seconds, job history as a grid plus an Infragistics schedule
 * calendar and a stacked performance chart, and the list of scheduled runs. All data comes from
 * the AgentVM held in DataContext; each refresh awaits the view model, then rebinds a grid by
 * clearing and resetting its ItemsSource. History runs become JobAppointment items fed through a
 * ListScheduleDataConnector into dataManager, tied to the single calendar "cal1" and resource
 * "own1" built in the constructor, with colors chosen by categories named after run statuses.
 * Selecting a history row fills the step detail boxes and redraws the chart, and clicking a
 * calendar appointment opens a JobStepDetails window. One flag keeps active-job refreshes from
 * overlapping, and another keeps the grid's auto-expansion from re-entering itself.
 */
using Infragistics.Collections;
using Infragistics.Controls.Charts;
using Infragistics.Controls.Grids;
using Infragistics.Controls.Grids.Primitives;
using Infragistics.Controls.Schedules;
using Infragistics.Documents;
using Infragistics.Documents.Parsing;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;
using quateRo.ViewModel.Sql;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace quateRo.View.Sql
{
    /// <summary>
    /// Interaction logic for Agent.xaml
    /// </summary>
    public partial class Agent : priteZaUserControl
    {
        #region Fields

        /// <summary>
        /// Set while GetActiveJobs runs, so timer ticks and button clicks that arrive meanwhile
        /// return at once instead of starting a second fetch; its finally block clears it even when
        /// the fetch throws.
        /// </summary>
        private bool _isRefreshingActives;
        /// <summary>
        /// Appointments rebuilt from the job history by RefreshHistory; the same list is handed to
        /// the connector again whenever the calendar's selected time range changes.
        /// </summary>
        private List<JobAppointment> _jobAppointments;
        /// <summary>
        /// Calendars given to the connector; it holds only calJobs, so every appointment must carry
        /// OwningCalendarId "cal1" to be shown.
        /// </summary>
        private ObservableCollection<ResourceCalendar> calendars;
        /// <summary>
        /// Supplies resources, calendars, categories and appointments to dataManager; its
        /// appointment source is set whenever the history is refreshed.
        /// </summary>
        private ListScheduleDataConnector connector;
        /// <summary>
        /// Resources given to the connector; it holds the single resource "own1" that owns calJobs.
        /// </summary>
        private ObservableCollection<Resource> resources;
        /// <summary>
        /// Categories matched by name against each appointment's Categories string, which is the
        /// run status text, so their names must equal the RunStatus values for the colors to apply.
        /// </summary>
        private ActivityCategoryCollection categories;

        /// <summary>
        /// The calendar every history appointment belongs to; the jobs check box toggles its
        /// visibility.
        /// </summary>
        private ResourceCalendar calJobs;
        /// <summary>
        /// Every use is guarded by a null check, so the step-calendar toggles have no effect while
        /// this is unset.
        /// </summary>
        private ResourceCalendar calSteps;

        /// <summary>
        /// Details window for one job or step; the constructor creates one with owner App.Mw, and
        /// each appointment click replaces it with a new window.
        /// </summary>
        private JobStepDetails _JobStepDetails;
        /// <summary>
        /// Class-wide NLog logger; the refresh methods log caught exceptions here rather than
        /// rethrowing them.
        /// </summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// True while DgJobHistory_RowExpansionChanged expands child rows, so the expansion events
        /// those changes raise return at once instead of recursing or logging feature use again.
        /// </summary>
        private bool AutoExpanding;
        #endregion Fields

        #region Methods

        /// <summary>
        /// Runs when the hosting window starts closing, through the handler attached on Loaded, and
        /// shuts the whole application down, not just this control.
        /// </summary>
        private void ShuttingDown()
        {
            Debug.WriteLine("agent audi 5000");
            if (_JobStepDetails == null)
            {
                _JobStepDetails = null;
            }
            // Ends the application for any window that hosts this control, so placing it in a
            // secondary window would close everything.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Builds the empty collections first so the category, calendar and resource setup below
        /// has lists to fill; the connector is attached to dataManager only later, by
        /// RefreshHistory or a time-range change.
        /// </summary>
        public Agent()
        {
            _jobAppointments = new List<JobAppointment>();
            calendars = new ObservableCollection<ResourceCalendar>();
            connector = new ListScheduleDataConnector();
            resources = new ObservableCollection<Resource>();
           
            categories = new ActivityCategoryCollection();
            // A failure in InitializeComponent or the timer setup is only written to debug output,
            // and construction still continues to the schedule setup below.
            try
            {
                InitializeComponent();
                // The parent window is looked up on Loaded because during construction the control
                // has no window yet; Window.GetWindow only resolves once it is in the visual tree.
                Loaded += (s, e) => Window.GetWindow(this).Closing += (s1, e1) => ShuttingDown();


                // The field is still null here, so the details window is always created up front
                // with its owner; appointment clicks later replace it.
                if (_JobStepDetails == null) _JobStepDetails = new JobStepDetails();
                _JobStepDetails.Owner = App.Mw;
                // A System.Timers.Timer raises Elapsed on a thread-pool thread every 5000 ms,
                // which is why Timer_Elapsed marshals its work onto the dispatcher.
                System.Timers.Timer aTimer = new System.Timers.Timer(5000);
                aTimer.Elapsed += Timer_Elapsed;
                aTimer.Start();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("agent init error: " + ex.Message);
            }

            // Schedule settings are assigned before the categories are built and before any
            // connector is attached.
            dataManager.Settings = new ScheduleSettings()
            {
                AllowCustomizedCategories = true
            };
            // now create the categories
            ActivityCategory cat1 = new ActivityCategory();
            cat1.CategoryName = "Succeeded"; // this is the category name that is bound to
            cat1.Color = (Color)this.FindResource("JobSucceeded");// the appointment through the Category property
            categories.Add(cat1);

            // Each category name matches a RunStatus.ToString() value that RefreshHistory writes
            // into Categories; FindResource throws if a color resource is missing, and these lines
            // run outside the try block.
            ActivityCategory cat2 = new ActivityCategory();
            cat2.CategoryName = "Failed";
            cat2.Color = (Color)this.FindResource("JobFailed");
            categories.Add(cat2);

            ActivityCategory cat3 = new ActivityCategory();
            cat3.CategoryName = "Retry";
            cat3.Color = (Color)this.FindResource("JobRetry");
            categories.Add(cat3);

            ActivityCategory cat4 = new ActivityCategory();
            cat4.CategoryName = "Canceled";
            cat4.Color = (Color)this.FindResource("JobCanceled");
            categories.Add(cat4);

            ActivityCategory cat5 = new ActivityCategory();
            cat5.CategoryName = "InProgress";
            cat5.Color = (Color)this.FindResource("JobInProgress");
            categories.Add(cat5);
            // now create the calendar
            calJobs = new ResourceCalendar
            {
                Id = "cal1",
                OwningResourceId = "own1",
                Name = "Jobs"
                
            };
            // calJobs is the only calendar; its Id "cal1" and owner "own1" are the literals
            // RefreshHistory stamps on every appointment.
            calendars.Add(calJobs);
            // now create the owning resource
            var owner = new Resource
            {
                Id = "own1",
                Name = "JobsResource"
            };
            // The resource Id must equal calJobs.OwningResourceId for the calendar to have an
            // owner.
            resources.Add(owner);
            // now hook up the XamScheduleDataConnector
            connector.ResourceItemsSource = resources;
            connector.ResourceCalendarItemsSource = calendars;
          
            connector.ActivityCategoryItemsSource = categories;
          
            // A fresh navigator is assigned so CalendarTypeCombo_SelectionChanged can call
            // SetSelectedDates on DateNavigator.
            XamDateNavigator nav = new XamDateNavigator();
          
            outlookCalendarView.DateNavigator = nav;
            // and finally, configure the default day view as a single hour timeslot
            outlookCalendarView.TimeslotInterval = new TimeSpan(1, 0, 0);
            
        }

        /// <summary>
        /// Fires every five seconds on a timer thread; when the control is visible,
        /// Dispatcher.Invoke runs the fetch on the UI thread, which GetActiveJobs needs because it
        /// rebinds DgJobActive.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (this.IsVisible)
            {
                this.Dispatcher.Invoke(() =>
                {
                    // Passing false leaves the active-job selection alone on each tick, so the
                    // user's chosen row is not reset to the first one.
                    this.GetActiveJobs(false);
                    Debug.WriteLine("getting agent active jobs");
                    

                });

            }
            
        }

        /// <summary>
        /// Returns at once while the view model reports a history load in progress, so repeated
        /// clicks do not stack. After awaiting RefreshJobHistory it turns each execution into one
        /// appointment, rebinds the grid, recounts the status totals and resets the filter buttons,
        /// then activates the first row and updates the step views. With an empty list the loop
        /// body never runs, so the grid, counts and buttons keep their previous state. Any
        /// exception is logged and not rethrown.
        /// </summary>
        public async Task RefreshHistory()
        {
            AgentVM vm = (AgentVM)this.DataContext;
            if (vm.IsHistoryBusy)
                return;
            App.AddFeatureUse("RefreshJobHistory");
            try
            {   
                

                await vm.RefreshJobHistory();

                // A new list on each refresh, so appointments from the previous load are dropped
                // rather than merged.
                _jobAppointments = new List<JobAppointment>();
                foreach (AgentJobExecution execution in vm.Agent.AgentJobExecutionList)
                {
                    JobAppointment appt = new JobAppointment();
                    appt.Start = execution.RunDate;
                    appt.End = execution.RunEndDate;
                    appt.Subject = "Job: " + execution.JobName;
                    appt.Description = execution.Message;
                    appt.Id = execution.UniqueId;
                    // The status text selects a constructor category by name, e.g. a Failed run
                    // gets category "Failed" and the JobFailed color.
                    appt.Categories = execution.RunStatus.ToString();
                    appt.Job = execution;
                    // These two literals tie the appointment to calJobs and its owner; any other
                    // value would match no calendar.
                    appt.OwningCalendarId = "cal1";
                    appt.OwningResourceId = "own1";
                    appt.IsVisible = true;
                    appt.IsTimeZoneNeutral = true;
                    appt.IsLocked = true;
                    _jobAppointments.Add(appt);

                    // Pointing the connector at the list and attaching it to dataManager is what
                    // makes the calendar show the appointments.
                    connector.AppointmentItemsSource = _jobAppointments;
                    dataManager.DataConnector = connector;
                   
                  

                    // Setting ItemsSource to null first forces the grid to rebind even when the
                    // same list instance is assigned again.
                    DgJobHistory.ItemsSource = null;
                    DgJobHistory.ItemsSource = vm.Agent.AgentJobExecutionList;
                    AllJobsRadioButton.Content = "All (" + vm.Agent.AgentJobExecutionList.Count + ")";
                    int failed = 0;
                    int canceled = 0;
                    foreach (AgentJobExecution ctl in vm.Agent.AgentJobExecutionList)
                    {
                        // Status text is upper-cased before comparing; e.g. statuses Succeeded,
                        // Failed, Failed, Canceled give labels All (4), Failed (2) and Canceled
                        // (1).
                        if (ctl.RunStatus.ToString().ToUpper() == "FAILED")
                            failed++;
                        if (ctl.RunStatus.ToString().ToUpper() == "CANCELED")
                            canceled++;
                    }
                    FailedJobsRadioButton.Content = "Failed (" + failed + ")";
                    CancelledJobsRadioButton.Content = "Canceled (" + canceled + ")";
                    // All is checked last, so its Checked handler clears any status filter left by
                    // the other two buttons.
                    FailedJobsRadioButton.IsChecked = false;
                    CancelledJobsRadioButton.IsChecked = false;
                    AllJobsRadioButton.IsChecked = true;

                    


                }

                // Rows[0] is only touched when the list has items, and it is the first row in the
                // grid's current order.
                if (vm.Agent.AgentJobExecutionList.Count > 0)
                {
                    DgJobHistory.ActiveCell = DgJobHistory.Rows[0].Cells[0];
                    DgJobHistory.Rows[0].IsSelected = true;
                    this.UpdateJobStepGrid();
                }
            }
            catch (Exception ex)
            {

                _logger.Error(ex);
            }
        }
        /// <summary>
        /// Detaches the history grid from the view model's list and clears DataContext; handlers
        /// that test for AgentVM then return without acting.
        /// </summary>
        public void UnbindControls()
        {
            DgJobHistory.ItemsSource = null;
         
            this.DataContext = null;
        }

        /// <summary>
        /// Mirrors RefreshHistory for the schedule tab: skips when the view model is already busy,
        /// awaits the reload, rebinds DgJobSchedule, and logs rather than rethrows any failure.
        /// </summary>
        public async Task RefreshSchedule()
        {
            AgentVM vm = this.DataContext as AgentVM;
            if (vm.IsScheduleBusy)
                return;
            App.AddFeatureUse("RefreshJobSchedule");
            try
            {

                await vm.RefreshJobSchedule();

                // Null first so the grid rebinds even if the view model keeps the same list
                // instance.
                DgJobSchedule.ItemsSource = null;
                DgJobSchedule.ItemsSource = vm.Agent.AgentJobScheduledExecutionList;
            }
            catch (Exception ex)
            {

                _logger.Error(ex);
            }
        }

       

        /// <summary>
        /// Has two paths: when the history grid has an ActiveItem it is treated as a job-level run,
        /// whose name and message are shown and whose history is charted; otherwise the active
        /// cell's row is treated as a step run. Exceptions go to App.EnqueueException instead of
        /// the logger.
        /// </summary>
        private async void UpdateJobStepGrid()
        {
            App.AddFeatureUse("JobStepView");
            try
            {
                if (DgJobHistory.ActiveItem != null)
                {
                    AgentJobExecutionBase job = (AgentJobExecutionBase)DgJobHistory.ActiveItem;
                    JobStepsTitleJobName.Text = " (" + job.JobName + ")";
                    AgentJobExecution jobExec = (AgentJobExecution)DgJobHistory.ActiveItem;

                    // Command and subsystem belong to steps, so they are blanked when a job row is
                    // chosen.
                    StepCommandTextBox.Text = "";
                    StepMessageTextBox.Text = jobExec.Message;
                    SubSystemTitle.Text = "";
                    App.AddFeatureUse("AgntHistGrdJobClk");
                    UpdatePerfHistoryChart(job);

                    // The return keeps the step path below from running for a job row.
                    return;
                }


                App.AddFeatureUse("AgntHistGrdStepClk");
                UpdateJobDetails();
                // The step path assumes the active cell sits in a child step row whose data is an
                // AgentJobStepExecution.
                UpdatePerfHistoryChart(((AgentJobStepExecution)DgJobHistory.ActiveCell.Row.Data));

            }
            catch (Exception ex)
            {
                App.EnqueueException(ex);

            }



        }

        /// <summary>
        /// Builds a time-ordered list of past runs of the same job, or the same job step, and feeds
        /// it to the stacked column chart, its trend line and a marker series that highlights the
        /// chosen run. Each point is a KeyValuePair of run date and JobSteps, and the chart series
        /// read from it through ValueMemberPath strings such as "Value.Step2Value".
        /// </summary>
        private void UpdatePerfHistoryChart(AgentJobExecutionBase jobBase)
        {
            // Take runs after the ascending sort, so at most the earliest 150 runs are kept.
            int max = 150;
            // Height given to the highlight bar, set below to the longest kept run.
            long maxSec = 0;
            DateTime selectedKey = jobBase.RunDate;
            List<KeyValuePair<DateTime, JobSteps>> myDic = new List<KeyValuePair<DateTime, JobSteps>>();
            AgentVM vm = (AgentVM)this.DataContext;

            // Fragment series are cleared so switching to a job with fewer steps leaves no stale
            // series.
            PerfHistorySeries.Series.Clear();
            if (jobBase is AgentJobExecution)
            {
                AgentJobExecution job = (AgentJobExecution)jobBase;
                // StepId 0 picks only job-outcome rows for the same job; the query is deferred, so
                // Max, First and each GetStepAverages call re-run it.
                IEnumerable<AgentJobExecution> agentExecs =
                    vm.Agent.AgentJobExecutionList.Where(x => x.JobId == job.JobId && x.StepId == 0).OrderBy(x => x.RunDate).Take(max);
                foreach (AgentJobExecution execution in agentExecs)
                {
                    // Called for every kept run, with the whole run set, before UpdatePerfStats
                    // reads the duration figures of the first run.
                    vm.Agent.GetStepAverages(execution, agentExecs);

                    JobSteps steps = new JobSteps();
                    // StepCount later decides how many fragment series are created.
                    steps.StepCount = execution.Steps.Count;
                    steps.JobSeconds = execution.Seconds;

                    foreach (AgentJobStepExecution step in execution.Steps)
                    {
                        // StepId values 1 to 39 map onto fixed JobSteps properties; a step with id
                        // 0 or above 39 matches no case and is left off the chart.
                        switch (step.StepId)
                        {
                            case 1:
                                steps.Step1Name = step.StepName;
                                steps.Step1Value = step.Seconds;
                                break;
                            case 2:
                                steps.Step2Name = step.StepName;
                                steps.Step2Value = step.Seconds;
                                break;
                            case 3:
                                steps.Step3Name = step.StepName;
                                steps.Step3Value = step.Seconds;
                                break;
                            case 4:
                                steps.Step4Name = step.StepName;
                                steps.Step4Value = step.Seconds;
                                break;
                            case 5:
                                steps.Step5Name = step.StepName;
                                steps.Step5Value = step.Seconds;
                                break;
                            case 6:
                                steps.Step6Name = step.StepName;
                                steps.Step6Value = step.Seconds;
                                break;
                            case 7:
                                steps.Step7Name = step.StepName;
                                steps.Step7Value = step.Seconds;
                                break;
                            case 8:
                                steps.Step8Name = step.StepName;
                                steps.Step8Value = step.Seconds;
                                break;
                            case 9:
                                steps.Step9Name = step.StepName;
                                steps.Step9Value = step.Seconds;
                                break;
                            case 10:
                                steps.Step10Name = step.StepName;
                                steps.Step10Value = step.Seconds;
                                break;
                            case 11:
                                steps.Step11Name = step.StepName;
                                steps.Step11Value = step.Seconds;
                                break;
                            case 12:
                                steps.Step12Name = step.StepName;
                                steps.Step12Value = step.Seconds;
                                break;
                            case 13:
                                steps.Step13Name = step.StepName;
                                steps.Step13Value = step.Seconds;
                                break;
                            case 14:
                                steps.Step14Name = step.StepName;
                                steps.Step14Value = step.Seconds;
                                break;
                            case 15:
                                steps.Step15Name = step.StepName;
                                steps.Step15Value = step.Seconds;
                                break;
                            case 16:
                                steps.Step16Name = step.StepName;
                                steps.Step16Value = step.Seconds;
                                break;
                            case 17:
                                steps.Step17Name = step.StepName;
                                steps.Step17Value = step.Seconds;
                                break;
                            case 18:
                                steps.Step18Name = step.StepName;
                                steps.Step18Value = step.Seconds;
                                break;
                            case 19:
                                steps.Step19Name = step.StepName;
                                steps.Step19Value = step.Seconds;
                                break;
                            case 20:
                                steps.Step20Name = step.StepName;
                                steps.Step20Value = step.Seconds;
                                break;
                            case 21:
                                steps.Step21Name = step.StepName;
                                steps.Step21Value = step.Seconds;
                                break;
                            case 22:
                                steps.Step22Name = step.StepName;
                                steps.Step22Value = step.Seconds;
                                break;
                            case 23:
                                steps.Step23Name = step.StepName;
                                steps.Step23Value = step.Seconds;
                                break;
                            case 24:
                                steps.Step24Name = step.StepName;
                                steps.Step24Value = step.Seconds;
                                break;
                            case 25:
                                steps.Step25Name = step.StepName;
                                steps.Step25Value = step.Seconds;
                                break;
                            case 26:
                                steps.Step26Name = step.StepName;
                                steps.Step26Value = step.Seconds;
                                break;
                            case 27:
                                steps.Step27Name = step.StepName;
                                steps.Step27Value = step.Seconds;
                                break;
                            case 28:
                                steps.Step28Name = step.StepName;
                                steps.Step28Value = step.Seconds;
                                break;
                            case 29:
                                steps.Step29Name = step.StepName;
                                steps.Step29Value = step.Seconds;
                                break;
                            case 30:
                                steps.Step30Name = step.StepName;
                                steps.Step30Value = step.Seconds;
                                break;
                            case 31:
                                steps.Step31Name = step.StepName;
                                steps.Step31Value = step.Seconds;
                                break;
                            case 32:
                                steps.Step32Name = step.StepName;
                                steps.Step32Value = step.Seconds;
                                break;
                            case 33:
                                steps.Step33Name = step.StepName;
                                steps.Step33Value = step.Seconds;
                                break;
                            case 34:
                                steps.Step34Name = step.StepName;
                                steps.Step34Value = step.Seconds;
                                break;
                            case 35:
                                steps.Step35Name = step.StepName;
                                steps.Step35Value = step.Seconds;
                                break;
                            case 36:
                                steps.Step36Name = step.StepName;
                                steps.Step36Value = step.Seconds;
                                break;
                            case 37:
                                steps.Step37Name = step.StepName;
                                steps.Step37Value = step.Seconds;
                                break;
                            case 38:
                                steps.Step38Name = step.StepName;
                                steps.Step38Value = step.Seconds;
                                break;
                            case 39:
                                steps.Step39Name = step.StepName;
                                steps.Step39Value = step.Seconds;
                                break;


                        }


                    }
                    // A list rather than a dictionary, so two runs with the same RunDate both stay
                    // as separate points.
                    myDic.Add(new KeyValuePair<DateTime, JobSteps>(execution.RunDate, steps));
                }
                // The longest run's seconds, so the highlight bar reaches the height of the
                // tallest column.
                maxSec = agentExecs.Max(x => x.Seconds);
                // The statistics shown come from the earliest kept run, not from the selected one.
                UpdatePerfStats(agentExecs.First());
                // One series per step up to the largest step count; e.g. runs with 3, 5 and 4
                // steps give series Step 1 to Step 5, and the shorter runs leave their higher step
                // properties unset.
                int mostSteps = myDic.Max(x => x.Value.StepCount);
                KeyValuePair<DateTime, JobSteps> item = myDic.FirstOrDefault(x => x.Value.StepCount == mostSteps);

                for (int i = 1; i <= mostSteps; i++)
                {
                    StackedFragmentSeries sfs = new StackedFragmentSeries();
                    // The path walks from the KeyValuePair into its Value, e.g. "Value.Step3Value"
                    // for the third series.
                    sfs.ValueMemberPath = "Value.Step" + i + "Value";
                    sfs.Title = "Step " + i;
                    sfs.ToolTip = "Step " + i;
                    PerfHistorySeries.Series.Add(sfs);
                }

                // For a job, the trend line follows total job seconds rather than any single step.
                PerfHistorySeriesTrend.ValueMemberPath = "Value.JobSeconds";
            }
            else
            {
                // Step path: gathers runs with the same job id and step id as the chosen step,
                // again earliest first and capped at 150.
                AgentJobStepExecution step = (AgentJobStepExecution)jobBase;
                selectedKey = step.RunDate;
                IEnumerable<AgentJobStepExecution> agentExecs =
                   vm.Agent.AgentJobStepExecutionList.Where(x => x.JobId == step.JobId && x.StepId == step.StepId).OrderBy(x => x.RunDate).Take(max);
                foreach (AgentJobStepExecution execution in agentExecs)
                {
                    vm.Agent.GetStepAverages(execution, agentExecs);

                    JobSteps steps = new JobSteps();
                    // Each point has one fragment named after the chosen step, so earlier runs
                    // under another name still show the current name.
                    steps.StepCount = 1;
                    steps.Step1Name = step.StepName;
                    steps.Step1Value = execution.Seconds;

                    myDic.Add(new KeyValuePair<DateTime, JobSteps>(execution.RunDate, steps));
                }
                maxSec = agentExecs.Max(x => x.Seconds);
                UpdatePerfStats(agentExecs.First());
                StackedFragmentSeries sfs = new StackedFragmentSeries();
                sfs.ValueMemberPath = "Value.Step1Value";
                // Title and tooltip show the step number and name on two lines.
                sfs.Title = "Step " + step.StepId + "\n" + step.StepName;
                sfs.ToolTip = "Step " + step.StepId + "\n" + step.StepName;
                PerfHistorySeries.Series.Add(sfs);

                // For a step the trend line follows the step's own seconds, the same value as its
                // single bar.
                PerfHistorySeriesTrend.ValueMemberPath = "Value.Step1Value";
            }

            // Axis, stacked series and trend share myDic, so labels, bars and line stay aligned
            // point for point.
            PerfHistoryXAxis.ItemsSource = myDic;
            PerfHistorySeries.DataContext = myDic;
            PerfHistorySeries.ItemsSource = myDic;

            PerfHistorySeriesTrend.ItemsSource = myDic;

            // A second series that is zero everywhere except the chosen run, which gets maxSec;
            // e.g. runs at 9:00, 10:00 and 11:00 lasting 40, 90 and 60 seconds with 10:00 chosen
            // give 0, 90, 0.
            List<KeyValuePair<DateTime, decimal>> mySelectedDic = new List<KeyValuePair<DateTime, decimal>>();

            foreach (KeyValuePair<DateTime, JobSteps> item2 in myDic)
            {
                decimal myTempVal = 0;
                // Exact DateTime match, so if the chosen run falls outside the 150 kept runs every
                // value stays zero.
                if (item2.Key == selectedKey)
                    myTempVal = maxSec;
                mySelectedDic.Add(new KeyValuePair<DateTime, decimal>(item2.Key, myTempVal));
            }

            PerfHistorySeriesSelectedInstance.ItemsSource = mySelectedDic;
        }

        /// <summary>
        /// Blanks the three history detail boxes, then refills them only when the active cell's row
        /// holds a step run; a job row leaves them empty.
        /// </summary>
        private void UpdateJobDetails()
        {
            App.AddFeatureUse("JobStepDetailsView");
            StepCommandTextBox.Text = "";
            StepMessageTextBox.Text = "";
            SubSystemTitle.Text = "";
            if (DgJobHistory.ActiveCell.Row.Data is AgentJobStepExecution)
            {
                AgentJobStepExecution jobExec = (AgentJobStepExecution)DgJobHistory.ActiveCell.Row.Data;

                StepCommandTextBox.Text = jobExec.Command;
                StepMessageTextBox.Text = jobExec.Message;
                SubSystemTitle.Text = jobExec.SubSystem;
            }
        }

        /// <summary>
        /// Formats the max, min and average durations of the given run into one line; a formatting
        /// failure is logged and the previous text stays.
        /// </summary>
        private void UpdatePerfStats(AgentJobExecutionBase step)
        {
            try
            {
                PerfStatsMessage.Text = "Max: "
                    + step.MaxDuration.ToString(@"hh\:mm\:ss")
                    + ", Min: " + step.MinDuration.ToString(@"hh\:mm\:ss")
                    + ", Avg: " + step.AvgDuration.ToString(@"hh\:mm\:ss");
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

      

      

        /// <summary>
        /// SelectionChanged is a routed event that also bubbles up from selectors inside the tabs,
        /// so this can run while the tab index is unchanged. The history tab loads only until
        /// HasHistoryRefreshed is set, while the schedule tab reloads on each visit, guarded by
        /// IsScheduleBusy. Neither call is awaited, so the handler returns before the data arrives.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.DataContext is AgentVM)
            {
                AgentVM vm = (AgentVM)this.DataContext;
                
                if (MainTabControl.SelectedIndex == 1)
                {
                    if (!vm.Agent.HasHistoryRefreshed)
                     
                        RefreshHistory();
                    
                }
                if (MainTabControl.SelectedIndex == 2)
                {
                    
                        RefreshSchedule();
                }


            }
        }


       

        /// <summary>
        /// Clicking the server name marks the view model's server item as selected.
        /// </summary>
        private void ServerNameText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            AgentVM vm = (AgentVM)this.DataContext;
            if (vm != null)
            {
                SqlServerVMDt ctl = vm.SqlServerVm;
                ctl.IsSelected = true;
            }

        }

        /// <summary>
        /// Records in App that grid copies take the selected cells, then refreshes details and the
        /// chart for the row the key moved to.
        /// </summary>
        private void DgJobHistory_KeyUp(object sender, KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            this.UpdateJobStepGrid();
        }

        private void DgJobHistory_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            this.UpdateJobStepGrid();
        }

        /// <summary>
        /// The step grid sets the same copy mode, then shows the active step's details.
        /// </summary>
        private void DgJobHistorySteps_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            UpdateActiveStepDetails();
        }

        private void DgJobHistorySteps_KeyUp(object sender, KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            UpdateActiveStepDetails();
        }

        /// <summary>These handlers serve the active job's steps grid, so its boxes show the step.</summary>
        private void UpdateActiveStepDetails()
        {
            // The pattern match means nothing changes when no step row is active.
            if (DgJobActiveSteps.ActiveItem is AgentJobStepExecution step)
            {
                ActiveStepCommandTextBox.Text = step.Command;
                ActiveStepMessageTextBox.Text = step.Message;
                ActiveSubSystemTitle.Text = step.SubSystem;
            }
        }

        private void RefreshHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("AgentHistoryRefreshButton");
            RefreshHistory();
        }

        /// <summary>
        /// Checked can fire while InitializeComponent is still running, before the layout elements
        /// exist, hence the null check.
        /// </summary>
        private void HistoryGridRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if(HistoryDataGridsLayout != null)
            {
                App.AddFeatureUse("AgentHistoryGrid");
                HistoryDataGridsLayout.Visibility = Visibility.Visible;
                HistoryScheduleLayout.Visibility = Visibility.Collapsed;
            }
               
        }

        private void HistoryCalendarRadioButton_Checked(object sender, RoutedEventArgs e)
        {

            if (HistoryDataGridsLayout != null)
            {
                App.AddFeatureUse("AgentHistoryCalendar");
                HistoryDataGridsLayout.Visibility = Visibility.Collapsed;
                HistoryScheduleLayout.Visibility = Visibility.Visible;
            }
        }

        private void outlookCalendarView_CurrentViewModeChanged(object sender, RoutedPropertyChangedEventArgs<OutlookCalendarViewMode> e)
        {

        }

        /// <summary>
        /// These four handlers show or hide the two calendars; the step toggles have no effect
        /// while calSteps is unset.
        /// </summary>
        private void ShowJobsCheck_Checked(object sender, RoutedEventArgs e)
        {
            if (calJobs != null)
            {
                App.AddFeatureUse("AgentHistoryCalendarJobs");
                calJobs.IsVisible = true;
            }
        }

        private void ShowStepsCheck_Checked(object sender, RoutedEventArgs e)
        {

            if (calSteps != null)
            {
                App.AddFeatureUse("AgentHistoryCalendarSteps");
                calSteps.IsVisible = true;
            }
        }

        private void ShowStepsCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            if (calSteps != null)
            {
                calSteps.IsVisible = false;
            }
        }

        private void ShowJobsCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            if (calJobs != null)
            {
                calJobs.IsVisible = false;
            }
        }

        /// <summary>
        /// The item's text must read exactly "Day View" for the day branch; any other item selects
        /// week view. Day view jumps to today and enables both toggles, while week view hides steps
        /// and locks the toggles with jobs on and steps off. Setting IsChecked also raises the
        /// Checked and Unchecked handlers above.
        /// </summary>
        private void CalendarTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CalendarTypeCombo.SelectedItem != null && ((ComboBoxItem)CalendarTypeCombo.SelectedItem).Content != null)
            {
                if (((ComboBoxItem)CalendarTypeCombo.SelectedItem).Content.ToString() == "Day View")
                {
                    App.AddFeatureUse("AgentHistoryCalendarDayView");
                    outlookCalendarView.CurrentViewMode = OutlookCalendarViewMode.DayViewDay;
                    List<DateTime> myDates = new List<DateTime>();
                    myDates.Add(DateTime.Now);
                    outlookCalendarView.DateNavigator.SetSelectedDates(myDates);
                    ShowJobsCheck.IsEnabled = true;
                    ShowStepsCheck.IsEnabled = true;
                    ShowJobsCheck.IsChecked = true;
                    ShowStepsCheck.IsChecked = true;
                    if (calSteps != null)
                    {
                        calSteps.IsVisible = true;
                    }

                }
                else
                {
                    App.AddFeatureUse("AgentHistoryCalendarDayViewWeek");
                    outlookCalendarView.CurrentViewMode = OutlookCalendarViewMode.DayViewWeek;
                    if (calSteps != null)
                    {
                        calSteps.IsVisible = false;
                    }
                    
                    ShowJobsCheck.IsChecked = true;
                    ShowJobsCheck.IsEnabled = false;
                    ShowStepsCheck.IsChecked = false;
                    ShowStepsCheck.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Matches the slider value by its string form, so only whole values 0 to 4 change the
        /// interval (60, 30, 15, 5 and 1 minutes); a fractional value such as 1.5 falls to default
        /// and leaves it unchanged.
        /// </summary>
        private void XamSliderNumericThumb_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            App.AddFeatureUse("AgentHistoryCalendarZoom");
            switch (e.NewValue.ToString())
            {
                case "0":

                    outlookCalendarView.TimeslotInterval = new TimeSpan(1, 0, 0);
                    break;
                case "1":

                    outlookCalendarView.TimeslotInterval = new TimeSpan(0, 30, 0);
                    break;
                case "2":

                    outlookCalendarView.TimeslotInterval = new TimeSpan(0, 15, 0);
                    break;

                case "3":

                    outlookCalendarView.TimeslotInterval = new TimeSpan(0, 5, 0);
                    break;
                case "4":

                    outlookCalendarView.TimeslotInterval = new TimeSpan(0, 1, 0);
                    break;

                default:

                    break;
            }
            Debug.WriteLine(e.NewValue);
        }

        private void dataManager_ActivityDialogDisplaying(object sender, ActivityDialogDisplayingEventArgs e)
        {
            Debug.WriteLine(e.ToString());

        }

        private void outlookCalendarView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Debug.WriteLine(e.ToString() + sender.GetType().ToString());

            if (outlookCalendarView.SelectedActivities.Count > 0)
            {
                Debug.WriteLine(outlookCalendarView.SelectedActivities[0].Description);
            }
        }

        /// <summary>
        /// Marking the preview double click handled stops the calendar from reacting to double
        /// clicks; details open on a single click instead.
        /// </summary>
        private void outlookCalendarView_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void appointment_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Hand;
        }

        private void appointment_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Finds the run behind the selected appointment by matching both Id and Start, first among
        /// job runs and then among every step of every run, where the last matching step wins. It
        /// then fills a new details window: steps get their command section at height 500, jobs
        /// hide it at height 260. The window is shown without blocking and brought to the front.
        /// </summary>
        private void appointment_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (outlookCalendarView.SelectedActivities.Count > 0)
            {
                ActivityBase activity = outlookCalendarView.SelectedActivities[0];

                AgentVM vm = (AgentVM)this.DataContext;
                AgentJobExecution topLevel =
                    vm.Agent.AgentJobExecutionList.FirstOrDefault(x => x.UniqueId == activity.Id && x.RunDate == activity.Start);
                AgentJobStepExecution stepLevel = null;
                if (topLevel == null)
                {
                    foreach (AgentJobExecution execution in vm.Agent.AgentJobExecutionList)
                    {
                        foreach (AgentJobStepExecution step in execution.Steps)
                        {
                            if (step.UniqueId == activity.Id && step.RunDate == activity.Start)
                            {
                                stepLevel = step;
                            }
                        }
                    }
                }

                AgentJobExecutionBase jobexecBase = null;


                if (topLevel != null)
                {
                    jobexecBase = topLevel;
                }

                if (stepLevel != null)
                {
                    jobexecBase = stepLevel;
                }

                // A new window on each click; the field then refers to the latest one.
                _JobStepDetails = new JobStepDetails();
                _JobStepDetails.Owner = App.Mw;

                _JobStepDetails.JobNameText.Text = jobexecBase.JobName;
                _JobStepDetails.StatusText.Text = jobexecBase.RunStatus.ToString();
                _JobStepDetails.StartTimeText.Text = jobexecBase.RunDate.ToString();
                _JobStepDetails.EndTimeText.Text = jobexecBase.RunEndDate.ToString();
                // E.g. a 12 minute 30 second run with PcOfAvg 150.4 reads "00:12:30 - 150% Of
                // Avg", since "N0" rounds to a whole number.
                _JobStepDetails.DurationText.Text = jobexecBase.DurationTimeSpan.ToString(@"hh\:mm\:ss") + " - "
                 + jobexecBase.PcOfAvg.ToString("N0") + "% Of Avg";
                _JobStepDetails.AvgDurationText.Text = jobexecBase.AvgDuration.ToString(@"hh\:mm\:ss");
                _JobStepDetails.MinDurationText.Text = jobexecBase.MinDuration.ToString(@"hh\:mm\:ss");
                _JobStepDetails.MaxDurationText.Text = jobexecBase.MaxDuration.ToString(@"hh\:mm\:ss");

                _JobStepDetails.MessageText.Text = jobexecBase.Message;
                if (stepLevel != null)
                {
                    App.AddFeatureUse("AgentHistoryCalendarStepPopup");
                    _JobStepDetails.StepNameText.Text = stepLevel.StepId + " " + stepLevel.StepName;

                    _JobStepDetails.SubSystemText.Text = stepLevel.SubSystem;
                    // The subsystem is compared upper-cased; TSQL commands go into a read-only,
                    // T-SQL highlighted document, and other subsystems show as plain text.
                    if (stepLevel.SubSystem.ToUpper() == "TSQL")
                    {
                        _JobStepDetails.SqlText.Visibility = Visibility.Visible;
                        _JobStepDetails.CommandText.Visibility = Visibility.Collapsed;

                        TextDocument doc = new TextDocument();
                        doc.Language = (LanguageBase)new TSqlLanguage();
                        doc.Append(stepLevel.Command);
                        doc.IsReadOnly = true;
                        _JobStepDetails.SqlText.Document = doc;
                    }
                    else
                    {
                        _JobStepDetails.CommandText.Text = stepLevel.Command;
                        _JobStepDetails.CommandText.Visibility = Visibility.Visible;
                    }
                    _JobStepDetails.CommandGrid.Visibility = Visibility.Visible;
                    _JobStepDetails.Title = "Job Step Details";
                    _JobStepDetails.Height = 500;
                }
                else
                {
                    App.AddFeatureUse("AgentHistoryCalendarJobPopup");
                    _JobStepDetails.StepNameText.Text = "Job Outcome";
                    _JobStepDetails.Title = "Job Details";
                    _JobStepDetails.CommandGrid.Visibility = Visibility.Collapsed;
                    _JobStepDetails.Height = 260;
                }


                // Show keeps the window non-modal, and Activate brings it in front of the main
                // window.
                _JobStepDetails.Show();
                _JobStepDetails.Activate();



            }
        }

        /// <summary>
        /// Whenever the control receives an AgentVM it fetches the running jobs and selects the
        /// first; any other value, including the null from UnbindControls, is ignored.
        /// </summary>
        private void miniDBAUserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(this.DataContext is AgentVM))
                return;

            GetActiveJobs(true);
        }

        /// <summary>
        /// Filters the history grid to rows whose RunStatusText equals "Failed", then activates the
        /// first remaining row and updates the step views.
        /// </summary>
        private void FailedJobsRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is AgentVM)
            {
                AgentVM vm = (AgentVM)this.DataContext;

                DgJobHistory.FilteringSettings.AllowFiltering =
                    FilterUIType.FilterMenu;
                DgJobHistory.FilteringSettings.FilteringScope =
                    FilteringScope.ColumnLayout;


                DgJobHistory.Columns.DataColumns["RunStatusText"].FilterColumnSettings.FilterCellValue = "Failed";
                DgJobHistory.Columns.DataColumns["RunStatusText"].FilterColumnSettings.FilteringOperand = new EqualsOperand();
                if (vm.Agent.AgentJobExecutionList.Count > 0 && DgJobHistory.Rows.Count > 0)
                {
                    DgJobHistory.ActiveCell = DgJobHistory.Rows[0].Cells[0];
                    this.UpdateJobStepGrid();
                }
            }
        }

        /// <summary>
        /// Same as the failed filter, but keeps only rows whose RunStatusText equals "Canceled".
        /// </summary>
        private void CancelledJobsRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is AgentVM)
            {
                AgentVM vm = (AgentVM)this.DataContext;

                DgJobHistory.FilteringSettings.AllowFiltering =
                    FilterUIType.FilterMenu;
                DgJobHistory.FilteringSettings.FilteringScope =
                    FilteringScope.ColumnLayout;

                DgJobHistory.Columns.DataColumns["RunStatusText"].FilterColumnSettings.FilterCellValue = "Canceled";
                DgJobHistory.Columns.DataColumns["RunStatusText"].FilterColumnSettings.FilteringOperand = new EqualsOperand();
                if (vm.Agent.AgentJobExecutionList.Count > 0 && DgJobHistory.Rows.Count > 0)
                {
                    DgJobHistory.ActiveCell = DgJobHistory.Rows[0].Cells[0];
                    this.UpdateJobStepGrid();
                }
            }
        }

        /// <summary>
        /// Clears the status filter; the grid null check covers Checked firing while
        /// InitializeComponent is still running.
        /// </summary>
        private void AllJobsRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is AgentVM)
            {
                AgentVM vm = (AgentVM)this.DataContext;

                if (DgJobHistory == null)
                    return;

                DgJobHistory.Columns.DataColumns["RunStatusText"].FilterColumnSettings.FilterCellValue = null;
                DgJobHistory.Columns.DataColumns["RunStatusText"].FilterColumnSettings.FilteringOperand = null;
                if (vm.Agent.AgentJobExecutionList.Count > 0 && DgJobHistory.Rows.Count > 0)
                {
                    DgJobHistory.ActiveCell = DgJobHistory.Rows[0].Cells[0];
                    this.UpdateJobStepGrid();
                }
            }
        }



        /// <summary>
        /// The helper returns the cursor to use for the cell under the mouse; leaving the grid
        /// restores the arrow.
        /// </summary>
        private void DgJobHistory_MouseMove(object sender, MouseEventArgs e)
        {
            this.Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, this.Cursor);
        }

        private void DgJobHistory_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }

        private void DgJobHistorySteps_MouseMove(object sender, MouseEventArgs e)
        {
            this.Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, this.Cursor);
        }

        private void DgJobHistorySteps_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }




        private void OutlookCalendarView_DayHeaderClick(object sender, ScheduleHeaderClickEventArgs e)
        {
            Debug.WriteLine("f");
        }

        /// <summary>
        /// Setting the sources to null and back forces the connector and dataManager to reload the
        /// appointments for the newly selected range.
        /// </summary>
        private void OutlookCalendarView_SelectedTimeRangeChanged(object sender, Infragistics.Controls.NullableRoutedPropertyChangedEventArgs<Infragistics.DateRange> e)
        {
            Debug.WriteLine("f");
            connector.AppointmentItemsSource = null;
            connector.AppointmentItemsSource = _jobAppointments;
            dataManager.DataConnector = null;
            dataManager.DataConnector = connector;
        }

		/// <summary>
		/// The refresh button also reselects the first running job, unlike the timer.
		/// </summary>
		private void RefreshActiveButton_Click(object sender, RoutedEventArgs e)
		{

            GetActiveJobs(true);
		}

        /// <summary>
        /// Without the service connection it queries the server directly through
        /// vm.SqlServer.GetActiveJobs; with it, the service is asked by server name and the result
        /// replaces ActiveJobs. Task.Run keeps either call off the UI thread, and the rebinding
        /// after the await runs on the UI thread when called from there. Failures are logged, and
        /// finally always releases the guard flag.
        /// </summary>
        public async void GetActiveJobs(bool selectFirst = false)
        {
            if (_isRefreshingActives)
                return;
            _isRefreshingActives = true;
            try
            {

                AgentVM vm = (AgentVM)this.DataContext;

                if (!App.IsConnectedToPriteZaService)
                    await Task.Run(() => vm.SqlServer.GetActiveJobs(true));
                else
                    await Task.Run(async () => vm.SqlServer.ActiveJobs = await App.PriteZaServerProxy.Service.RequestAgentActiveJobs(vm.SqlServer.Name));

                DgJobActive.ItemsSource = null;
                DgJobActive.ItemsSource = vm.SqlServer.ActiveJobs;
                if (selectFirst)
                    SelectFirstActiveJobRow();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                _isRefreshingActives = false;
            }
        }

        /// <summary>
        /// Selects the first running job in the grid and in the view model, marks its row and binds
        /// its details; with no running jobs nothing changes.
        /// </summary>
        public void SelectFirstActiveJobRow()
        {
            AgentVM vm = (AgentVM)this.DataContext;

            if (vm.SqlServer.ActiveJobs.Count > 0)
            {
                DgJobActive.ActiveItem = vm.SqlServer.ActiveJobs[0];
                vm.SelectedActiveJob = DgJobActive.ActiveItem as ActiveAgentJob;
                DgJobActive.Rows[0].IsSelected = true;
                this.BindActiveJob(vm.SelectedActiveJob);
            }

        }

        /// <summary>
        /// With no job selected it falls back to SelectFirstActiveJobRow; otherwise it also
        /// activates and binds ActiveJobs[0], without setting the row's IsSelected.
        /// </summary>
        public void BindSelectedActiveJobRow()
        {
            AgentVM vm = (AgentVM)this.DataContext;

            if (vm.SelectedActiveJob == null)
            {
                SelectFirstActiveJobRow();
                return;
            }
            if (vm.SqlServer.ActiveJobs.Count > 0)
            {
                DgJobActive.ActiveItem = vm.SqlServer.ActiveJobs[0];
                vm.SelectedActiveJob = DgJobActive.ActiveItem as ActiveAgentJob;
                this.BindActiveJob(vm.SelectedActiveJob);
            }

        }

        /// <summary>
        /// Fills the running-step command and subsystem boxes from the job and loads its step list;
        /// job must be non-null.
        /// </summary>
        public void BindActiveJob(ActiveAgentJob job)
        {
            ActiveStepCommandTextBox.Text = job.Command;
            ActiveSubSystemTitle.Text = job.SubSystem;
            // The steps the run has finished, from the job history the view model loads.
            DgJobActiveSteps.ItemsSource = ((AgentVM)DataContext).Agent.GetActiveJobSteps(job);

        }


        /// <summary>
        /// Stores the grid's active item as the selected job; with no active row it stores null and
        /// binds nothing.
        /// </summary>
        private void DgJobActiveBind()
        {
            AgentVM vm = (AgentVM)this.DataContext;
            vm.SelectedActiveJob = (ActiveAgentJob)DgJobActive.ActiveItem;
            if (vm.SelectedActiveJob == null)
                return;
            this.BindActiveJob(vm.SelectedActiveJob);
           
        }

        private void DgJobActive_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DgJobActiveBind();
        }

        private void DgJobActive_KeyUp(object sender, KeyEventArgs e)
        {
            DgJobActiveBind();
        }

        private void RefreshScheduleButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshSchedule();
        }

        /// <summary>
        /// Reloads ActiveJobs with a direct query only when there is no service connection, then
        /// rebinds DgJobActive; with a connection it just rebinds the current list.
        /// </summary>
        public async void GetScheduledJobs() 
        {
            AgentVM vm = (AgentVM)this.DataContext;

            if (!App.IsConnectedToPriteZaService)
                await Task.Run(() => vm.SqlServer.GetActiveJobs(true));

            DgJobActive.ItemsSource = null;
            DgJobActive.ItemsSource = vm.SqlServer.ActiveJobs;
        }

        private void DgJobSchedule_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

        }

        private void DgJobSchedule_KeyUp(object sender, KeyEventArgs e)
        {

        }




        /// <summary>
        /// Only expansions the user makes are handled: collapses are ignored, and AutoExpanding
        /// makes the nested changes it causes return at once. A data row expands every child band
        /// beneath it, and a column-layout header row is cast to ChildBand and expands every row in
        /// it.
        /// </summary>
        private void DgJobHistory_RowExpansionChanged(object sender, RowExpansionChangedEventArgs e)
        {
            if (!AutoExpanding)
            {
                App.AddFeatureUse("AgntHistGrdExpndSteps");
                if (e.Row.IsExpanded == true)
                {
                AutoExpanding = true;

                if (e.Row.RowType == RowType.DataRow)
                {

                    this.AutoExpandAllChildRows((Row)e.Row);
                }

                if (e.Row.RowType == RowType.ColumnLayoutHeaderRow)
                {
                    this.AutoExpandAllChildBands((ChildBand)e.Row);
                }

               
                AutoExpanding = false;
                }
            }
        }

        /// <summary>
        /// Works with AutoExpandAllChildBands by mutual recursion: rows open their child bands, and
        /// bands open their rows, until an item has no children; e.g. a job row opens its steps
        /// band, then each step row in it.
        /// </summary>
        private void AutoExpandAllChildRows(Row parentRow)
        {
           
            foreach (ChildBand childBand in parentRow.ChildBands)
            {
                childBand.IsExpanded = true;
                if (childBand.HasChildren)
                {
                    this.AutoExpandAllChildBands(childBand);
                }
            }
        }

        private void AutoExpandAllChildBands(ChildBand parentBand)
        {
           
            foreach (Row dataRow in parentBand.Rows)
            {
                dataRow.IsExpanded = true;

                if (dataRow.HasChildren)
                {
                    this.AutoExpandAllChildRows(dataRow);
                }
            }
        }




        #endregion Methods
    }


}
