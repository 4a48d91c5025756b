/*
 * Polls Azure Monitor for the CPU percentage of registered MySQL and PostgreSQL flexible servers
 * and writes it onto their view models. LoadCredentials builds the AzureRestClient and clears the
 * resource id cache whenever the credentials change. AddDbInstance records which host names to
 * watch. Refresh walks the given view models, skips names that were not registered, and asks
 * GetLatestMetric for a value. GetLatestMetric first resolves the host name to a resource id
 * through FindResourceId, which caches it, and then reads the last 30 minutes of the metric.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NLog;

namespace priteZaCommon.Model.Azure
{
    /// <summary>
    /// Reads the host CPU of Azure Database for MySQL / PostgreSQL flexible servers from Azure
    /// Monitor (REST, with a client-credentials token of the app registration in the settings) and
    /// puts it into the servers' HostOsMetrics.
    /// </summary>
    public class AzureMetricMonitor
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private const string ManagementUrl = AzureRestClient.ManagementUrl;

        /// <summary>
        /// Uses the model defaults, Average over five-minute grains.
        /// </summary>
        private static readonly AzureMetricDefinitionModel CpuMetric = new AzureMetricDefinitionModel { Name = "cpu_percent" };

        private string _clientId;
        private string _tenantId;
        private string _protectedSecret;
        private string _region;
        /// <summary>
        /// Starts without credentials, so Refresh returns at once until LoadCredentials supplies a
        /// usable client.
        /// </summary>
        private AzureRestClient _rest = new AzureRestClient(null, null, null);

        private readonly HashSet<string> _instances = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cached resource ids keyed by host name, compared case-insensitively like _instances.
        /// </summary>
        private readonly Dictionary<string, string> _resourceIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The secret comes protected, as the settings store it.</summary>
        public void LoadCredentials(string clientId, string tenantId, string protectedSecret, string region)
        {
            // The region is stored before the unchanged check, so a new region alone takes effect
            // for later lookups without resetting the client.
            _region = region;
            // Unchanged credentials keep the existing client together with its cached token and
            // resource ids.
            if (clientId == _clientId && tenantId == _tenantId && protectedSecret == _protectedSecret)
            {
                return;
            }
            _clientId = clientId;
            _tenantId = tenantId;
            _protectedSecret = protectedSecret;
            string secret = null;
            try
            {
                // If unprotecting fails, secret stays null, the new client reports no credentials,
                // and Refresh does nothing.
                secret = CloudSecret.Unprotect(protectedSecret);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Azure client secret could not be read");
            }
            _rest = new AzureRestClient(clientId, tenantId, secret);
            // Ids found under the previous app registration are dropped, since the new one may see
            // different subscriptions.
            _resourceIds.Clear();
        }

        /// <summary>Registers a server by host name, e.g. "orders.mysql.database.azure.com".</summary>
        public void AddDbInstance(string instanceName)
        {
            lock (_instances)
            {
                _instances.Add(instanceName);
            }
        }

        /// <summary>
        /// For each server view model (MySQL or PostgreSQL) whose Name was registered, reads the
        /// latest CPU average and sets its model's HostOsMetrics.
        /// </summary>
        public async Task Refresh(List<object> serverVms)
        {
            if (!_rest.HasCredentials)
            {
                return;
            }
            // Members are bound at run time. A view model without Name or
            // ServerModel.HostOsMetrics throws inside the try, so it is logged and the loop moves
            // on to the next one.
            foreach (dynamic vm in serverVms)
            {
                try
                {
                    string name = vm.Name;
                    bool registered;
                    lock (_instances)
                    {
                        registered = name != null && _instances.Contains(name);
                    }
                    if (!registered)
                    {
                        continue;
                    }
                    // A null result leaves the existing HostOsMetrics values untouched.
                    double? cpu = await GetLatestMetric(name, CpuMetric);
                    if (cpu.HasValue)
                    {
                        var metrics = vm.ServerModel.HostOsMetrics;
                        metrics.CpuPc = cpu.Value;
                        metrics.HasGotMetrics = true;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Azure Monitor refresh failed");
                }
            }
        }

        /// <summary>
        /// The resource id of a flexible server, found by its name and type across the
        /// subscriptions the app registration can read (and in the configured region, if any).
        /// </summary>
        private async Task<string> FindResourceId(string hostName)
        {
            if (_resourceIds.TryGetValue(hostName, out var known))
            {
                return known;
            }
            // Example: "orders.postgres.database.azure.com" gives server name "orders" and the
            // PostgreSQL type; any host without ".postgres." is looked up as MySQL.
            string serverName = hostName.Split('.')[0];
            string resourceType = hostName.IndexOf(".postgres.", StringComparison.OrdinalIgnoreCase) >= 0
                ? "Microsoft.DBforPostgreSQL/flexibleServers"
                : "Microsoft.DBforMySQL/flexibleServers";

            foreach (var subscriptionId in await _rest.GetSubscriptionIds())
            {
                // Single quotes in the name are doubled for the filter literal, and the whole
                // filter is URL-escaped.
                string filter = Uri.EscapeDataString("resourceType eq '" + resourceType + "' and name eq '" + serverName.Replace("'", "''") + "'");
                var resources = await _rest.GetJson(ManagementUrl + "/subscriptions/" + subscriptionId +
                                              "/resources?$filter=" + filter + "&api-version=2021-04-01");
                // A missing value array counts as empty. With a region set, locations match
                // ignoring spaces and case, so "West Europe" equals "westeurope"; without one, the
                // first resource wins.
                var match = (resources["value"] ?? new JArray())
                    .FirstOrDefault(r => string.IsNullOrEmpty(_region) ||
                                         string.Equals(((string)r["location"])?.Replace(" ", ""), _region.Replace(" ", ""), StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    string id = (string)match["id"];
                    _resourceIds[hostName] = id;
                    return id;
                }
            }
            // A miss is not cached, so the search runs again on the next refresh.
            return null;
        }

        private async Task<double?> GetLatestMetric(string hostName, AzureMetricDefinitionModel metric)
        {
            string resourceId = await FindResourceId(hostName);
            if (resourceId == null)
            {
                logger.Info("No Azure resource found for " + hostName);
                return null;
            }
            // The resource id already begins with "/subscriptions/", so it joins the management
            // URL directly. Thirty minutes at PT5M grains gives up to six data points.
            string url = ManagementUrl + resourceId + "/providers/Microsoft.Insights/metrics?api-version=2018-01-01" +
                         "&metricnames=" + Uri.EscapeDataString(metric.Name) +
                         "&aggregation=" + metric.Aggregation +
                         "&interval=" + metric.Interval + "&timespan=PT30M";
            var json = await _rest.GetJson(url);
            // Takes the data of the first metric's first time series; any missing level yields
            // null.
            var points = json["value"]?.FirstOrDefault()?["timeseries"]?.FirstOrDefault()?["data"];
            // Points are keyed by the lowercased aggregation, e.g. "average". Points whose value
            // is absent or null are skipped, and the last remaining one is taken as the latest.
            var latest = points?
                .Where(p => p[metric.Aggregation.ToLowerInvariant()] != null && p[metric.Aggregation.ToLowerInvariant()].Type != JTokenType.Null)
                .LastOrDefault();
            return latest == null ? (double?)null : (double)latest[metric.Aggregation.ToLowerInvariant()];
        }
    }
}
