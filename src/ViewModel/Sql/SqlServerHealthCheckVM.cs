/*
 * Runs and shows the health checks for one SQL Server. The constructor fills the bound collection
 * with the checks from a SqlServerHealthchecks runner built on the server model.
 * RefreshHealthChecks gets the built-in results from the service or the local runner. It then
 * reloads the custom checks, from the service or from the trigger database, marks them running and
 * starts a test for each. ListRawHealthChecks holds the results, and SyncUiList copies them into
 * HealthChecksCollection on the UI thread. IsTestHealthChecksBusy stops overlapping refreshes, and
 * IsTestCustomHealthCheckBusy is held while a custom test runs.
 */
using priteZaCommon.Vm;
using System;
using Application = System.Windows.Application;
using Task = System.Threading.Tasks.Task;
using priteZaCommon;
using swc = System.Windows.Controls;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using System.Collections.Generic;
using System.Linq;

namespace quateRo.ViewModel.Sql
{
    public class SqlServerHealthCheckVM : HealthCheckBaseVM
    {
        public SqlServerVMDt SqlServerVM { get; set; }
        private SqlServerHealthchecks _sqlServerHealthchecks;
        /// <summary>
        /// This is passed to both the service request and the local runner to choose whether Blitz
        /// database objects are included.
        /// </summary>
        private bool includeBlitzDbObjects;

        public bool IncludeBlitzDbObjects
        {
            get => includeBlitzDbObjects;
            set
            {
                if (includeBlitzDbObjects == value)
                {
                    return;
                }

                includeBlitzDbObjects = value;
                OnPropertyChanged("IncludeBlitzDbObjects");
            }
        }

        /// <summary>
        /// This leaves SqlServerVM and the health check runner unset and passes no images to the
        /// base.
        /// </summary>
        public SqlServerHealthCheckVM() : base(null, true, null, null, false)
        {
        }

        public SqlServerHealthCheckVM(SqlServerVMDt sqlServerVM) : base(null, true, @"Images\heart.png", @"Images\Greyed\server_healthcheck_grey.png", false)
        {
            SqlServerVM = sqlServerVM;
            // The runner's default checks are shown at once, before any refresh has run.
            _sqlServerHealthchecks = new SqlServerHealthchecks(sqlServerVM.ServerModel);
            foreach (var hc in _sqlServerHealthchecks.HealthChecksList)
            {
                HealthChecksCollection.Add(hc);
            }

            ControlTitle = sqlServerVM.ServerModel.DisplayName + " > Health Checks";
            var instanceName = sqlServerVM.ServerModel.InstanceName;
        }

        /// <summary>
        /// The runner is disposed and both references are cleared, so this instance cannot refresh
        /// after this.
        /// </summary>
        public override void Dispose()
        {
            SqlServerVM = null;
            _sqlServerHealthchecks.Dispose();
            _sqlServerHealthchecks = null;
        }

        /// <summary>
        /// Only custom checks are replaced; built-in entries stay. Locally, with no trigger
        /// database, it returns without changing the list. An exception while loading is logged and
        /// leaves the list as it was.
        /// </summary>
        public async Task LoadCustomHealthChecks()
        {
            List<HealthCheck> customHealthChecksList = new List<HealthCheck>();
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    var returnedRawHc = await Task.Run(async () =>
                    {
                        List<HealthCheck> rawHealthChecks =
                            await App.PriteZaServerProxy.Service.GetCustomHealthChecks();

                        return rawHealthChecks;
                    });

                    customHealthChecksList = returnedRawHc;
                }
                else
                {
                    if (SqlServerVM?.AlerterVm?.TriggerDb == null)
                    {
                        return;
                    }

                    var returnedRawHc = await SqlServerVM.AlerterVm.TriggerDb?.GetCustomHealthChecks();

                    customHealthChecksList = returnedRawHc;
                }

                // Removing the old custom entries before adding the new ones keeps repeated loads
                // from duplicating them.
                ListRawHealthChecks.RemoveAll(x => x.IsCustom);

                foreach (var hc in customHealthChecksList)
                {
                    ListRawHealthChecks.Add(hc);
                }

                SyncHcListToCollection(ListRawHealthChecks);
            }
            catch (Exception e)
            {
                _logger.Error(e, "LoadCustomHealthChecks");
            }
        }
        public override async Task RefreshHealthChecks()
        {
            App.AddFeatureUse("RefreshServerHealthChecks");
            // A refresh already in progress makes this call return at once.
            if (IsTestHealthChecksBusy)
            {
                return;
            }

            IsTestHealthChecksBusy = true;
            // Clearing first empties the view while the checks run.
            HealthChecksCollection.Clear();
            try
            {
                var st = DateTime.Now;
                if (App.IsConnectedToPriteZaService)
                {
                    ControlTitle = SqlServerVM.ServerModel.DisplayName + " > Health Checks";

                    // The initial service request gets a 3-minute proxy timeout. Its exception is
                    // caught just below, so the reset to 1 minute always follows.
                    App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0,3,0));
                    try
                    {
                        await Task.Run(async () => { return ListRawHealthChecks = await App.PriteZaServerProxy.Service.RequestSqlServerHealthChecks(SqlServerVM.ServerModel.Name, IncludeBlitzDbObjects); });
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                    }

                    App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 1, 0));
                    // The service's current results are shown and marked running while the second
                    // call below refreshes them.
                    SyncUiList();
                    foreach (var hc in HealthChecksCollection)
                        {
                        hc.SetRunning();
                    }

                    // This second call is outside the inner try, so a failure here goes to the
                    // outer catch and skips the custom checks.
                    ListRawHealthChecks = await App.PriteZaServerProxy.Service.RefreshHealthChecks(SqlServerVM.ServerModel.Name, IncludeBlitzDbObjects);
                }
                else
                {

                    foreach (var hc in HealthChecksCollection)
                    {
                        hc.SetRunning();
                    }

                    ListRawHealthChecks = await _sqlServerHealthchecks.RefreshHealthChecks(IncludeBlitzDbObjects);
                }

                // Custom checks are loaded after the built-in results, so they are appended to the
                // list that refresh just returned.
                await LoadCustomHealthChecks();

                foreach (var x in ListRawHealthChecks
                    .Where(x => x.IsCustom).ToList())
                {
                    x.SetRunning();
                }

                SyncUiList();

                var returnedRawHc = ListRawHealthChecks.Where(x => x.IsCustom).ToList();

                // Each custom check's test is started without being awaited, so the method goes on
                // while tests run. In service mode each test writes its own result into the
                // collection when it finishes.
                System.Threading.Tasks.Parallel.ForEach(returnedRawHc, async hc =>
                {
                    TestCustomHealthCheckAsync(hc);
                });

                SyncUiList();
                HasRefreshed = true;
                App.AddOperationTime("ServerHealthChecks", st);
            }
            catch (Exception e)
            {
                _logger.Error(e, "RefreshHealthChecks");
            }
            finally
            {
                IsTestHealthChecksBusy = false;
            }
        }

        /// <summary>
        /// Both busy flags are cleared so that a new refresh can start, then the custom test
        /// cancellation runs.
        /// </summary>
        public override async Task CancelRefreshHealthChecks()
        {
            IsTestHealthChecksBusy = false;
            IsTestCustomHealthCheckBusy = false;
            CancelTestCustomHealthCheck();
        }

        /// <summary>
        /// When connected, the service tests the check by server name. The result is copied onto
        /// the collection item with the same Name on the UI thread and dropped if no such item
        /// exists. Locally, each call replaces the cancellation source, so only the latest test can
        /// be cancelled.
        /// </summary>
        public override async Task TestCustomHealthCheckAsync(HealthCheck custom)
        {
            if (custom == null)
            {
                return;
            }

            IsTestCustomHealthCheckBusy = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    async System.Threading.Tasks.Task<HealthCheck> TestCustomHealthCheck()
                    {
                        HealthCheck rawHealthChecks =
                            await App.PriteZaServerProxy.Service.TestCustomHealthCheck(
                                SqlServerVM.Name, custom);

                        return rawHealthChecks;
                    }

                    var returnedHc = await Task.Run(TestCustomHealthCheck);

                    Application.Current.Dispatcher.Invoke(() =>
                    {

                        // Get main/original health check
                        var hc = HealthChecksCollection.FirstOrDefault(x => x.Name == custom.Name);

                        // Set updated properties
                        if (hc != null)
                        {
                            hc.Result = returnedHc.Result;
                            hc.Comment = returnedHc.Comment;
                            hc.ErrorMessage = returnedHc.ErrorMessage;
                            hc.Details = returnedHc.Details;
                        }
                    });

                }
                else
                {
                    if (_testCustomCancelTS != null)
                    {
                        // The previous source is disposed before it is replaced, so each call
                        // keeps only one live source.
                        _testCustomCancelTS.Dispose();
                    }

                    _testCustomCancelTS = new System.Threading.CancellationTokenSource();

                    await _sqlServerHealthchecks.TestCustomHealthCheckDirect(custom, _testCustomCancelTS.Token);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "TestCustomHealthCheckAsync");
            }
            finally
            {
                IsTestCustomHealthCheckBusy = false;
            }
        }

       
        /// <summary>
        /// Invoke is synchronous, so the caller waits until the bound collection has been rebuilt
        /// from ListRawHealthChecks on the dispatcher thread.
        /// </summary>
        public override void SyncUiList()
        {

            Application.Current.Dispatcher.Invoke(delegate
            {
                SyncHcListToCollection(ListRawHealthChecks);
            });
        }
    }
}
