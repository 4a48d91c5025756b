/*
 * Backs the health check node of one Azure database by delegating to an AzureDbHealthchecks
 * instance built for its model. A refresh runs all checks, sorts them by SortOrder and pushes them
 * into the displayed collection, while a busy flag keeps refreshes from overlapping. A custom
 * check runs on a fresh cancellation token each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Azure;

namespace priteZaCommon.Vm.Azure
{
    /// <summary>
    /// The health check node of an Azure database. Direct mode runs the database's checks
    /// (AzureDbHealthchecks); the desktop subclass asks the service instead when connected.
    /// </summary>
    public class AzureDbHealthCheckVM : HealthCheckBaseVM
    {
        protected readonly AzureDbHealthchecks _healthchecks;

        /// <summary>
        /// A null azureDbVm gives a null AzureDb, and that null is passed on to the checks object.
        /// </summary>
        public AzureDbHealthCheckVM(AzureDbVM azureDbVm) : base(null, false)
        {
            ParentAzureDbVM = azureDbVm;
            AzureDb = azureDbVm?.AzureDb;
            _healthchecks = new AzureDbHealthchecks(AzureDb);
        }

        public AzureDbVM ParentAzureDbVM { get; }
        public AzureDb AzureDb { get; }

        /// <summary>The checks of the last refresh, in SortOrder.</summary>
        public List<HealthCheck> ListDbHealthChecks
        {
            get => ListRawHealthChecks;
            set => ListRawHealthChecks = value;
        }

        public override async Task RefreshHealthChecks()
        {
            // A second call made while a refresh is running returns at once instead of queuing.
            if (IsTestHealthChecksBusy)
            {
                return;
            }
            IsTestHealthChecksBusy = true;
            try
            {
                await _healthchecks.RefreshHealthChecks();
                ListDbHealthChecks = _healthchecks.HealthChecksList.OrderBy(x => x.SortOrder).ToList();
                SyncHcListToCollection(ListDbHealthChecks);
                HasRefreshed = true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "RefreshHealthChecks");
            }
            finally
            {
                // The busy flag is cleared in finally, so a failed refresh does not block later
                // ones.
                IsTestHealthChecksBusy = false;
            }
        }

        public override Task CancelRefreshHealthChecks()
        {
            _healthchecks.Cancel();
            return Task.CompletedTask;
        }

        /// <summary>Runs a custom check against this database; CancelTestCustomHealthCheck stops it.</summary>
        public override async Task TestCustomHealthCheckAsync(HealthCheck custom)
        {
            IsTestCustomHealthCheckBusy = true;
            // The previous token source is disposed and replaced, so each run gets its own token.
            // Exceptions from RunCheck reach the caller, but the busy flag is still cleared.
            _testCustomCancelTS?.Dispose();
            _testCustomCancelTS = new CancellationTokenSource();
            try
            {
                await _healthchecks.RunCheck(custom, _testCustomCancelTS.Token);
            }
            finally
            {
                IsTestCustomHealthCheckBusy = false;
            }
        }
    }
}
