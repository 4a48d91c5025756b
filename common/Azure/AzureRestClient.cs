/*
 * Wraps Azure Resource Manager calls in a client that obtains and caches an OAuth
 * client-credentials token. GetJson and PostJson both go through Send, which gets a token from
 * GetToken and sends the request. Send parses the reply as a JSON object and throws
 * HttpRequestException on any non-success status. GetSubscriptionIds builds on GetJson to list the
 * subscription ids in the response.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace priteZaCommon.Model.Azure
{
    /// <summary>
    /// Calls the Azure Resource Manager REST API as an app registration (client credentials),
    /// keeping the bearer token until shortly before it expires.
    /// </summary>
    internal class AzureRestClient
    {
        public const string ManagementUrl = "https://management.azure.com";
        /// <summary>
        /// One HttpClient shared by every instance, including the credential-less one the monitor
        /// starts with.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        private readonly string _clientId;
        private readonly string _tenantId;
        private readonly string _clientSecret;
        private string _accessToken;
        /// <summary>
        /// MinValue together with the null token makes the first call always request a token.
        /// </summary>
        private DateTime _tokenExpiresUtc = DateTime.MinValue;

        public AzureRestClient(string clientId, string tenantId, string clientSecret)
        {
            _clientId = clientId;
            _tenantId = tenantId;
            _clientSecret = clientSecret;
        }

        /// <summary>
        /// All three values must be non-empty; a null secret from a failed unprotect makes this
        /// false.
        /// </summary>
        public bool HasCredentials => !string.IsNullOrEmpty(_clientId) && !string.IsNullOrEmpty(_tenantId) && !string.IsNullOrEmpty(_clientSecret);

        private async Task<string> GetToken()
        {
            // Reuses the cached token until its recorded expiry, which already has a margin
            // subtracted.
            if (_accessToken != null && DateTime.UtcNow < _tokenExpiresUtc)
            {
                return _accessToken;
            }
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "client_credentials" },
                { "client_id", _clientId },
                { "client_secret", _clientSecret },
                { "scope", ManagementUrl + "/.default" }
            });
            // The tenant id is URL-escaped because it forms part of the token endpoint path.
            using (var response = await Http.PostAsync("https://login.microsoftonline.com/" + Uri.EscapeDataString(_tenantId) + "/oauth2/v2.0/token", form))
            {
                // The body is parsed before the status check so a failure can report
                // error_description; a non-JSON body makes the parse itself throw.
                var json = JObject.Parse(await response.Content.ReadAsStringAsync());
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException("Azure token request failed: " + (string)json["error_description"]);
                }
                _accessToken = (string)json["access_token"];
                // Expires five minutes early. Example: expires_in 3599 gives about 55 minutes of
                // reuse; with the field missing, 3000 seconds gives 45 minutes.
                _tokenExpiresUtc = DateTime.UtcNow.AddSeconds((int?)json["expires_in"] ?? 3000).AddMinutes(-5);
                return _accessToken;
            }
        }

        public Task<JObject> GetJson(string url)
        {
            return Send(HttpMethod.Get, url, null);
        }

        public Task<JObject> PostJson(string url, JObject body)
        {
            return Send(HttpMethod.Post, url, body);
        }

        private async Task<JObject> Send(HttpMethod method, string url, JObject body)
        {
            // A new request message is built for each call because an HttpRequestMessage can be
            // sent only once.
            var request = new HttpRequestMessage(method, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetToken());
            if (body != null)
            {
                request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            }
            using (var response = await Http.SendAsync(request))
            {
                string text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    // The message includes the status code, URL and response body.
                    throw new HttpRequestException("Azure returned " + (int)response.StatusCode + " for " + url + ": " + text);
                }
                // The reply must be a JSON object; an array or empty body makes JObject.Parse
                // throw.
                return JObject.Parse(text);
            }
        }

        /// <summary>The ids of the subscriptions the app registration can read.</summary>
        public async Task<List<string>> GetSubscriptionIds()
        {
            var ids = new List<string>();
            var json = await GetJson(ManagementUrl + "/subscriptions?api-version=2020-01-01");
            // A response without a value array gives an empty list.
            foreach (var sub in json["value"] ?? new JArray())
            {
                ids.Add((string)sub["subscriptionId"]);
            }
            return ids;
        }
    }
}
