/*
 * Tree-node view model for a SQL Server's agent jobs. It keeps a title showing how many jobs are
 * active, and it loads job history, job steps and schedules for that server. Each load takes one
 * of two paths. When App.IsConnectedToPriteZaService is true, it asks
 * App.PriteZaServerProxy.Service on a pool thread, passing the server view model's Name. Otherwise
 * it calls the matching method on the Agent model built in the constructor. The constructor
 * subscribes to two events and Dispose detaches both and clears Agent, after which the loads skip
 * their work.
 */
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using System.Diagnostics;
using System.Threading.Tasks;

namespace quateRo.ViewModel.Sql
{
    public class AgentVM : TreeViewItemVM
    {
        #region Properties

        /// <summary>
        /// Server view model whose DataRefreshed event drives the title update and whose Name
        /// identifies the server in every service request.
        /// </summary>
        public SqlServerVMDt SqlServerVm;

        /// <summary>
        /// Model used for direct loads when no service is connected; service results are also
        /// written into its history and schedule lists. Dispose sets it to null.
        /// </summary>
        public priteZaCommon.Model.Sql.Agent Agent;
        public ActiveAgentJob SelectedActiveJob;
        /// <summary>
        /// Taken from SqlServerVm.ServerModel; its DisplayName becomes the control title and its
        /// ActiveJobs count feeds the tree title.
        /// </summary>
        public SqlServer SqlServer { get; set; }

        protected string agentTreeViewTitle;
        private string _controlTitle;

        #endregion Properties

        #region Ui Control Helpers

        public string ControlTitle => this._controlTitle;

        public string AgentTreeViewTitle
        {
            get => agentTreeViewTitle;
            set
            {
                // Skipping an equal value keeps a change notification from firing on every refresh
                // that leaves the job count unchanged.
                if (agentTreeViewTitle == value) return;
                agentTreeViewTitle = value;
                OnPropertyChanged("AgentTreeViewTitle");
            }
        }

        protected bool isHistoryBusy;
        protected bool isScheduleBusy;

        public bool IsHistoryBusy
        {
            get => isHistoryBusy;
            set
            {
                if (isHistoryBusy == value) return;
                isHistoryBusy = value;
                OnPropertyChanged("IsHistoryBusy");
            }
        }

        public bool IsScheduleBusy
        {
            get => isScheduleBusy;
            set
            {
                if (isScheduleBusy == value) return;
                isScheduleBusy = value;
                OnPropertyChanged("IsScheduleBusy");
            }
        }

        #endregion Ui Control Helpers

        /// <summary>
        /// sqlServerVm must not be null, because its ServerModel is read at once below.
        /// </summary>
        public AgentVM(SqlServerVMDt sqlServerVm) : base(null, true, "Images\\server_go.png", "Images\\Greyed\\server_go_grey.png", App.IsLiteModeEnabled)
        {
            this.SqlServerVm = sqlServerVm;
            this.SqlServer = sqlServerVm.ServerModel;

            this._controlTitle = this.SqlServer.DisplayName;
            this.AgentTreeViewTitle = "Agent Jobs";

            this.Agent = new priteZaCommon.Model.Sql.Agent(this.SqlServer);
            // Agent model exceptions go to the app-wide handler; Dispose removes this handler
            // again.
            this.Agent.ExceptionEmitted += App.HandleExceptionsEmitted;

            SqlServerVm.DataRefreshed += SqlServerDataRefreshed;
        }

        public override void Dispose()
        {
            this.SqlServerVm.DataRefreshed -= SqlServerDataRefreshed;

            if (this.Agent != null)
            {
                this.Agent.ExceptionEmitted -= App.HandleExceptionsEmitted;
                this.Agent = null;
            }
        }

        /// <summary>
        /// Example: with 3 active jobs the title becomes "Agent Jobs (3)"; with none it goes back
        /// to plain "Agent Jobs".
        /// </summary>
        public void SqlServerDataRefreshed(object sender, System.EventArgs e)
        {
            if (this.SqlServer.ActiveJobs.Count == 0)
            {
                AgentTreeViewTitle = "Agent Jobs";
                return;
            }

            AgentTreeViewTitle = "Agent Jobs (" + this.SqlServer.ActiveJobs.Count + ")";
        }

        public async Task RefreshJobHistory()
        {
            // Reentry guard: a call made while a history load is running returns at once instead
            // of starting a second load.
            if (this.IsHistoryBusy) return;

            IsHistoryBusy = true;
            try
            {
                _logger.Info("Starting vm RefreshJobHistory()...");
                if (this.Agent != null)
                {
                    var st = System.DateTime.Now;

                    if (App.IsConnectedToPriteZaService)
                    {
                        try
                        {
                            // The result replaces the agent's execution list only when the service
                            // call completes without throwing; a failure is logged and the
                            // previous list stays in place.
                            this.Agent.AgentJobExecutionList = await Task.Run(async () =>
                            {
                                var results = await App.PriteZaServerProxy.Service.RequestAgentJobExecutionHistory(this.SqlServerVm.Name);
                                return results;
                            });
                        }
                        catch (System.Exception e)
                        {
                            Debug.WriteLine($"RefreshJobHistory server error: {e.Message}");
                            _logger.Error(e);
                        }
                    }
                    else
                    {
                        await this.Agent.GetJobHistory();
                    }

                    // Timing is recorded on both paths, including after a failed service call.
                    App.AddOperationTime("JobHistory", st);
                    _logger.Info($"Got {this.Agent.AgentJobExecutionList.Count} executions in Agent.AgentJobExecutionList");
                }
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                // Reset in finally so that a thrown error cannot leave the flag set and block
                // every later refresh.
                IsHistoryBusy = false;
            }
        }

        /// <summary>
        /// When connected, returns the job object produced by the service. On the local path, or
        /// after a service error, returns the same job object that was passed in, after handing it
        /// to the agent's PopulateJobSteps.
        /// </summary>
        public async Task<AgentJobExecution> PopulateJobSteps(AgentJobExecution job)
        {
            _logger.Info("in vm GetJobSteps()");
            if (this.Agent != null)
            {
                var st = System.DateTime.Now;
                if (App.IsConnectedToPriteZaService)
                {
                    try
                    {
                        return await Task.Run(async () =>
                        {
                            var results = await App.PriteZaServerProxy.Service.PopulateAgentJobSteps(this.SqlServerVm.Name,
                                                                                                  job);
                            return results;
                        });
                    }
                    catch (System.Exception ex)
                    {
                        Debug.WriteLine($"PopulateJobSteps server error: {ex.Message}");
                    }
                }
                else
                {
                    this.Agent.PopulateJobSteps(job);
                }

                App.AddOperationTime("GetJobSteps", st);
            }

            return job;
        }

        /// <summary>
        /// Loads schedules into Agent.AgentJobScheduledExecutionList; unlike the history load there
        /// is no busy flag, so overlapping calls each run.
        /// </summary>
        public async Task RefreshJobSchedule()
        {
            if (this.Agent != null)
            {
                var st = System.DateTime.Now;

                if (App.IsConnectedToPriteZaService)
                {
                    try
                    {
                        // A service error here is only written to debug output, and the previous
                        // schedule list stays.
                        this.Agent.AgentJobScheduledExecutionList = await Task.Run(async () =>
                        {
                            var results = await App.PriteZaServerProxy.Service.RequestAgentJobSchedules(this.SqlServerVm.Name);
                            return results;
                        });
                    }
                    catch (System.Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"RefreshJobSchedule server error: {ex.Message}");
                    }
                }
                else
                {
                    await this.Agent.GetJobSchedules();
                }

                App.AddOperationTime("JobSchedule", st);
            }
        }
    }
}
