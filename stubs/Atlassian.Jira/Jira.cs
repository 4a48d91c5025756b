// Stand-in for Atlassian.Jira's Jira client: a REST client for a Jira server, signing in with
// basic authentication (user name and API token).
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace Atlassian.Jira
{
    public class Jira
    {
        private readonly HttpClient _client;

        private Jira(string url, string username, string password)
        {
            _client = new HttpClient { BaseAddress = new Uri(url.TrimEnd('/') + "/") };
            string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            Projects = new ProjectService(this);
        }

        public ProjectService Projects { get; }

        public static Jira CreateRestClient(string url, string username, string password)
        {
            return new Jira(url, username, password);
        }

        /// <summary>
        /// GETs a path relative to the server's URL and reads the JSON answer as T. A status other
        /// than success throws with the status and the server's message.
        /// </summary>
        internal async Task<T> GetAsync<T>(string resource)
        {
            using (HttpResponseMessage response = await _client.GetAsync(resource).ConfigureAwait(false))
            {
                byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(
                        $"Jira answered {(int)response.StatusCode} {response.ReasonPhrase}: {Encoding.UTF8.GetString(body)}");
                }
                using (var stream = new MemoryStream(body))
                {
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
                }
            }
        }
    }
}
