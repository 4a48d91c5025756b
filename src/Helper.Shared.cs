using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using priteZaCommon.Model.Sql;
using SendGrid;
using SendGrid.Helpers.Mail;

namespace quateRo
{
    /// <summary>
    /// The members that the program's code calls on Helper and that are not in Helper.cs. The ones
    /// the shared library also has pass on to priteZaCommon.Helper.
    /// </summary>
    public static partial class Helper
    {
        public static string GetCurrentMb() => priteZaCommon.Helper.GetCurrentMb();

        public static string GetTemplateFilePath(string fileName) => priteZaCommon.Helper.GetTemplateFilePath(fileName);

        public static string StringEncode(string text) => priteZaCommon.Helper.StringEncode(text);

        public static Dictionary<string, double> GetMetricsDic(Stopwatch sw) => priteZaCommon.Helper.GetMetricsDic(sw);

        /// <summary>
        /// A byte count in the largest unit that keeps it at least 1, e.g. 1536 gives "1.5 KB".
        /// </summary>
        public static string FormatBytesToString(int bytes)
        {
            string[] units = { "B", "KB", "MB", "GB" };
            double value = bytes;
            int unit = 0;
            while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return value.ToString(unit == 0 ? "N0" : "0.#") + " " + units[unit];
        }

        /// <summary>
        /// An attribute of the servers file entry with this type and name, or null when the entry or
        /// the attribute is missing.
        /// </summary>
        public static string GetConfServerAttribute(XElement serversFile, string serverType, string serverName, string attributeName)
        {
            var server = serversFile?.Descendants("Server").FirstOrDefault(s =>
                (string)s.Attribute("Type") == serverType && (string)s.Attribute("Name") == serverName);
            return server?.Attribute(attributeName)?.Value;
        }

        /// <summary>
        /// The error log entries written with the report that starts at logDate for processInfo (the
        /// same time and process), without the starting "deadlock-list" line.
        /// </summary>
        public static List<ErrorLogEntry> GetErrorLogEventEntries(List<ErrorLogEntry> rows, DateTime logDate, string processInfo)
        {
            return rows.Where(r => r.Logdate == logDate && r.ProcessInfo == processInfo && r.Text != "deadlock-list").ToList();
        }

        /// <summary>
        /// The process's thread count and the thread pool's threads in use.
        /// </summary>
        public static string GetThreadUseMessage()
        {
            ThreadPool.GetMaxThreads(out var maxWorkers, out var maxIo);
            ThreadPool.GetAvailableThreads(out var freeWorkers, out var freeIo);
            using (var process = Process.GetCurrentProcess())
            {
                return $"Threads: {process.Threads.Count}, pool workers in use: {maxWorkers - freeWorkers}, pool IO in use: {maxIo - freeIo}";
            }
        }

        /// <summary>
        /// Fills an empty window with dataPoints values of initValue, one interval apart and ending one
        /// interval before dt.
        /// </summary>
        public static void InitQueueRetro<T>(Queue<KeyValuePair<DateTime, T>> queue, int dataPoints, DateTime dt, int refreshInterval, T initValue)
        {
            DateTime t = dt.AddSeconds(-dataPoints * refreshInterval);
            lock (queue)
            {
                queue.Clear();
                for (int i = 0; i < dataPoints; i++)
                {
                    queue.Enqueue(new KeyValuePair<DateTime, T>(t, initValue));
                    t = t.AddSeconds(refreshInterval);
                }
            }
        }

        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return false;
            try
            {
                return new MailAddress(email).Address == email.Trim();
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs an xp_readerrorlog query into dt on the given connection (opened here when closed).
        /// Returns "" on success, otherwise the error's message.
        /// </summary>
        public static string QueryXpReadErrorLog(DataTable dt, string sql, string connectionString, SqlConnection connection)
        {
            try
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                using (var command = new SqlCommand(sql, connection))
                using (var adapter = new SqlDataAdapter(command))
                {
                    adapter.Fill(dt);
                }
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Sends an HTML mail through SendGrid. To and cc may hold several comma-separated addresses.
        /// </summary>
        public static Task<Response> SendEmailSendGrid(string apiKey, string to, string cc, string subject, string body, string from)
        {
            var message = new SendGridMessage
            {
                From = new EmailAddress(from),
                Subject = subject,
                HtmlContent = body
            };
            message.AddTos(SplitAddresses(to));
            var ccs = SplitAddresses(cc);
            if (ccs.Count > 0)
            {
                message.AddCcs(ccs);
            }
            return new SendGridClient(apiKey).SendEmailAsync(message);
        }

        private static List<EmailAddress> SplitAddresses(string addresses)
        {
            return (addresses ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a.Trim()).Where(a => a.Length > 0).Select(a => new EmailAddress(a)).ToList();
        }

        /// <summary>
        /// SendGrid answers a queued mail with 202 Accepted (any 2xx status is a success).
        /// </summary>
        public static bool IsSendGridResponseOk(Response response)
        {
            var code = (int)response.StatusCode;
            return code >= 200 && code < 300;
        }
    }
}
