/*
 * Tests run the alerting code end to end. Each test builds a model holding measured values, most
 * often a SQL Server object with only a CPU percentage set. It wraps that model in a TestAlerter
 * that stores its alert and trigger files under a temp folder of its own, then calls Refresh so
 * the triggers are checked against the model. Notifications go to listeners on the loopback
 * address: SmtpListener takes one mail, and HookListener records webhook, PagerDuty and Jira
 * requests as "path body" strings for the asserts. xUnit makes a new instance for each test, so
 * each test gets a fresh folder, which Dispose deletes. The Postgres and MySQL test needs live
 * servers named by QUATERO_ environment variables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Model;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.MySql.MySqlServer;
using priteZaCommon.Model.Pg.PgServer;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using Xunit;
using DefaultTraceEvent = priteZaCommon.DTO.Sql.DefaultTraceEvent;
using SessionRequest = priteZaCommon.DTO.Sql.SessionRequest;
using SqlFile = priteZaCommon.DTO.Sql.File;

namespace quateRo.Tests
{
    public class AlertsTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance keeps the files of one test out of every other test;
        /// Dispose checks that the folder exists before deleting it with everything in it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "alerts-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        /// <summary>
        /// Reads its notification settings the way the program's alerters do, from fields it sets.
        /// </summary>
        private class TestAlerter : AlerterVM
        {
            /// <summary>
            /// Null until a test sets them; RefreshAppSettings copies them into the base class's
            /// settings fields.
            /// </summary>
            public string SmtpServer, SmtpPort, SlackUrl, TeamsUrl, JiraUrl;

            /// <summary>
            /// InstanceName and DbModel are set after the base constructor runs; two alerters built
            /// on the same folder and name share stored state, which the snooze test relies on.
            /// </summary>
            public TestAlerter(string folder, XElement config, IAlertingModel model, InstanceType type = InstanceType.SqlServer, string name = "SRV1")
                : base(folder, type, config, "on.png", "off.png", false)
            {
                InstanceName = name;
                DbModel = model;
            }

            /// <summary>
            /// Fills the base class's SMTP, Slack, Teams and Jira fields from the fields above; the
            /// fixed project OPS and issue type Bug are what the Jira test looks for in the posted
            /// issue.
            /// </summary>
            protected override void RefreshAppSettings()
            {
                _sMTPServer = SmtpServer;
                _sMTPPort = SmtpPort;
                _emailFrom = "monitor@example.test";
                _slackWebHookUrl = SlackUrl;
                _teamsMajorUrl = TeamsUrl;
                _jiraServerUrl = JiraUrl;
                _jiraProject = "OPS";
                _jiraIssueType = "Bug";
                _jiraAutoComplete = true;
            }
        }

        /// <summary>
        /// Builds a model with only the ring-buffer CPU figure set; tests change that property
        /// between Refresh calls to move the CPU trigger over and under its thresholds. The
        /// overload below with the same name finds the trigger instead.
        /// </summary>
        private static SqlServer Cpu(double pc) => new SqlServer("SRV1", 5, "", "") { RingBufferCurrentSqlCpuPc = pc };

        /// <summary>
        /// PopulateTriggerList fills Triggers.ListTriggers with the built-in triggers, which the
        /// Cpu(alerter) lookup and the tests then search by name.
        /// </summary>
        private TestAlerter NewAlerter(IAlertingModel model, XElement config = null, InstanceType type = InstanceType.SqlServer, string name = "SRV1")
        {
            var alerter = new TestAlerter(_folder, config, model, type, name);
            alerter.PopulateTriggerList();
            return alerter;
        }

        /// <summary>
        /// Single throws when no trigger, or more than one, has this name, so a renamed built-in
        /// trigger fails the test here.
        /// </summary>
        private static Trigger Cpu(AlerterVM alerter) => alerter.Triggers.ListTriggers.Single(x => x.Name == "Instance Cpu %");

        /// <summary>
        /// Follows one alert through its life: Open while CPU is over the threshold, UnCleared once
        /// it drops, and Cleared after the user clears it.
        /// </summary>
        [Fact]
        public async Task TriggerRaisesAlertOverItsThresholdEndsItUnderAndUserClearsIt()
        {
            var model = Cpu(95);
            var alerter = NewAlerter(model);

            await alerter.Refresh(true);
            var alert = alerter.Alerts.CurrentDisplayedAlerts.Single();
            Assert.Equal("Major", alert.Priority);
            Assert.Equal("95", alert.DetectedValue);
            Assert.Equal(AlertStatus.Open, alert.Status);

            model.RingBufferCurrentSqlCpuPc = 10;
            await alerter.Refresh(true);
            Assert.Empty(alerter.Alerts.CurrentDisplayedAlerts);
            // The alert object kept from the first refresh is updated in place: it leaves the
            // displayed list but stays UnCleared, with a stop time set.
            Assert.Equal(AlertStatus.UnCleared, alert.Status);
            Assert.NotNull(alert.StoppedTime);
            Assert.Contains("Instance Cpu %", File.ReadAllText(Path.Combine(_folder, AlertsDbFile.FileName)));
            // Reading the local history from an hour back gives that same instance, not an equal
            // copy, as Assert.Same checks.
            await alerter.GetAlertsHistoryFromLocal(DateTime.Now.AddHours(-1), null);
            Assert.Same(alert, alerter.Alerts.ListAlertHistory.Single());
            alerter.UpdateUiLists();
            Assert.Single(alerter.UnclearedAlertsCollection);

            alerter.ClearAllAlerts();
            Assert.Equal(AlertStatus.Cleared, alert.Status);
            Assert.Empty(alerter.UnclearedAlertsCollection);

            // With the minor threshold raised to 85, a CPU of 80 is under every threshold of this
            // trigger, so this refresh raises nothing.
            var quiet = NewAlerter(Cpu(80));
            Cpu(quiet).MinorThreshold = 85;
            await quiet.Refresh(true);
            Assert.Empty(quiet.Alerts.CurrentDisplayedAlerts);
        }

        [Fact]
        public async Task NoAlertInsideMaintenanceWindowOrWhileSnoozedUntilEitherEnds()
        {
            // The daily window starts 30 minutes ago and lasts 2 hours, so the current time falls
            // inside it; at 14:10, for example, the start is "13:40" and the window runs to 15:40.
            var start = DateTime.Now.AddMinutes(-30).ToString("HH:mm");
            var config = new XElement("Server", new XAttribute("MaintWindowDailyStartTime", start), new XAttribute("MaintWindowDailyDurationHours", "2"));
            var inWindow = NewAlerter(Cpu(99), config);
            await inWindow.Refresh(true);
            Assert.Empty(inWindow.Alerts.CurrentDisplayedAlerts);

            // The server's options change the window object it shares with its alerter.
            var windows = new MaintenanceWindows { DailyStartTime = start, DailyDurationHours = 2 };
            // Once MaintenanceWindows is assigned, changes to the same object reach the next
            // Refresh without assigning it again.
            inWindow.MaintenanceWindows = windows;
            await inWindow.Refresh(true);
            Assert.Empty(inWindow.Alerts.CurrentDisplayedAlerts);
            // A duration of 0 leaves no window at all, so the CPU of 99 raises its alert.
            windows.DailyDurationHours = 0;
            await inWindow.Refresh(true);
            Assert.Single(inWindow.Alerts.CurrentDisplayedAlerts);

            var snoozed = NewAlerter(Cpu(99), name: "SRV2");
            // While snoozed, the refresh raises nothing. A second alerter with the same name then
            // reports IsSnoozed, so the snooze is kept beyond the first alerter object, and
            // Snooze(0) ends it.
            snoozed.Snooze(4);
            await snoozed.Refresh(true);
            Assert.Empty(snoozed.Alerts.CurrentDisplayedAlerts);
            var restarted = NewAlerter(Cpu(99), name: "SRV2");
            Assert.True(restarted.IsSnoozed);
            restarted.Snooze(0);
            await restarted.Refresh(true);
            Assert.Single(restarted.Alerts.CurrentDisplayedAlerts);
        }

        [Fact]
        public async Task ReoccurringAlertIsNotRaisedAgainWithinTheInterval()
        {
            var model = Cpu(99);
            var alerter = NewAlerter(model);
            // With Frequency 60, the alert that ended at the second refresh is not raised again at
            // the third, although CPU is back at 99, and history still holds one alert; setting
            // Frequency to 0 lets the next refresh raise a second one.
            Cpu(alerter).Frequency = 60;

            await alerter.Refresh(true);
            model.RingBufferCurrentSqlCpuPc = 1;
            await alerter.Refresh(true);
            model.RingBufferCurrentSqlCpuPc = 99;
            await alerter.Refresh(true);
            Assert.Empty(alerter.Alerts.CurrentDisplayedAlerts);
            Assert.Single(alerter.Alerts.ListAlertHistory);

            Cpu(alerter).Frequency = 0;
            await alerter.Refresh(true);
            Assert.Single(alerter.Alerts.CurrentDisplayedAlerts);
            Assert.Equal(2, alerter.Alerts.ListAlertHistory.Count);
        }

        /// <summary>
        /// Writes through the alerter's TriggerDb and through a TriggerManager on the same folder,
        /// then reads back through a separate TriggerDbFileLite opened on the trigger file's path,
        /// so each value must have reached that file.
        /// </summary>
        [Fact]
        public async Task TriggersRecipientsAndServerGroupsRoundTripThroughTheTriggerFile()
        {
            var alerter = NewAlerter(Cpu(0));
            var custom = new Trigger { Name = "Queue", Category = TriggerCategory.Custom, SqlQuery = "SELECT 1", CustomQueryType = CustomAlertQueryType.Boolean };
            custom.MajorRecipients.Add(new Recipient { Id = 3, Email = "dba@example.test" });
            alerter.TriggerDb.WriteTrigger("SRV1", InstanceType.SqlServer, custom);
            alerter.TriggerDb.WriteDbFilter("SRV1", InstanceType.SqlServer, "tempdb");

            var manager = new TriggerManager(_folder);
            manager.AddRecipient(new Recipient { Email = "ops@example.test" });
            // AddRecipientGroupAsync returns the new group's id, which is used to add the only
            // recipient as its member.
            var groupId = await manager.AddRecipientGroupAsync(new RecipientGroup { Name = "Ops" });
            manager.AddRecipientGroupMember(new RecipientGroup { Id = groupId }, (await manager.GetRecipients()).Single());
            await manager.AddServerGroupInstance(new ServerGroupInstance { groupname = "Production", instancename = "SRV1" });

            var file = new TriggerDbFileLite(Path.Combine(_folder, TriggerDbFile.FileName));
            var stored = (await file.GetTriggers("SRV1", InstanceType.SqlServer)).Single(x => x.Name == "Queue");
            Assert.Equal(CustomAlertQueryType.Boolean, stored.CustomQueryType);
            Assert.Equal("dba@example.test", stored.MajorRecipients.Single().Email);
            // SRV1 is listed once, although both a trigger and a database filter were written for
            // it.
            Assert.Equal(new List<string> { "SRV1" }, await file.GetInstances(InstanceType.SqlServer));
            Assert.Equal("ops@example.test", (await file.GetRecipientGroups()).Single().Members.Single().Email);
            Assert.Equal(new List<string> { "tempdb" }, await alerter.TriggerDb.GetDbFilters("SRV1", InstanceType.SqlServer));

            Assert.Equal("Production", await manager.GetServerGroupName("SRV1"));
            // Adding the instance to a second group makes GetServerGroupName return the newer
            // group, while both groups remain, as the count of two shows.
            await manager.AddServerGroupInstance(new ServerGroupInstance { groupname = "Test", instancename = "SRV1" });
            Assert.Equal("Test", await manager.GetServerGroupName("SRV1"));
            Assert.Equal(2, (await manager.GetServerGroups()).Count);
        }

        [Fact]
        public async Task NewAlertIsSentByEmailAndToSlackAndTeams()
        {
            var smtp = new SmtpListener();
            var hooks = new HookListener();
            var model = Cpu(97);
            var alerter = NewAlerter(model);
            // Mail goes to SmtpListener on the loopback address at the port the system chose for
            // it.
            alerter.SmtpServer = "127.0.0.1";
            alerter.SmtpPort = smtp.Port.ToString();
            alerter.SlackUrl = hooks.Url + "slack";
            alerter.TeamsUrl = hooks.Url + "teams";
            var cpu = Cpu(alerter);
            cpu.SendEmail = true;
            cpu.SendSlack = true;
            cpu.MajorRecipients.Add(new Recipient { Id = 1, Email = "dba@example.test" });

            await alerter.Refresh(true);
            // The second refresh adds no further posts: Bodies ends with exactly one Slack body
            // and one Teams body.
            await alerter.Refresh(true);

            // Awaits the SMTP conversation, which ends when the client sends QUIT or closes the
            // connection; it holds the RCPT TO line and the message lines.
            var mail = await smtp.Message;
            Assert.Contains("RCPT TO:<dba@example.test>", mail);
            Assert.Contains("Instance Cpu %", mail);
            Assert.Equal(2, hooks.Bodies.Count);
            Assert.Contains(hooks.Bodies, x => x.StartsWith("/slack ") && x.Contains("Major alert: Instance Cpu % on SRV1"));
            Assert.Contains(hooks.Bodies, x => x.StartsWith("/teams ") && x.Contains("\"@type\":\"MessageCard\""));
            hooks.Stop();
        }

        [Fact]
        public async Task PagerDutyEventIsPostedAndARefusedHookThrows()
        {
            var hooks = new HookListener();
            // The events URL is the listener's, so the posted PagerDuty body can be checked for
            // its routing key and trigger action.
            await AlertSender.SendPagerDuty("key1", "CPU high", "SRV1", "critical", "SRV1/cpu", hooks.Url + "pd");
            Assert.Contains("\"routing_key\":\"key1\"", hooks.Bodies.Single());
            Assert.Contains("\"event_action\":\"trigger\"", hooks.Bodies.Single());

            // From here every request gets status 500, and PostSlack lets the HttpRequestException
            // out to the caller.
            hooks.Status = 500;
            await Assert.ThrowsAsync<HttpRequestException>(() => AlertSender.PostSlack(hooks.Url + "slack", null, null, "x"));
            hooks.Stop();
        }

        [Fact]
        public async Task BuiltInRulesMeasureTheModelOfEachServerType()
        {
            // Each value is set to cross the threshold of one built-in rule, and the error log
            // rows below feed the two rules that read the log.
            var sql = new SqlServer("SRV1", 5, "", "")
            {
                BufferCacheHitRatio = 80, PlanCacheHitRatio = 60, BufferPageLifeExpectancy = 250, SystemMemoryStateDesc = "Available physical memory is low",
                IsHadrEnabled = "1", HadrManagerStatus = "2", FailedJobs = new List<string> { "Backup failed at 2024-01-01 02:00:00" },
                DefaultTraceEvents = new List<DefaultTraceEvent> { new DefaultTraceEvent { EventName = "Sort Warnings" }, new DefaultTraceEvent { EventName = "Log File Auto Grow" } }
            };
            sql.Requests.Add(new SessionRequest { SessionId = 60, TotalElapsedTime = 700000, Query = "select 1" });
            sql.BlockedRequests.Add(new SessionRequest { SessionId = 61, BlockingSpid = "60" });
            sql.Files.Add(new SqlFile { TypeDesc = "LOG", AvgWriteStallMs = 30, IoWriteStallCurrent = 5 });
            sql.Files.Add(new SqlFile { TypeDesc = "ROWS", AvgWriteStallMs = 10, IoWriteStallCurrent = 150 });
            sql.LogicalDriveCounters.Add(new DriveCounters { DriveName = "C:", PcFreeSpace = 3 });
            var errorLog = new System.Data.DataTable();
            errorLog.Columns.Add("LogDate", typeof(DateTime));
            errorLog.Columns.Add("ProcessInfo");
            errorLog.Columns.Add("Text");
            errorLog.Rows.Add(DateTime.Now, "spid60", "Error: 824, Severity: 24, State: 2.");
            errorLog.Rows.Add(DateTime.Now, "spid61", "There is insufficient system memory in resource pool 'default' to run this query.");

            var engine = new AlertEngine(null);
            // Lists, in the order CreateDefaultTriggers yields them, the names of the default
            // triggers whose TestAlert returns true for the given priority. The asserts compare
            // whole arrays, so the order matters.
            async Task<List<string>> Fired(InstanceType type, string priority, IAlertingModel model, System.Data.DataTable log = null)
            {
                var names = new List<string>();
                foreach (var t in AlertEngine.CreateDefaultTriggers(type))
                {
                    if (await engine.TestAlert(t, priority, model, log))
                    {
                        names.Add(t.Name);
                    }
                }
                return names;
            }

            Assert.Equal(new[] { "IO Error", "Insufficient System Memory", "Long Running Queries", "Free Disk Space", "Average Log Write Time",
                "Data File Write Time", "Buffer Hit Ratio", "Plan Hit Ratio", "OS Memory State", "Always On Failed To Start", "Failed Job",
                "Sort Warnings", "File Auto Growths" }, await Fired(InstanceType.SqlServer, "Major", sql, errorLog));
            // GetLastDetail gives the detail from the latest test of the named trigger; after the
            // Major pass it begins with the long-running session 60.
            Assert.StartsWith("Session: 60\n", engine.GetLastDetail("Long Running Queries"));
            // Blocking Processes and Page Life Expectancy are missing from the Major list and fire
            // only in the Minor pass.
            Assert.Contains("Blocking Processes", await Fired(InstanceType.SqlServer, "Minor", sql));
            Assert.Equal("Session: 61\nIs Blocked By Session 60", engine.GetLastDetail("Blocking Processes"));
            Assert.Contains("Page Life Expectancy", await Fired(InstanceType.SqlServer, "Minor", sql));

            var azure = new AzureDb("srv1/sales", new AzureServer { Name = "srv1" }, true)
            {
                DbAvgCpuPc = 95, DbAvgDataIoPc = 10, DbAvgLogIoPc = 92, DbAvgMemoryPc = 97, DbMaxSessionsPc = 80, BufferHitRatio = 85, PlanHitRatio = 75
            };
            azure.Requests.Add(new SessionRequest { SessionId = 70, TotalElapsedTime = 400000, Query = "select 2" });
            azure.Requests.Add(new SessionRequest { SessionId = 12, TotalElapsedTime = 9000000 });
            azure.BlockedRequests.Add(new SessionRequest { SessionId = 71, BlockingSpid = "70" });
            // Data IO at 10 fires at no priority, and Maximum Connections and Plan Hit Ratio fire
            // only at Minor.
            Assert.Equal(new[] { "Cpu %", "Write Log %", "Memory %", "Buffer Hit Ratio" }, await Fired(InstanceType.AzureSql, "Major", azure));
            Assert.Equal(new[] { "Cpu %", "Write Log %", "Memory %", "Maximum Connections", "Buffer Hit Ratio", "Plan Hit Ratio", "Long Running Queries",
                "Blocking Processes" }, await Fired(InstanceType.AzureSql, "Minor", azure));
            // The detail begins with session 70, although session 12 has the larger elapsed time.
            Assert.StartsWith("Session: 70\n", engine.GetLastDetail("Long Running Queries"));
        }

        [Fact]
        public async Task PostgresAndMySqlServersRaiseStoreShowAndSendTheirAlerts()
        {
            var hooks = new HookListener();
            var pg = new PgServer(Env("PG_HOST") + ":" + Env("PG_PORT"), 2, Env("PG_USER"), Env("PG_PASSWORD"));
            // A session of the test's own is open while RefreshData reads the server's figures.
            using (var session = new Npgsql.NpgsqlConnection(pg.ConnectionString))
            {
                session.Open();
                await pg.RefreshData();
            }
            var pgAlerter = NewAlerter(pg, type: InstanceType.Postgres, name: "PG1");
            pgAlerter.SlackUrl = hooks.Url + "slack";
            var connections = pgAlerter.Triggers.ListTriggers.Single(x => x.Name == "Maximum Connections");
            // With the major threshold at 0, the connection figure read while a session was open
            // raises the alert.
            connections.MajorThreshold = 0;
            connections.SendSlack = true;
            // A custom numeric trigger runs SELECT 42 on the server; 42 is over the major
            // threshold of 41, so the alert's DetectedValue is "42".
            pgAlerter.Triggers.ListTriggers.Add(new Trigger { Name = "Answer", Category = TriggerCategory.Custom, Enabled = true,
                CustomQueryType = CustomAlertQueryType.Numeric, SqlQuery = "SELECT 42", ThresholdUsed = true, MajorThreshold = 41, MinorThreshold = 10 });
            await pgAlerter.Refresh(true);
            Assert.Contains(pgAlerter.Alerts.CurrentDisplayedAlerts, x => x.Name == "Maximum Connections");
            Assert.Equal("42", pgAlerter.Alerts.CurrentDisplayedAlerts.Single(x => x.Name == "Answer").DetectedValue);
            pgAlerter.UpdateUiLists();
            Assert.Contains(pgAlerter.CurrentDisplayedAlertsCollection, x => x.Name == "Answer");
            Assert.Contains("Answer", File.ReadAllText(Path.Combine(_folder, AlertsDbFile.FileName)));
            Assert.Contains(hooks.Bodies, x => x.StartsWith("/slack ") && x.Contains("Maximum Connections on PG1"));
            hooks.Stop();

            var my = new MySqlServer(Env("MYSQL_HOST") + ":" + Env("MYSQL_PORT"), 2, Env("MYSQL_USER"), Env("MYSQL_PASSWORD"));
            using (var session = new MySqlConnector.MySqlConnection(my.ConnectionString))
            {
                session.Open();
                // The SLEEP runs on the open connection while RefreshData is called 1.5 seconds
                // in, so the query is still running when the figures are read; it is awaited
                // before the using block closes the connection.
                var sleeping = new MySqlConnector.MySqlCommand("SELECT SLEEP(3)", session).ExecuteScalarAsync();
                await Task.Delay(1500);
                await my.RefreshData();
                await sleeping;
            }
            var myAlerter = NewAlerter(my, type: InstanceType.MySql, name: "MY1");
            // Lowered so that the sleeping query counts as long running; its alert description
            // lists the session.
            myAlerter.Triggers.ListTriggers.Single(x => x.Name == "Long Running Queries").MajorThreshold = 0.5;
            await myAlerter.Refresh(true);
            Assert.Contains("\nSession: ", myAlerter.Alerts.CurrentDisplayedAlerts.Single(x => x.Name == "Long Running Queries").Description);
        }

        [Fact]
        public async Task PresetsAndCopiedConfigurationReachTheirAlerters()
        {
            var target = NewAlerter(Cpu(0), name: "SRV2");
            var source = NewAlerter(Cpu(0));
            // The Development preset leaves every trigger without a minor threshold.
            await source.CopyLocalConfigFromServer(AlertEngine.PresetDevelopment);
            Assert.All(source.Triggers.ListTriggers, x => Assert.Null(x.MinorThreshold));

            Cpu(source).MajorThreshold = 50;
            // The target is picked by name from the array. Changing the target afterwards leaves
            // the source at 50, so the triggers were copied, not shared.
            await source.CopyLocalConfigToServers(new List<string> { "SRV2" }, new AlerterVM[] { source, target });
            Assert.Equal(50, Cpu(target).MajorThreshold);
            Cpu(target).MajorThreshold = 60;
            Assert.Equal(50, Cpu(source).MajorThreshold);

            await target.CopyLocalConfigFromServer(AlertEngine.PresetProduction);
            Assert.True(target.Triggers.ListTriggers.Single(x => x.Name == "Failed Job").Enabled);
        }

        [Fact]
        public async Task RaisedAlertOpensAJiraIssueWhichIsDoneWhenTheAlertEnds()
        {
            // Reply maps "METHOD path" to canned Jira JSON: creating an issue returns key OPS-7,
            // and the transitions list offers id 31 named Done.
            var jira = new HookListener
            {
                Reply = r => r == "POST /rest/api/2/issue" ? "{\"id\":\"1\",\"key\":\"OPS-7\"}"
                    : r == "GET /rest/api/2/issue/OPS-7" ? "{\"key\":\"OPS-7\",\"fields\":{}}"
                    : r == "GET /rest/api/2/issue/OPS-7/transitions" ? "{\"transitions\":[{\"id\":\"11\",\"name\":\"In Progress\"},{\"id\":\"31\",\"name\":\"Done\"}]}" : ""
            };
            var model = Cpu(97);
            var alerter = NewAlerter(model);
            alerter.JiraUrl = jira.Url;
            await alerter.Refresh(true);
            var alert = alerter.Alerts.CurrentDisplayedAlerts.Single();
            // The alert's JiraUrl is the server URL plus "browse/" and the key returned for the
            // created issue.
            Assert.Equal(jira.Url + "browse/OPS-7", alert.JiraUrl);
            Assert.Contains(jira.Bodies, x => x.StartsWith("/rest/api/2/issue ") && x.Contains("\"key\":\"OPS\"") && x.Contains("\"name\":\"Bug\""));
            Assert.Contains("OPS-7", File.ReadAllText(Path.Combine(_folder, AlertsDbFile.FileName)));

            model.RingBufferCurrentSqlCpuPc = 5;
            await alerter.Refresh(true);
            // When CPU drops, the alert ends and the alerter posts transition 31, the one named
            // Done in the list the listener returned.
            Assert.Contains(jira.Bodies, x => x == "/rest/api/2/issue/OPS-7/transitions {\"transition\":{\"id\":\"31\"}}");
            jira.Stop();
        }

        /// <summary>
        /// Fails the test with a message when a QUATERO_ variable is missing or empty, so a server
        /// connection is never tried with blank values.
        /// </summary>
        private static string Env(string name)
        {
            var v = Environment.GetEnvironmentVariable("QUATERO_" + name);
            Assert.False(string.IsNullOrEmpty(v), $"QUATERO_{name} is not set: start the servers with .ci/databases.sh");
            return v;
        }

        /// <summary>
        /// Binding port 0 makes the system pick a free port, which is read and then released so
        /// HttpListener can bind it.
        /// </summary>
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Takes one message over SMTP and returns the whole conversation from the client.
        /// </summary>
        private class SmtpListener
        {
            /// <summary>
            /// Port 0 lets the system choose the port, which the constructor reads into Port after
            /// Start.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            public int Port { get; }
            public Task<string> Message { get; }

            public SmtpListener()
            {
                _listener.Start();
                Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                // Serve starts right away on a background task, so the client can connect at any
                // time; Message completes when that conversation ends.
                Message = Task.Run(Serve);
            }

            private async Task<string> Serve()
            {
                using (var client = await _listener.AcceptTcpClientAsync())
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream, Encoding.ASCII))
                using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
                {
                    var log = new StringBuilder();
                    // The 220 greeting goes first, because an SMTP client waits for it before
                    // sending any command.
                    await writer.WriteLineAsync("220 test");
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        log.AppendLine(line);
                        // After DATA, the lines up to a lone "." are the message, and the log
                        // keeps them, which is how a test finds the trigger name in the mail.
                        if (line.StartsWith("DATA"))
                        {
                            await writer.WriteLineAsync("354 go on");
                            while ((line = await reader.ReadLineAsync()) != null && line != ".")
                            {
                                log.AppendLine(line);
                            }
                            await writer.WriteLineAsync("250 queued");
                        }
                        else if (line.StartsWith("QUIT"))
                        {
                            await writer.WriteLineAsync("221 bye");
                            break;
                        }
                        else
                        {
                            // Every other command, such as EHLO, MAIL FROM and RCPT TO, is
                            // answered 250 so that the client carries on.
                            await writer.WriteLineAsync("250 ok");
                        }
                    }
                    // The listener stops after one conversation, so a second mail connection is
                    // refused.
                    _listener.Stop();
                    return log.ToString();
                }
            }
        }

        /// <summary>
        /// Answers every POST with Status and keeps "path body" of each.
        /// </summary>
        private class HookListener
        {
            private readonly HttpListener _listener = new HttpListener();
            public string Url { get; }
            public int Status { get; set; } = 200;
            /// <summary>The answer to "METHOD path", if any.</summary>
            public Func<string, string> Reply { get; set; }
            public List<string> Bodies { get; } = new List<string>();

            public HookListener()
            {
                // HttpListener needs the prefix to end in "/"; tests add a path to this URL, such
                // as "slack".
                Url = $"http://127.0.0.1:{FreePort()}/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                // Serve runs on a background task that is not awaited; it loops until Stop is
                // called.
                Task.Run(Serve);
            }

            private async Task Serve()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        // GetContextAsync throws once the listener is stopped, and that ends the
                        // loop.
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        var body = await reader.ReadToEndAsync();
                        // Bodies is filled from the background task, so each add is done under a
                        // lock on the list.
                        lock (Bodies)
                        {
                            // Records the path, without any query, plus a space and the body, such
                            // as "/slack {...}".
                            Bodies.Add(context.Request.Url.AbsolutePath + " " + body);
                        }
                    }
                    // The status must be set before anything is written to the response stream.
                    context.Response.StatusCode = Status;
                    // The key is the method and path, such as "POST /rest/api/2/issue"; a null or
                    // empty reply sends an empty body.
                    var reply = Reply?.Invoke(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
                    if (!string.IsNullOrEmpty(reply))
                    {
                        var bytes = Encoding.UTF8.GetBytes(reply);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    context.Response.Close();
                }
            }

            /// <summary>
            /// Stopping the listener makes the pending GetContextAsync throw, so Serve returns.
            /// </summary>
            public void Stop()
            {
                _listener.Stop();
            }
        }
    }
}
