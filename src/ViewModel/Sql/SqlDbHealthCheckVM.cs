/*
 * Drives the health-check view for one SQL database. It holds a SqlDbHealthchecks model and copies
 * its checks into the bound collection through SyncHcListToCollection. A refresh either fetches
 * checks from the remote service and stores them in the model's database list or log list,
 * depending on the mode, or lets the model run them itself. In both cases the collection is
 * afterwards rebuilt from the database list. Custom checks are loaded separately and merged into
 * that same list, replacing any custom ones already there. IsTestHealthChecksBusy stops a second
 * refresh from starting while one runs.
 */
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Threading.Tasks;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using NLog;
using SQL_Formatter;
using FontAwesome.WPF;
using Hardcodet.Wpf.TaskbarNotification;
using LogicNP.CryptoLicensing;
using quateRo.View;


namespace quateRo.ViewModel.Sql
{
    public class SqlDbHealthCheckVM : HealthCheckBaseVM
    {
        public SqlDbVM SqlDbVm { get; set; }

        public bool HasRefreshedChecks;

        public SqlDbHealthchecks Healthchecks;

        /// <summary>
        /// Leaves SqlDbVm and Healthchecks null, so the refresh and sync methods need the other
        /// constructor.
        /// </summary>
        public SqlDbHealthCheckVM() : base(null, true, null, null, false)
        {

        }

        public SqlDbHealthCheckVM(SqlDbVM sqlDbVm) : base(null, true, @"Images\heart.png",
                @"Images\Greyed\database_healthcheck_grey.png", false)
        {
            SqlDbVm = sqlDbVm;

            ControlTitle = SqlDbVm.SqlDb.Name + " > Health Check";

            Healthchecks = new SqlDbHealthchecks(SqlDbVm.SqlDb);
            // Fills the collection straight away so the view shows the model's initial checks
            // before any refresh.
            SyncHcListToCollection(Healthchecks.ListDbHealthChecks);
        }

        public async Task RefreshHealthChecks(DbHealthcheckMode mode = DbHealthcheckMode.All)
        {
            App.AddFeatureUse("RefreshSqlDBHealthChecks");

            // A refresh already in progress makes this call return without doing anything.
            if (IsTestHealthChecksBusy) return;
            IsTestHealthChecksBusy = true;

            // Cleared before the work starts. If the refresh throws, the resync further down is
            // skipped and the view stays empty.
            HealthChecksCollection.Clear();

            try
            {
                var sTime = DateTime.Now;

                if (App.IsConnectedToPriteZaService)
                {
                    List<HealthCheck> hc = await App.PriteZaServerProxy.Service.RequestSqlDbHealthChecks(SqlDbVm.ParentSqlServerVM.Name, SqlDbVm.DbName, mode);
                    
                    SyncHcListToCollection(hc);
                    // Any mode other than All is treated as log checks and stored in
                    // ListLogHealthChecks.
                    if (mode == DbHealthcheckMode.All)
                    {
                        Healthchecks.ListDbHealthChecks = hc;
                    }
                    else
                    {
                        Healthchecks.ListLogHealthChecks = hc;
                    }
                }
                else
                {
                    await Healthchecks.RefreshHealthChecks(mode);
                }

                App.AddOperationTime("SqlDBHealthChecks",sTime);

                var list2 = Healthchecks.ListLogHealthChecks;
                
                // Rebuilds from the database list whatever the mode, so after a log-mode refresh
                // the view shows the database checks, not the log results just fetched.
                SyncHcListToCollection(Healthchecks.ListDbHealthChecks);

                // Set only when the refresh completes without an exception.
                HasRefreshedChecks = true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "RefreshHealthChecks");
            }
            finally
            {
                IsTestHealthChecksBusy = false;
            }
        }
        /// <summary>
        /// Changes only Healthchecks.ListDbHealthChecks. The bound collection is not updated until
        /// SyncLists or a refresh runs.
        /// </summary>
        public async Task LoadCustomHealthChecksAsync()
        {

            List<HealthCheck> customHealthChecks = new List<HealthCheck>();


            if (App.IsConnectedToPriteZaService)
            {
                customHealthChecks = await App.PriteZaServerProxy.Service.GetCustomDbHealthChecks();
            }
            else
            {
                customHealthChecks = await SqlDbVm.ParentSqlServerVM.AlerterVm.TriggerDb.GetCustomDbHealthChecks();
            }

            // Drops earlier custom entries first so repeated loads don't duplicate them. Built-in
            // checks stay in place.
            Healthchecks.ListDbHealthChecks.RemoveAll(x => x.IsCustom);

            foreach (HealthCheck customHealthCheck in customHealthChecks)
            {
                Healthchecks.ListDbHealthChecks.Add(customHealthCheck);
            }
        }

        

        /// <summary>
        /// The parameterless override required by the base class runs the full database mode.
        /// </summary>
        public override async Task RefreshHealthChecks()
        {
            await RefreshHealthChecks(DbHealthcheckMode.All);
        }

        public override async Task CancelRefreshHealthChecks()
        {
            
        }

        public override async Task TestCustomHealthCheckAsync(HealthCheck custom)
        {
            if (IsTestCustomHealthCheckBusy) return;
            // Guarded by its own flag, separate from the refresh flag, so a test can run during a
            // refresh.
            IsTestCustomHealthCheckBusy = true;

            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                        
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                IsTestCustomHealthCheckBusy = false;
            }
        }

        /// <summary>
        /// Re-pushes the database list into the bound collection, for example after custom checks
        /// were merged.
        /// </summary>
        internal void SyncLists()
        {

            SyncHcListToCollection(Healthchecks.ListDbHealthChecks);
        }
    }
}
