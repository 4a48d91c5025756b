/*
 * Shows deadlocks for one SQL server and feeds DeadLocksCollection through
 * AddNewDeadlocksFromList. When built with a server view model, it takes the server's Deadlocks
 * model and subscribes to the server's DataRefreshed event. If connected to the service, it also
 * starts a background worker that pulls deadlocks already captured in the ring buffer.
 * RefreshDeadlocks fetches the current list either from the service, widening the proxy timeout
 * for long commands, or from SQL directly, then merges it in. Failures are logged, and the method
 * still clears IsBusy and marks HasRefreshed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm.Sql;
using NLog;

namespace quateRo.ViewModel.Sql
{
    public class SqlServerDeadlocksVM : SqlServerDeadlocksVMBase
    {
        private string _titleObjectName;

        private string _controlTitle;
        private string _detectionMethodWarningText;

        public string TitleObjectName
        {
            get => _titleObjectName;
            set
            {
                // Raises no notification when the value is unchanged.
                if (_titleObjectName == value)
                {
                    return;
                }
                _titleObjectName = value;
                OnPropertyChanged("TitleObjectName");
            }
        }

        public string ControlTitle => _controlTitle;

        public string DetectionMethodWarningText
        {
            get => _detectionMethodWarningText;
            set
            {
                if (_detectionMethodWarningText == value) return;
                _detectionMethodWarningText = value;
                OnPropertyChanged(nameof(DetectionMethodWarningText));
            }
        }

        /// <summary>
        /// Passes nulls and lite mode off to the base. No server, collection or event subscription
        /// is set up.
        /// </summary>
        public SqlServerDeadlocksVM() : base(null, null, null, false)
        {
        }

        public SqlServerDeadlocksVM(SqlServerVMDt sqlServerVm) : base(sqlServerVm.ServerModel,
            "Images\\deadlock.png", "Images\\Greyed\\deadlock_grey.png", App.IsLiteModeEnabled)
        {
            SqlServer = sqlServerVm.ServerModel;
            // Without a server model the constructor stops here, leaving the title, collection and
            // DataRefreshed subscription unset.
            if (SqlServer == null)
            {
                Debug.WriteLine("SqlServerDeadlocksVM: SqlServer is null - WHY???? todo");
                return;
            }

            TitleObjectName = SqlServer.DisplayName;

            // The local refresh path queries through this model.
            _deadlocks = SqlServer.Deadlocks;

            _controlTitle = SqlServer.DisplayName;
            DeadLocksCollection = new AsyncObservableCollection<Deadlock>();

            // Subscribes to the server's DataRefreshed event with SqlServerDataRefreshed.
            SqlServer.DataRefreshed += SqlServerDataRefreshed;

            //gets existing deadlocks from ring buffer first.

            if (App.IsConnectedToPriteZaService)
            {
                // A BackgroundWorker keeps the blocking ring-buffer request off the constructing
                // thread.
                bgwExistingDeadlocks = new BackgroundWorker();
                bgwExistingDeadlocks.DoWork += bgwExistingDeadlocks_DoWork;
                bgwExistingDeadlocks.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Runs on the worker thread. It makes a synchronous service call and merges the result
        /// with the same routine the refresh uses.
        /// </summary>
        private void bgwExistingDeadlocks_DoWork(object sender, DoWorkEventArgs e)
        {
            var sTime = DateTime.Now;
            var list = App.PriteZaServerProxy.Service.RequestExistingRingbufferDeadlocks(SqlServer.Name);
            AddNewDeadlocksFromList(list);
            App.AddOperationTime("Service.RequestExistingRingbufferDeadlocks", sTime);
        }

        public override async Task CallLoadChildren()
        {
        }

        public override async Task<List<Deadlock>> RefreshDeadlocks(
            int commandTimeoutSeconds)
        {
            IsBusy = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    try
                    {
                        // Only timeouts above 60 seconds widen the proxy. For example, 120 sets
                        // 00:02:00, while 30 leaves the timeout as it was.
                        if (commandTimeoutSeconds > 60)
                        {
                            App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 0, commandTimeoutSeconds));
                        }

                        await Task.Run(async () =>
                        {
                            // The assignment happens inside the lambda, so DeadLocksList is
                            // updated as soon as the service answers.
                            return DeadLocksList = await App.PriteZaServerProxy.Service
                                .GetDeadlocks(SqlServer.Name, commandTimeoutSeconds);
                        });
                    }
                    catch (Exception exception)
                    {
                        _logger.Error(exception);
                    }

                    // Reset to one minute after every service attempt, including a failed one,
                    // because the inner catch swallows errors.
                    App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 1, 0));
                }
                else
                {
                    // Without a service, the server's Deadlocks model queries SQL directly with
                    // the same command timeout.
                    DeadLocksList = await _deadlocks.GetDeadLocksFromSql(commandTimeoutSeconds);
                }

                // Merges only when there is a list. If a service call threw, this is the previous
                // list again.
                if (DeadLocksList != null)
                {
                    AddNewDeadlocksFromList(DeadLocksList);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            // Reached on every path because the catch above takes all exceptions, so the busy
            // state is always released.
            IsBusy = false;
            HasRefreshed = true;

            return DeadLocksList;
        }

    }
}
