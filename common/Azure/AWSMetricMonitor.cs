/*
 * Keeps, for each registered RDS instance, the newest five-minute CloudWatch average of each
 * metric named in MetricNames. LoadCredentials has to run first, and NeedsRefreshing then tells
 * the caller when Refresh is due. Refresh copies the instance list under a lock and calls
 * GetLatestAverage for each instance and metric. It then swaps the new sample into that instance's
 * Metrics under the Metrics list's own lock. GetLatestAverage sends a GetMetricStatistics query
 * through AwsCloudWatchClient.Query and picks the newest datapoint from the XML reply. A failure
 * for one instance and metric is logged, and the loop goes on to the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using NLog;

namespace priteZaCommon.Model.Azure
{
    /// <summary>
    /// One CloudWatch datapoint. Label holds the metric name, which is how Refresh finds and
    /// replaces an instance's older sample of the same metric.
    /// </summary>
    public class AwsMetric
    {
        public string Label { get; set; }
        public double Average { get; set; }
        /// <summary>
        /// Parsed with AdjustToUniversal, so the value is UTC and datapoints compare correctly when
        /// GetLatestAverage orders them.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }

    public class AwsDbInstance
    {
        public string InstanceId { get; set; }
        /// <summary>
        /// Refresh keeps one entry per metric name here by removing the old sample with the same
        /// Label before adding the new one.
        /// </summary>
        public List<AwsMetric> Metrics { get; set; } = new List<AwsMetric>();
    }

    /// <summary>
    /// Reads the CloudWatch CPU of RDS instances (CloudWatch GetMetricStatistics, signed with AWS
    /// signature version 4). Each instance keeps the latest five-minute average.
    /// </summary>
    public class AWSMetricMonitor
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly string[] MetricNames = { "CPUUtilization" };
        /// <summary>
        /// Serves as both the CloudWatch period and the refresh spacing. NeedsRefreshing waits this
        /// many seconds, and the query window spans three periods (900 seconds).
        /// </summary>
        private const int PeriodSeconds = 300;

        private string _accessKey;
        private string _secretKey;
        private string _region;
        /// <summary>
        /// MinValue makes the first NeedsRefreshing call true as soon as all three credential
        /// values are set.
        /// </summary>
        private DateTime _lastRefresh = DateTime.MinValue;

        /// <summary>Instances by RDS instance identifier.</summary>
        public Dictionary<string, AwsDbInstance> DbInstanceList { get; } = new Dictionary<string, AwsDbInstance>();

        /// <summary>The secret comes protected, as the settings store it.</summary>
        public void LoadCredentials(string accessKey, string protectedSecret, string region)
        {
            _accessKey = accessKey;
            _region = region;
            try
            {
                // If the secret cannot be read it is left null, which makes NeedsRefreshing return
                // false until valid credentials are loaded.
                _secretKey = CloudSecret.Unprotect(protectedSecret);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "AWS secret could not be read");
                _secretKey = null;
            }
        }

        public void AddDbInstance(string instanceId)
        {
            // Locked because Refresh copies the values under the same lock. An id that is already
            // present is skipped, so Dictionary.Add never sees a duplicate key.
            lock (DbInstanceList)
            {
                if (!DbInstanceList.ContainsKey(instanceId))
                {
                    DbInstanceList.Add(instanceId, new AwsDbInstance { InstanceId = instanceId });
                }
            }
        }

        /// <summary>True when credentials are set and the last refresh is a period old or more.</summary>
        public bool NeedsRefreshing()
        {
            // A refresh 299 seconds ago gives false and one 300 seconds ago gives true; an empty
            // access key, secret or region gives false whatever the time.
            return !string.IsNullOrEmpty(_accessKey) && !string.IsNullOrEmpty(_secretKey) && !string.IsNullOrEmpty(_region)
                   && (DateTime.UtcNow - _lastRefresh).TotalSeconds >= PeriodSeconds;
        }

        public async Task Refresh()
        {
            // Stamped before any request is sent, so the next period is counted from the start of
            // this run even when some requests fail.
            _lastRefresh = DateTime.UtcNow;
            List<AwsDbInstance> instances;
            lock (DbInstanceList)
            {
                // The copy lets AddDbInstance run during the awaits below without changing a
                // collection that is being enumerated.
                instances = DbInstanceList.Values.ToList();
            }
            foreach (var instance in instances)
            {
                foreach (var metricName in MetricNames)
                {
                    try
                    {
                        var metric = await GetLatestAverage(instance.InstanceId, metricName);
                        // When the window holds no datapoint, the instance keeps its previous
                        // sample for this metric.
                        if (metric == null)
                        {
                            continue;
                        }
                        lock (instance.Metrics)
                        {
                            // Remove and add happen under one lock, so a reader holding the same
                            // lock never sees the metric missing.
                            instance.Metrics.RemoveAll(x => x.Label == metricName);
                            instance.Metrics.Add(metric);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "CloudWatch " + metricName + " failed for " + instance.InstanceId);
                    }
                }
            }
        }

        /// <summary>
        /// Requests the Average of the metric for one DBInstanceIdentifier from now minus 900
        /// seconds to now, in 300-second buckets, so up to three datapoints come back. Members
        /// without an Average element are skipped, the latest Timestamp wins, and null is returned
        /// when nothing is left.
        /// </summary>
        private async Task<AwsMetric> GetLatestAverage(string instanceId, string metricName)
        {
            DateTime now = DateTime.UtcNow;
            var query = new Dictionary<string, string>
            {
                { "Action", "GetMetricStatistics" },
                { "Version", "2010-08-01" },
                { "Namespace", "AWS/RDS" },
                { "MetricName", metricName },
                { "Dimensions.member.1.Name", "DBInstanceIdentifier" },
                { "Dimensions.member.1.Value", instanceId },
                { "StartTime", now.AddSeconds(-PeriodSeconds * 3).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) },
                { "EndTime", now.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) },
                { "Period", PeriodSeconds.ToString(CultureInfo.InvariantCulture) },
                { "Statistics.member.1", "Average" }
            };
            // Throws HttpRequestException on a non-success status, which Refresh catches and logs
            // for this metric only.
            string body = await AwsCloudWatchClient.Query(_accessKey, _secretKey, _region, query);
            var doc = XDocument.Parse(body);
            // Elements are named in the root's own namespace, so the lookups match whatever
            // default namespace the reply declares.
            XNamespace ns = doc.Root.Name.Namespace;
            return doc.Descendants(ns + "member")
                .Where(m => m.Element(ns + "Average") != null)
                .Select(m => new AwsMetric
                {
                    Label = metricName,
                    Average = double.Parse(m.Element(ns + "Average").Value, CultureInfo.InvariantCulture),
                    Timestamp = DateTime.Parse(m.Element(ns + "Timestamp").Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal)
                })
                .OrderByDescending(m => m.Timestamp)
                .FirstOrDefault();
        }
    }
}
