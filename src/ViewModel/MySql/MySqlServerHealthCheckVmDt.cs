/*
 * Health-check node that fills HealthChecksCollection either from the remote service or by running
 * the base check locally. Results arrive in two ways. A whole list is merged by
 * SyncHcListToCollection after a refresh, and single checks arrive through the model's
 * CompleteHealthCheck event, which adds each new check on the UI thread.
 */
using priteZaCommon.Model;
using priteZaCommon.Vm.MySql;
using NLog;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace quateRo.ViewModel.MySql
{
    public class MySqlServerHealthCheckVmDt : MySqlServerHealthCheckVm
    {
        public MySqlServerHealthCheckVmDt(MySqlServerVm mySqlServerVM, bool lazyLoadChildren) : base(mySqlServerVM, lazyLoadChildren)
        {
            // With a null server name the node gets no title, no completed-check subscription and
            // no icon setup.
            if (mySqlServerVM.Name == null) return;
            ControlTitle = $"{mySqlServerVM.Name} > Health Checks";
            HealthChecksModel.CompleteHealthCheck += HealthChecksModel_CompleteHealthCheck;

            IconPath = _enabledIconPath;
            if (App.IsLiteModeEnabled)
                IconPath = _disabledIconPath;
        }
        /// <summary>
        /// Each completed check is shown on the UI thread, added only if the list lacks it.
        /// </summary>
        private void HealthChecksModel_CompleteHealthCheck(object sender, CompleteHealthCheckArgs e)
        {
            App.Current.Dispatcher.Invoke(()=>
            {
                if (!HealthChecksCollection.Contains(e.HealthCheck))
                    HealthChecksCollection.Add(e.HealthCheck);
            });
            
        }

        public override async Task RefreshHealthChecks()
        {
            // IsTestHealthChecksBusy acts as a re-entry guard: a second call while one runs
            // returns at once. The flag is cleared after the catch, so a failed refresh does not
            // leave it set.
            if (IsTestHealthChecksBusy)
                return;

            IsTestHealthChecksBusy = true;
            Debug.WriteLine("mysql healthchecks running...");

            //load existing healthchecks list
            SyncHcListToCollection(HealthChecksModel.HealthChecksList);
            App.AddFeatureUse("RefreshMySqlServerHealthChecks");
            try
            {
                DateTime st = DateTime.Now;
                if (App.IsConnectedToPriteZaService)
                {
                    // The service call is started inside Task.Run, off the UI thread; its list is
                    // merged after the await returns.
                    var hlList = await Task.Run(async () =>
                    {
                        var lst =  await App.PriteZaServerProxy.Service.RequestMySqlServerHealthChecks(MySqlServerVm.Name);
                        return lst;
                    });
                    SyncHcListToCollection(hlList);

                }
                else
                {
                    await base.RefreshHealthChecks();
                    SyncHcListToCollection(HealthChecksModel.HealthChecksList);
                }

                HasRefreshed = true;
                App.AddOperationTime("MySqlServerHealthChecks", st);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "RefreshHealthChecks");
            }

            IsTestHealthChecksBusy = false;
        }
    }
}
