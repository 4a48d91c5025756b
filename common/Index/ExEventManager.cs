/*
 * Manages extended event sessions of a server or database: it lists sessions and their events,
 * rewrites one event's filter, recreates a slow-query session, and watches sessions live. Each
 * operation except disconnecting first reads the engine edition to choose server or database scope
 * and its catalog views. Connecting makes sure the session has a ring buffer target and is
 * running, then records a Watcher under a producer|session key and starts a background Poll. Poll
 * reads the ring buffer every two seconds, parses the events newer than the last one seen, and
 * passes them to ExEvents.OnExEventReceived, which queues them on the session of that name.
 * Disconnecting removes the watcher and cancels the loop, and stops the session only when Connect
 * had started it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using NLog;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;

namespace priteZaCommon
{
    /// <summary>Extended event sessions: listing, connecting to and configuring them, locally or through the service.</summary>
    public interface IExEventManager
    {
        Task<List<ExEventsSessionEvent>> GetSessionEvents(ExEvents exEvents, string sessionName);
        /// <summary>Gives the event of its session the event's filter; returns null once saved, else what went wrong.</summary>
        Task<string> SaveSessionEvent(ExEvents exEvents, ExEventsSessionEvent sessionEvent);
        void SaveSessionDuration(ExEvents exEvents, string sessionName, long microseconds);
        Task SyncServerExEventSessions(ExEvents exEvents);
        Task ConnectExEventSession(ExEvents exEvents, string sessionName);
        void DisConnectExEventSession(ExEvents exEvents, string sessionName);
    }
}

namespace priteZaCommon.Sql
{
    /// <summary>
    /// Extended events of direct mode. Connecting to a session starts it on the server when it is
    /// not running (giving it a ring buffer target when it has none) and polls that ring buffer,
    /// passing the new events to the session; disconnecting stops the polling, and stops the
    /// session again when this manager had started it. Azure SQL databases use database-scoped
    /// sessions.
    /// </summary>
    public class ExEventManager : IExEventManager
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The same pause follows a successful read and a failed one.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// A key being present is what makes a second connect return at once, and what lets
        /// disconnect find the loop to cancel.
        /// </summary>
        private readonly ConcurrentDictionary<string, Watcher> _watchers = new ConcurrentDictionary<string, Watcher>();

        /// <summary>
        /// State of one polling loop. The connection string and scope are captured at connect time,
        /// so stopping the session later does not read the producer again.
        /// </summary>
        private class Watcher
        {
            public CancellationTokenSource Cancel = new CancellationTokenSource();
            public bool StartedByUs;
            public bool IsAzure;
            public string ConnectionString;
        }

        /// <summary>
        /// Example: producer SRV1 and session slow give "SRV1|slow".
        /// </summary>
        private static string Key(ExEvents exEvents, string sessionName) => exEvents.ExEventsProducer?.Name + "|" + sessionName;

        /// <summary>
        /// Doubles each closing bracket so the name cannot end the quoting early: a]b becomes
        /// [a]]b].
        /// </summary>
        private static string Quote(string name) => "[" + (name ?? "").Replace("]", "]]") + "]";

        /// <summary>"SERVER" or "DATABASE" and the catalog views of that scope.</summary>
        private static (string On, string Sessions, string Events, string Actions, string Targets, string Running, string RunningTargets) Scope(bool azure) =>
            azure
                ? ("DATABASE", "sys.database_event_sessions", "sys.database_event_session_events", "sys.database_event_session_actions",
                   "sys.database_event_session_targets", "sys.dm_xe_database_sessions", "sys.dm_xe_database_session_targets")
                : ("SERVER", "sys.server_event_sessions", "sys.server_event_session_events", "sys.server_event_session_actions",
                   "sys.server_event_session_targets", "sys.dm_xe_sessions", "sys.dm_xe_session_targets");

        /// <summary>
        /// EngineEdition 5 is Azure SQL Database, which needs database-scoped sessions. An empty
        /// result gives 0 through FirstOrDefault and counts as not Azure.
        /// </summary>
        private static async Task<bool> IsAzure(string connectionString, CancellationToken token)
        {
            var edition = await IndexQueries.Query<int>(connectionString, "SELECT CAST(SERVERPROPERTY('EngineEdition') AS int);", null, token, 30);
            return edition.FirstOrDefault() == 5;
        }

        /// <summary>
        /// SaveSessionDuration does not check exEvents for null itself, so a null reaches this
        /// throw there; the message then names no producer.
        /// </summary>
        private static string ConnectionOf(ExEvents exEvents)
        {
            var connString = exEvents?.ExEventsProducer?.ConnectionString;
            if (string.IsNullOrEmpty(connString))
                throw new InvalidOperationException("No connection for the extended events of " + exEvents?.ExEventsProducer?.Name);
            return connString;
        }

        /// <summary>Refreshes the producer's session list from the server, keeping the objects of sessions already listed.</summary>
        public async Task SyncServerExEventSessions(ExEvents exEvents)
        {
            if (exEvents == null) return;
            var connString = ConnectionOf(exEvents);
            bool azure = await IsAzure(connString, CancellationToken.None);
            var scope = Scope(azure);
            // The left join onto the running sessions turns a missing row into IsRunning 0, so
            // stopped sessions are listed too.
            var sessions = await IndexQueries.Query<ExEventsServerSession>(connString,
                "SELECT s.name AS Name, CAST(CASE WHEN r.name IS NULL THEN 0 ELSE 1 END AS bit) AS IsRunning FROM " + scope.Sessions +
                " s LEFT JOIN " + scope.Running + " r ON r.name = s.name ORDER BY s.name;", null, CancellationToken.None, 60);
            // DISTINCT leaves one row per action and session even when several events of the
            // session carry the same action.
            var actions = await IndexQueries.Query<SessionAction>(connString,
                "SELECT DISTINCT s.name AS SessionName, a.name AS ActionName FROM " + scope.Actions + " a JOIN " + scope.Sessions +
                " s ON s.event_session_id = a.event_session_id;", null, CancellationToken.None, 60);

            // The snapshot lets sessions be removed without disturbing the loop, and the lookups
            // below still see the sessions that were listed before this sync.
            var existing = exEvents.ExSessionsCollection.ToList();
            foreach (var old in existing.Where(e => sessions.All(s => s.Name != e.Name)))
                exEvents.ExSessionsCollection.Remove(old);
            foreach (var serverSession in sessions)
            {
                // Sessions already listed keep their object, so their connection state and queued
                // and shown events survive a refresh.
                var session = existing.FirstOrDefault(e => e.Name == serverSession.Name);
                if (session == null)
                {
                    session = new ExEventsSession(exEvents.ExEventsProducer.Name, serverSession.Name);
                    exEvents.ExSessionsCollection.Add(session);
                }

                // Both values are overwritten on every sync, also for sessions that were kept.
                session.SmoSession = serverSession;
                session.PublishedActionNamesList = actions.Where(a => a.SessionName == serverSession.Name).Select(a => a.ActionName).ToList();
            }
        }

        /// <summary>
        /// The row shape of the actions query; the property names match the column aliases.
        /// </summary>
        private class SessionAction
        {
            public string SessionName { get; set; }
            public string ActionName { get; set; }
        }

        /// <summary>
        /// The event name is read as package.name, the form that SaveSessionEvent matches on and
        /// that SessionEventSql splits at dots.
        /// </summary>
        public async Task<List<ExEventsSessionEvent>> GetSessionEvents(ExEvents exEvents, string sessionName)
        {
            if (exEvents == null) return null;
            var connString = ConnectionOf(exEvents);
            var scope = Scope(await IsAzure(connString, CancellationToken.None));
            return await IndexQueries.Query<ExEventsSessionEvent>(connString,
                "SELECT e.package + '.' + e.name AS EventName, CAST(e.predicate AS nvarchar(max)) AS PredicateExpression, s.name AS SessionName FROM " + scope.Events +
                " e JOIN " + scope.Sessions + " s ON s.event_session_id = e.event_session_id WHERE s.name = @sessionName;",
                new { sessionName }, CancellationToken.None, 60);
        }

        /// <summary>
        /// Replaces the event in its session with one filtered by the event's predicate (none when
        /// empty), keeping the actions the event had.
        /// </summary>
        public async Task<string> SaveSessionEvent(ExEvents exEvents, ExEventsSessionEvent sessionEvent)
        {
            // With nothing to save, the result is null, the same value that stands for success.
            if (exEvents == null || sessionEvent == null) return null;
            try
            {
                var connString = ConnectionOf(exEvents);
                bool azure = await IsAzure(connString, CancellationToken.None);
                var scope = Scope(azure);
                var args = new { sessionName = sessionEvent.SessionName, eventName = sessionEvent.EventName };
                // Reads the actions the event has now, so that adding it back does not lose them.
                // The event is matched by the same package.name text that GetSessionEvents
                // produced.
                var actions = await IndexQueries.Query<string>(connString,
                    "SELECT a.package + '.' + a.name FROM " + scope.Actions + " a JOIN " + scope.Events +
                    " e ON e.event_session_id = a.event_session_id AND e.event_id = a.event_id JOIN " + scope.Sessions +
                    " s ON s.event_session_id = e.event_session_id WHERE s.name = @sessionName AND e.package + '.' + e.name = @eventName;",
                    args, CancellationToken.None, 60);
                // Query<int> serves only to run the batch; its result is ignored.
                await IndexQueries.Query<int>(connString, SessionEventSql(sessionEvent, actions, azure), null, CancellationToken.None, 60);
                return null;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Saving event {0} of session {1}", sessionEvent.EventName, sessionEvent.SessionName);
                // Failures come back as the message instead of an exception, so the caller can
                // show the text.
                return ex.Message;
            }
        }

        /// <summary>
        /// The batch that drops the event from its session and adds it back with its actions and
        /// the predicate. The predicate is an expression of the event session DDL, which takes no
        /// parameters; names are quoted.
        /// </summary>
        internal static string SessionEventSql(ExEventsSessionEvent sessionEvent, IEnumerable<string> actions, bool azure)
        {
            // Quotes each part separated by dots: sqlserver.sql_text becomes
            // [sqlserver].[sql_text].
            string QuoteParts(string name) => string.Join(".", (name ?? "").Split('.').Select(Quote));
            var head = "ALTER EVENT SESSION " + Quote(sessionEvent.SessionName) + " ON " + Scope(azure).On;
            var eventName = QuoteParts(sessionEvent.EventName);
            var options = new List<string>();
            var actionList = actions?.ToList() ?? new List<string>();
            // Inside the event's parentheses, ACTION comes before WHERE.
            if (actionList.Count > 0) options.Add("ACTION (" + string.Join(", ", actionList.Select(QuoteParts)) + ")");
            // The predicate goes in as written, wrapped in parentheses. A blank predicate adds no
            // WHERE, so the event comes back with no filter.
            if (!string.IsNullOrWhiteSpace(sessionEvent.PredicateExpression)) options.Add("WHERE (" + sessionEvent.PredicateExpression + ")");
            // Example: session slow, event sqlserver.sql_batch_completed, action
            // sqlserver.sql_text and predicate duration>1000 give a DROP EVENT
            // [sqlserver].[sql_batch_completed] and then ADD EVENT
            // [sqlserver].[sql_batch_completed] (ACTION ([sqlserver].[sql_text]) WHERE
            // (duration>1000)), both on ALTER EVENT SESSION [slow] ON SERVER.
            return head + " DROP EVENT " + eventName + ";\n" +
                   head + " ADD EVENT " + eventName + (options.Count > 0 ? " (" + string.Join(" ", options) + ")" : "") + ";";
        }

        /// <summary>
        /// Sets the slow-query threshold of the session: (re)creates it with statement and batch
        /// completed events over that duration and a ring buffer, and starts it.
        /// </summary>
        public void SaveSessionDuration(ExEvents exEvents, string sessionName, long microseconds)
        {
            var connString = ConnectionOf(exEvents);
            // The work runs on the thread pool and the caller blocks until it ends. GetResult
            // rethrows any query failure on the caller's thread.
            Task.Run(async () =>
            {
                bool azure = await IsAzure(connString, CancellationToken.None);
                // The session name is a parameter only for the IF EXISTS lookup; the DDL
                // statements carry it quoted.
                await IndexQueries.Query<int>(connString, SlowQuerySessionSql(sessionName, microseconds, azure), new { sessionName }, CancellationToken.None, 60);
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The batch that (re)creates a slow-query session. The threshold is written into the DDL
        /// (event predicates take no parameters); it is a number, never text.
        /// </summary>
        internal static string SlowQuerySessionSql(string sessionName, long microseconds, bool azure)
        {
            var scope = Scope(azure);
            // The invariant culture writes the number with no group separators: 1000000 stays
            // 1000000.
            var threshold = microseconds.ToString(CultureInfo.InvariantCulture);
            // Only the user action differs by scope, username for Azure and nt_username otherwise.
            // ParseRingBuffer reads either one into NtUserName.
            var actions = azure
                ? "sqlserver.sql_text, sqlserver.plan_handle, sqlserver.database_name, sqlserver.client_app_name, sqlserver.username"
                : "sqlserver.sql_text, sqlserver.plan_handle, sqlserver.database_name, sqlserver.client_app_name, sqlserver.nt_username";
            // Example: 500000 microseconds gives WHERE
            // ([package0].[greater_than_uint64]([duration],(500000))), which keeps events over
            // half a second.
            var predicate = "WHERE ([package0].[greater_than_uint64]([duration],(" + threshold + ")))";
            var session = Quote(sessionName);
            // Dropping any session of the same name first lets the batch be run again. Events
            // reach the ring buffer within a second, sooner than Poll reads it. STARTUP_STATE is
            // set only at server scope, and the session is started at once.
            return "IF EXISTS (SELECT 1 FROM " + scope.Sessions + " WHERE name = @sessionName) DROP EVENT SESSION " + session + " ON " + scope.On + ";\n" +
                   "CREATE EVENT SESSION " + session + " ON " + scope.On + "\n" +
                   "ADD EVENT sqlserver.sp_statement_completed (ACTION (" + actions + ") " + predicate + "),\n" +
                   "ADD EVENT sqlserver.sql_batch_completed (ACTION (" + actions + ") " + predicate + ")\n" +
                   "ADD TARGET package0.ring_buffer (SET max_memory = 4096)\n" +
                   "WITH (MAX_DISPATCH_LATENCY = 1 SECONDS" + (azure ? "" : ", STARTUP_STATE = ON") + ");\n" +
                   "ALTER EVENT SESSION " + session + " ON " + scope.On + " STATE = START;";
        }

        /// <summary>
        /// Steps in order: return if already watched, choose the scope, make sure there is a ring
        /// buffer, start the session if stopped, register the watcher, mark the session connected,
        /// then poll.
        /// </summary>
        public async Task ConnectExEventSession(ExEvents exEvents, string sessionName)
        {
            if (exEvents == null) return;
            var key = Key(exEvents, sessionName);
            if (_watchers.ContainsKey(key)) return;
            var connString = ConnectionOf(exEvents);
            var watcher = new Watcher { ConnectionString = connString, IsAzure = await IsAzure(connString, CancellationToken.None) };
            var scope = Scope(watcher.IsAzure);

            // COUNT always gives one row, so First() gets it; a count above 0 means the definition
            // has a ring_buffer target.
            var hasRingBuffer = (await IndexQueries.Query<int>(connString,
                "SELECT COUNT(*) FROM " + scope.Targets + " t JOIN " + scope.Sessions + " s ON s.event_session_id = t.event_session_id " +
                "WHERE s.name = @sessionName AND t.name = 'ring_buffer';", new { sessionName }, CancellationToken.None, 60)).First() > 0;
            var isRunning = (await IndexQueries.Query<int>(connString,
                "SELECT COUNT(*) FROM " + scope.Running + " WHERE name = @sessionName;", new { sessionName }, CancellationToken.None, 60)).First() > 0;

            if (!hasRingBuffer)
            {
                // A running session is refused rather than altered; a stopped one gets a 4096 KB
                // ring buffer added.
                if (isRunning)
                    throw new InvalidOperationException("Session " + sessionName + " is running without a ring buffer target to read.");
                await IndexQueries.Query<int>(connString, "ALTER EVENT SESSION " + Quote(sessionName) + " ON " + scope.On +
                                                          " ADD TARGET package0.ring_buffer (SET max_memory = 4096);", null, CancellationToken.None, 60);
            }

            if (!isRunning)
            {
                await IndexQueries.Query<int>(connString, "ALTER EVENT SESSION " + Quote(sessionName) + " ON " + scope.On + " STATE = START;", null, CancellationToken.None, 60);
                // Only a session started here is marked, so disconnecting stops it again and
                // leaves alone sessions that were already running.
                watcher.StartedByUs = true;
            }

            // When another call registered the same key in the meantime, this one returns without
            // starting a second loop.
            if (!_watchers.TryAdd(key, watcher)) return;
            // The snapshot guards against the collection changing on another thread. IsConnected
            // has to be true before polling starts, because Receive drops the events of sessions
            // that are not connected.
            var session = exEvents.ExSessionsCollection.ToList().FirstOrDefault(s => s.Name == sessionName);
            if (session != null)
            {
                session.IsConnected = true;
                session.Status = "Connected";
            }

            // The task is not awaited; the loop ends through the watcher's token.
            _ = Task.Run(() => Poll(exEvents, sessionName, watcher));
        }

        public void DisConnectExEventSession(ExEvents exEvents, string sessionName)
        {
            // Removing the watcher first makes a repeated disconnect do nothing.
            if (exEvents == null || !_watchers.TryRemove(Key(exEvents, sessionName), out var watcher)) return;
            // Ends Poll's pending query or delay, and Poll then returns.
            watcher.Cancel.Cancel();
            if (!watcher.StartedByUs) return;
            var scope = Scope(watcher.IsAzure);
            // The IF EXISTS guard skips the stop when the session is already stopped.
            var sql = "IF EXISTS (SELECT 1 FROM " + scope.Running + " WHERE name = @sessionName) ALTER EVENT SESSION " + Quote(sessionName) +
                      " ON " + scope.On + " STATE = STOP;";
            // Called from the UI thread: the session is stopped in the background.
            Task.Run(async () =>
            {
                try
                {
                    await IndexQueries.Query<int>(watcher.ConnectionString, sql, new { sessionName }, CancellationToken.None, 60);
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Stopping event session {0}", sessionName);
                }
            });
        }

        private async Task Poll(ExEvents exEvents, string sessionName, Watcher watcher)
        {
            var scope = Scope(watcher.IsAzure);
            var sql = "SELECT CAST(t.target_data AS nvarchar(max)) FROM " + scope.RunningTargets + " t JOIN " + scope.Running +
                      " s ON s.address = t.event_session_address WHERE s.name = @sessionName AND t.target_name = 'ring_buffer';";
            // MinValue lets the first read pass every event already in the buffer.
            var since = DateTime.MinValue;
            var token = watcher.Cancel.Token;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // When there is no row, for example because the session is no longer running,
                    // the result is null and this round skips parsing.
                    var xml = (await IndexQueries.Query<string>(watcher.ConnectionString, sql, new { sessionName }, token, 60)).FirstOrDefault();
                    if (xml != null)
                    {
                        var events = ParseRingBuffer(xml, exEvents.ExEventsProducer?.Name, sessionName, since);
                        // Events are handed over on this background thread; each session queues
                        // them, and UpdateEventCollection moves them for display later.
                        foreach (var e in events) exEvents.OnExEventReceived(e);
                        // since moves only when events arrived. Example: events at 10:00:01 and
                        // 10:00:03 set since to 10:00:03, so the next read skips both.
                        if (events.Count > 0) since = events.Max(e => e.Timestamp);
                    }

                    await Task.Delay(PollInterval, token);
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Reading event session {0}", sessionName);
                    // This delay ignores the token, so a cancel that arrives during the wait is
                    // seen by the loop condition afterwards.
                    await Task.Delay(PollInterval, CancellationToken.None);
                }
            }
        }

        /// <summary>
        /// The events of a ring buffer target's XML that are later than <paramref name="since"/>,
        /// oldest first, with timestamps in local time.
        /// </summary>
        internal static List<ExEvent> ParseRingBuffer(string targetXml, string serverName, string sessionName, DateTime since)
        {
            var result = new List<ExEvent>();
            // Only event elements directly under the root are read. XML that cannot be parsed
            // throws, and Poll logs it and retries.
            foreach (var e in XDocument.Parse(targetXml).Root?.Elements("event") ?? Enumerable.Empty<XElement>())
            {
                // Timestamps are read as UTC and turned into local time, the same clock as the
                // since value Poll passes back in.
                var timestamp = DateTime.Parse((string)e.Attribute("timestamp"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).ToLocalTime();
                // Only events strictly later than since are kept: with since at 10:00:03, an event
                // at exactly 10:00:03 is dropped.
                if (timestamp <= since) continue;

                var fields = new List<KeyValuePair<string, string>>();
                // Data fields and actions both become name/value pairs, in document order.
                foreach (var item in e.Elements().Where(x => x.Name == "data" || x.Name == "action"))
                {
                    var value = item.Element("value");
                    // A value that has child elements keeps its inner XML as text, as plan XML
                    // needs; otherwise its plain text is used.
                    var text = value == null ? "" : value.HasElements ? string.Concat(value.Nodes()) : value.Value;
                    // When value is missing or empty, the sibling text element is used instead.
                    if (string.IsNullOrEmpty(text)) text = (string)item.Element("text") ?? "";
                    fields.Add(new KeyValuePair<string, string>((string)item.Attribute("name"), text));
                }

                // Returns the first non-empty value among the names, in the order given:
                // Field("batch_text", "statement", "sql_text") uses statement when batch_text is
                // absent. It returns null when none of them match.
                string Field(params string[] names) => names.Select(n => fields.FirstOrDefault(f => f.Key == n).Value).FirstOrDefault(v => !string.IsNullOrEmpty(v));

                var props = new StringBuilder();
                // Every field goes into the properties text, including names that occur more than
                // once.
                foreach (var f in fields) props.AppendLine(f.Key + ": " + f.Value);
                var planHandle = Field("plan_handle");
                // A handle without a prefix gets 0x: ABC becomes 0xABC, while one that already
                // starts with 0x or 0X is kept.
                if (!string.IsNullOrEmpty(planHandle) && !planHandle.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) planHandle = "0x" + planHandle;

                // Duration stays null when the field is missing or is not an integer.
                result.Add(new ExEvent
                {
                    ServerName = serverName,
                    SessionName = sessionName,
                    EventName = (string)e.Attribute("name"),
                    Timestamp = timestamp,
                    Duration = long.TryParse(Field("duration"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) ? d : (long?)null,
                    BatchText = Field("batch_text", "statement", "sql_text"),
                    DatabaseName = Field("database_name"),
                    NtUserName = Field("nt_username", "username"),
                    PlanHandle = planHandle,
                    PlanXml = Field("showplan_xml"),
                    PropertiesString = props.ToString()
                });
            }

            // Sorted oldest first, so events are delivered in time order and the newest comes
            // last.
            return result.OrderBy(x => x.Timestamp).ToList();
        }
    }
}
