/*
 * Fills a health-check collection for one server and refreshes it either from the service or
 * through the base class's local checks. The constructor copies the model's current checks into
 * the collection. RefreshHealthChecks avoids overlap with IsTestHealthChecksBusy, records a
 * feature use and the elapsed time, and syncs the resulting list into the collection.
 */
using priteZaCommon.Model.HostOs;
using priteZaCommon.Model.Pg;
using priteZaCommon.Vm;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Vm.Pg;

namespace quateRo.ViewModel.Pg;

public class PgServerHealthCheckVmDt : PgServerHealthCheckVm
{
    public PgServerHealthCheckVmDt(PgServerVm pgServerVM, bool lazyLoadChildren) : base(pgServerVM, lazyLoadChildren)
    {
        foreach (HealthCheck hc in HealthChecksModel.HealthChecksList)
        {
            HealthChecksCollection.Add(hc);
        }

        // A server without a name keeps the default control title.
        if (pgServerVM.Name == null)
        {
            return;
        }

        ControlTitle = pgServerVM.Name + " > Health Checks";
    }

    #region Methods

    public override async Task RefreshHealthChecks()
    {
        if (IsTestHealthChecksBusy)
        {
            return;
        }

        IsTestHealthChecksBusy = true;
        App.AddFeatureUse("RefreshPgServerHealthChecks");
        try
        {
            var st = DateTime.Now;
            if (App.IsConnectedToPriteZaService)
            {
                // The service request runs on the thread pool, and the list it returns is synced
                // into the collection afterwards.
                var l = await Task.Run(async () =>
                {
                    List<HealthCheck> hcs = await App.PriteZaServerProxy.Service.RequestPgServerHealthChecks(PgServerVm.Name);
                    return hcs;
                });
                SyncHcListToCollection(l);
            }
            else
            {
                await base.RefreshHealthChecks();
                SyncHcListToCollection(HealthChecksModel.HealthChecksList);
            }

            // HasRefreshed and the operation time are recorded only when the refresh succeeds.
            HasRefreshed = true;
            App.AddOperationTime("PgServerHealthChecks", st);
        }
        catch (Exception e)
        {
            _logger.Error(e, "RefreshHealthChecks");
        }

        // Cleared after the catch block, so an exception still allows later refreshes.
        IsTestHealthChecksBusy = false;
    }



    #endregion
}
