using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NLog;
using priteZaCommon.Model.Azure;

namespace priteZaCommon.Helpers
{
    /// <summary>
    /// Checks cloud credentials typed into the settings (plain secrets): that the Azure app
    /// registration gets a token and can list subscriptions, and that the AWS key can read
    /// CloudWatch metrics in the region.
    /// </summary>
    public static class CloudAccessHelper
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public static async Task<bool> TestAzureConnectionAsync(string clientId, string clientSecret, string tenantId)
        {
            try
            {
                await new AzureRestClient(clientId, tenantId, clientSecret).GetSubscriptionIds();
                return true;
            }
            catch (Exception ex)
            {
                logger.Info(ex, "Azure connection test failed");
                return false;
            }
        }

        public static async Task<bool> TestAWSConnectionAsync(string accessKey, string secretKey, string region)
        {
            try
            {
                await AwsCloudWatchClient.Query(accessKey, secretKey, region, new Dictionary<string, string>
                {
                    { "Action", "ListMetrics" },
                    { "Version", "2010-08-01" },
                    { "Namespace", "AWS/RDS" }
                });
                return true;
            }
            catch (Exception ex)
            {
                logger.Info(ex, "AWS connection test failed");
                return false;
            }
        }
    }
}
