/*
 * Sends one alert notification per call, by e-mail or to a web hook. SMTP mail goes out
 * synchronously through SmtpClient. SendGrid mail returns its response so the caller can check it
 * with IsSendGridResponseOk. The Slack, Teams and PagerDuty methods each build a JSON body and
 * pass it to PostJson, which posts it through one shared HttpClient and throws on any status
 * outside success. SplitAddresses turns comma- or semicolon-separated lists into the single
 * addresses SendGrid needs.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using priteZaCommon.TeamsMessages;
using SendGrid;
using SendGrid.Helpers.Mail;

namespace priteZaCommon
{
    /// <summary>
    /// Sends alert notifications: e-mail through an SMTP server or SendGrid, and messages to Slack
    /// and Teams web hooks and the PagerDuty Events API. Each call goes to the address the user's
    /// settings give and throws when the far end refuses it.
    /// </summary>
    public static class AlertSender
    {
        public const string PagerDutyEventsUrl = "https://events.pagerduty.com/v2/enqueue";

        /// <summary>
        /// Every post shares this one client, so connections are reused. A post that takes longer
        /// than 30 seconds ends with an exception in the awaiting caller.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// To and cc may hold several comma-separated addresses; an empty port keeps the default 25.
        /// </summary>
        public static void SendSmtp(string server, string port, string user, string password, bool enableSsl,
            string from, string to, string cc, string subject, string htmlBody)
        {
            // The message and the client are both disposed whether the send returns or throws.
            using (var message = new MailMessage())
            using (var client = new SmtpClient(server))
            {
                message.From = new MailAddress(from);
                message.To.Add(to);
                if (!string.IsNullOrEmpty(cc))
                {
                    message.CC.Add(cc);
                }
                message.Subject = subject;
                message.Body = htmlBody;
                message.IsBodyHtml = true;

                // The value is in milliseconds, so a server that never answers fails the send with
                // an exception after 40 seconds.
                client.Timeout = 40000;
                if (!string.IsNullOrEmpty(port))
                {
                    // A port that is not a whole number makes int.Parse throw before anything is
                    // sent.
                    client.Port = int.Parse(port);
                }
                client.EnableSsl = enableSsl;
                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                // Without a user name no credentials are set here, and the client's own credential
                // settings stay as they are.
                if (!string.IsNullOrEmpty(user))
                {
                    client.UseDefaultCredentials = false;
                    client.Credentials = new NetworkCredential(user, password);
                }
                client.Send(message);
            }
        }

        public static Task<Response> SendEmailSendGrid(string apiKey, string to, string cc, string subject, string body, string from)
        {
            var message = new SendGridMessage
            {
                From = new EmailAddress(from),
                Subject = subject,
                HtmlContent = body
            };
            message.AddTos(SplitAddresses(to).Select(x => new EmailAddress(x)).ToList());
            var ccs = SplitAddresses(cc);
            // A null or empty cc adds no Cc list at all.
            if (ccs.Length > 0)
            {
                message.AddCcs(ccs.Select(x => new EmailAddress(x)).ToList());
            }
            // The response goes back to the caller unchecked; IsSendGridResponseOk decides whether
            // the send counts as accepted.
            return new SendGridClient(apiKey).SendEmailAsync(message);
        }

        public static bool IsSendGridResponseOk(Response response)
        {
            // Any 2xx status counts as success, so a 202 Accepted passes while 4xx and 5xx fail.
            var code = (int)response.StatusCode;
            return code >= 200 && code < 300;
        }

        public static Task PostSlack(string webHookUrl, string channel, string userName, string text)
        {
            // An empty channel or user name becomes null, and NullValueHandling.Ignore then leaves
            // it out of the JSON. Only text is sent in every case.
            return PostJson(webHookUrl, JsonConvert.SerializeObject(new
            {
                channel = string.IsNullOrEmpty(channel) ? null : channel,
                username = string.IsNullOrEmpty(userName) ? null : userName,
                text
            }, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
        }

        /// <summary>
        /// A Teams incoming web hook message card.
        /// </summary>
        public static Task PostTeams(string webHookUrl, string title, string text)
        {
            return PostJson(webHookUrl, JsonConvert.SerializeObject(new MessageCard { Summary = title, Title = title, Text = text }));
        }

        /// <summary>
        /// Triggers a PagerDuty event; events with the same dedup key update one incident.
        /// Severity is critical, error, warning or info.
        /// </summary>
        public static Task SendPagerDuty(string routingKey, string summary, string source, string severity,
            string dedupKey, string eventsUrl = PagerDutyEventsUrl)
        {
            // The fixed event_action of "trigger" opens or updates an incident. PostJson throws if
            // the events endpoint refuses the body.
            return PostJson(eventsUrl, JsonConvert.SerializeObject(new
            {
                routing_key = routingKey,
                event_action = "trigger",
                dedup_key = dedupKey,
                payload = new { summary, source, severity }
            }));
        }

        private static async Task PostJson(string url, string json)
        {
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            using (var response = await Http.PostAsync(url, content).ConfigureAwait(false))
            {
                // The reply body is put into the exception text, so the log shows why the far end
                // refused the post.
                if (!response.IsSuccessStatusCode)
                {
                    var reply = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw new HttpRequestException($"{url} answered {(int)response.StatusCode} {response.ReasonPhrase}: {reply}");
                }
            }
        }

        private static string[] SplitAddresses(string addresses)
        {
            return (addresses ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        }
    }
}
