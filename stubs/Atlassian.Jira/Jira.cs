// Stand-in for Atlassian.Jira's Jira client: a REST client for a Jira server, signing in with
// basic authentication (user name and API token): projects, and issues to create, read and move on.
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
            Issues = new IssueService(this);
        }

        public ProjectService Projects { get; }

        public IssueService Issues { get; }

        /// <summary>
        /// A new issue of the project (by key), created on the server by its SaveChangesAsync.
        /// </summary>
        public Issue CreateIssue(string project)
        {
            return new Issue(this, project);
        }

        public static Jira CreateRestClient(string url, string username, string password)
        {
            return new Jira(url, username, password);
        }

        /// <summary>
        /// GETs a path relative to the server's URL and reads the JSON answer as T. A status other
        /// than success throws with the status and the server's message (as does PostAsync).
        /// </summary>
        internal Task<T> GetAsync<T>(string resource)
        {
            return SendAsync<T>(HttpMethod.Get, resource, null);
        }

        /// <summary>
        /// POSTs the body as JSON and reads the answer as T (default when the answer is empty).
        /// </summary>
        internal Task<T> PostAsync<T>(string resource, object body)
        {
            return SendAsync<T>(HttpMethod.Post, resource, body);
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string resource, object body)
        {
            var request = new HttpRequestMessage(method, resource);
            if (body != null)
            {
                using (var json = new MemoryStream())
                {
                    new DataContractJsonSerializer(body.GetType()).WriteObject(json, body);
                    request.Content = new StringContent(Encoding.UTF8.GetString(json.ToArray()), Encoding.UTF8, "application/json");
                }
            }
            using (request)
            using (HttpResponseMessage response = await _client.SendAsync(request).ConfigureAwait(false))
            {
                byte[] answer = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(
                        $"Jira answered {(int)response.StatusCode} {response.ReasonPhrase}: {Encoding.UTF8.GetString(answer)}");
                }
                if (answer.Length == 0)
                {
                    return default(T);
                }
                using (var stream = new MemoryStream(answer))
                {
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
                }
            }
        }
    }
}
