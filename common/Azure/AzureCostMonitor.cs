/*
 * Totals the actual cost of each Azure SQL server, database and elastic pool over a number of
 * days, across every subscription the AzureRestClient lists. LoadCredentials replaces the client
 * built from nulls. GetSqlCosts then posts one Cost Management query per subscription, grouped by
 * ResourceId and filtered to the three SQL resource types. Each returned row becomes an AzureCost.
 * Columns are found by name rather than position, and resource group, name and type are taken from
 * the resource id. The rows of all subscriptions are merged and sorted by cost, largest first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NLog;

namespace priteZaCommon.Model.Azure
{
    /// <summary>The cost of one Azure SQL resource over a period.</summary>
    public class AzureCost
    {
        public string SubscriptionId { get; set; }
        public string ResourceGroup { get; set; }
        public string ResourceName { get; set; }
        public string ResourceType { get; set; }
        /// <summary>
        /// Full resource path, from which ResourceGroup, ResourceName and ResourceType are derived.
        /// </summary>
        public string ResourceId { get; set; }
        /// <summary>
        /// Sum over the requested period in Currency. It is 0 when the reply has no Cost column.
        /// </summary>
        public double Cost { get; set; }
        public string Currency { get; set; }
    }

    /// <summary>
    /// The actual cost of the Azure SQL resources (servers, databases, elastic pools) of every
    /// subscription the app registration in the settings can read, from the Cost Management
    /// query API, per resource over the last days.
    /// </summary>
    public class AzureCostMonitor
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Built from nulls so HasCredentials and GetSqlCosts have a client to call before
        /// LoadCredentials runs.
        /// </summary>
        private AzureRestClient _rest = new AzureRestClient(null, null, null);

        /// <summary>The secret comes protected, as the settings store it.</summary>
        public void LoadCredentials(string clientId, string tenantId, string protectedSecret)
        {
            string secret = null;
            try
            {
                // If this fails, secret stays null and the client below is still rebuilt with it,
                // so earlier credentials are replaced either way.
                secret = CloudSecret.Unprotect(protectedSecret);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Azure client secret could not be read");
            }
            _rest = new AzureRestClient(clientId, tenantId, secret);
        }

        public bool HasCredentials => _rest.HasCredentials;

        /// <summary>Costs per SQL resource from the given number of days ago until now, largest first.</summary>
        public async Task<List<AzureCost>> GetSqlCosts(int days)
        {
            // The window starts at midnight UTC `days` days back and ends now. For example, at
            // 15:30 with days set to 7 it starts at 00:00 seven days earlier and ends at 15:30
            // today, a little over seven days.
            var costs = new List<AzureCost>();
            DateTime to = DateTime.UtcNow;
            // The same body is posted for every subscription. Granularity None gives one summed
            // row per ResourceId for the whole window.
            var body = new JObject
            {
                ["type"] = "ActualCost",
                ["timeframe"] = "Custom",
                ["timePeriod"] = new JObject
                {
                    ["from"] = to.AddDays(-days).ToString("yyyy-MM-ddT00:00:00Z", CultureInfo.InvariantCulture),
                    ["to"] = to.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
                },
                ["dataset"] = new JObject
                {
                    ["granularity"] = "None",
                    ["aggregation"] = new JObject { ["totalCost"] = new JObject { ["name"] = "Cost", ["function"] = "Sum" } },
                    ["grouping"] = new JArray(new JObject { ["type"] = "Dimension", ["name"] = "ResourceId" }),
                    ["filter"] = new JObject
                    {
                        ["dimensions"] = new JObject
                        {
                            ["name"] = "ResourceType",
                            ["operator"] = "In",
                            ["values"] = new JArray("microsoft.sql/servers", "microsoft.sql/servers/databases", "microsoft.sql/servers/elasticpools")
                        }
                    }
                }
            };
            foreach (var subscriptionId in await _rest.GetSubscriptionIds())
            {
                var json = await _rest.PostJson(AzureRestClient.ManagementUrl + "/subscriptions/" + subscriptionId +
                                                "/providers/Microsoft.CostManagement/query?api-version=2023-03-01", body);
                // A reply without properties or columns gives an empty list. Every index below is
                // then -1, and the fields fall back to null or 0.
                var columns = (json["properties"]?["columns"] ?? new JArray()).Select(c => (string)c["name"]).ToList();
                int costCol = columns.IndexOf("Cost");
                int idCol = columns.IndexOf("ResourceId");
                int currencyCol = columns.IndexOf("Currency");
                // Each row is a JSON array whose positions follow the columns list read above.
                foreach (JArray row in json["properties"]?["rows"] ?? new JArray())
                {
                    string id = idCol >= 0 ? (string)row[idCol] : null;
                    // The type is chosen by substring, ignoring case: /databases/ gives Database,
                    // otherwise /elasticpools/ gives Elastic Pool, otherwise Server. For example,
                    // an id ending in /servers/s1/databases/db1 gives ResourceName db1 and type
                    // Database.
                    costs.Add(new AzureCost
                    {
                        SubscriptionId = subscriptionId,
                        ResourceId = id,
                        ResourceGroup = IdPart(id, "resourcegroups"),
                        ResourceName = id?.Split('/').LastOrDefault(),
                        ResourceType = id == null ? null : (id.IndexOf("/databases/", StringComparison.OrdinalIgnoreCase) >= 0 ? "Database"
                            : id.IndexOf("/elasticpools/", StringComparison.OrdinalIgnoreCase) >= 0 ? "Elastic Pool" : "Server"),
                        Cost = costCol >= 0 ? (double)row[costCol] : 0,
                        Currency = currencyCol >= 0 ? (string)row[currencyCol] : null
                    });
                }
            }
            // The sort runs once over the rows of every subscription together.
            return costs.OrderByDescending(x => x.Cost).ToList();
        }

        /// <summary>
        /// Returns the path segment that follows the first segment equal to `segment`, ignoring
        /// case. For an id containing /resourceGroups/rg1/ and "resourcegroups" it returns rg1. A
        /// null id, a missing segment, or one that is the last segment gives null.
        /// </summary>
        private static string IdPart(string resourceId, string segment)
        {
            if (resourceId == null) return null;
            var parts = resourceId.Split('/');
            int i = Array.FindIndex(parts, p => string.Equals(p, segment, StringComparison.OrdinalIgnoreCase));
            return i >= 0 && i + 1 < parts.Length ? parts[i + 1] : null;
        }
    }
}
