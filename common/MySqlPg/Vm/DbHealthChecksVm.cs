/*
 * Adapts a DbHealthChecks model to the health-check view base. A full refresh runs every check in
 * the model under a new cancellation source, then copies the model's list into
 * ListRawHealthChecks. CancelRefreshHealthChecks signals that source. A single custom check runs
 * alone, with the busy flag raised while it runs.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;

namespace priteZaCommon.Vm
{
    /// <summary>
    /// Health checks of a MySQL/MariaDB or PostgreSQL server, run directly against it through its
    /// DbHealthChecks.
    /// </summary>
    public abstract class DbHealthChecksVm : HealthCheckBaseVM
    {
        private CancellationTokenSource _refreshCancelTS;

        protected DbHealthChecksVm(TreeViewItemVM serverVm, bool lazyLoadChildren, DbHealthChecks healthChecksModel)
            : base(serverVm, lazyLoadChildren, "Images\\database_healthcheck.png", "Images\\Greyed\\database_healthcheck_grey.png")
        {
            HealthChecksModel = healthChecksModel;
        }

        public DbHealthChecks HealthChecksModel { get; }

        public override async Task RefreshHealthChecks()
        {
            // Each refresh gets a new source, so a cancel aimed at an earlier run does not stop
            // this one. CancelRefreshHealthChecks always cancels the source that was set last.
            _refreshCancelTS = new CancellationTokenSource();
            await HealthChecksModel.RunAll(_refreshCancelTS.Token);
            // ToList builds a new list, so later adds or removes in the model's list do not show
            // in the view's list. The checks in it are the same objects.
            ListRawHealthChecks = HealthChecksModel.HealthChecksList.ToList();
        }

        public override Task CancelRefreshHealthChecks()
        {
            _refreshCancelTS?.Cancel();
            return Task.CompletedTask;
        }

        public override async Task TestCustomHealthCheckAsync(HealthCheck custom)
        {
            _testCustomCancelTS = new CancellationTokenSource();
            IsTestCustomHealthCheckBusy = true;
            try
            {
                await HealthChecksModel.Run(custom, _testCustomCancelTS.Token);
            }
            finally
            {
                // Runs in finally, so a failing or cancelled run still clears the busy flag.
                IsTestCustomHealthCheckBusy = false;
            }
        }
    }
}
