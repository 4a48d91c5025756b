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
using priteZaCommon.Vm;
using Xunit;

namespace quateRo.Tests
{
    public class AlertsTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "alerts-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private class CpuModel : IAlertingModel
        {
            public bool ExecuteEveryMinuteQueries { get; set; } = true;
            public List<Alert> CurrentlyDisplayedAlerts { get; set; }
            public int? RingBufferCurrentSqlCpuPc { get; set; }
        }

        /// <summary>
        /// Reads its notification settings the way the program's alerters do, from fields it sets.
        /// </summary>
        private class TestAlerter : AlerterVM
        {
            public string SmtpServer, SmtpPort, SlackUrl, TeamsUrl;

            public TestAlerter(string folder, XElement config, CpuModel model)
                : base(folder, InstanceType.SqlServer, config, "on.png", "off.png", false)
            {
                InstanceName = "SRV1";
                DbModel = model;
            }

            protected override void RefreshAppSettings()
            {
                _sMTPServer = SmtpServer;
                _sMTPPort = SmtpPort;
                _emailFrom = "monitor@example.test";
                _slackWebHookUrl = SlackUrl;
                _teamsMajorUrl = TeamsUrl;
            }
        }

        private TestAlerter NewAlerter(CpuModel model, XElement config = null)
        {
            var alerter = new TestAlerter(_folder, config, model);
            alerter.PopulateTriggerList();
            return alerter;
        }

        private static Trigger Cpu(AlerterVM alerter) => alerter.Triggers.ListTriggers.Single(x => x.Name == "Instance Cpu %");

        [Fact]
        public async Task TriggerRaisesAlertOverItsThresholdEndsItUnderAndUserClearsIt()
        {
            var model = new CpuModel { RingBufferCurrentSqlCpuPc = 95 };
            var alerter = NewAlerter(model);

            await alerter.Refresh(true);
            var alert = alerter.Alerts.CurrentDisplayedAlerts.Single();
            Assert.Equal("Major", alert.Priority);
            Assert.Equal("95", alert.DetectedValue);
            Assert.Equal(AlertStatus.Open, alert.Status);

            model.RingBufferCurrentSqlCpuPc = 10;
            await alerter.Refresh(true);
            Assert.Empty(alerter.Alerts.CurrentDisplayedAlerts);
            Assert.Equal(AlertStatus.UnCleared, alert.Status);
            Assert.NotNull(alert.StoppedTime);
            Assert.Contains("Instance Cpu %", File.ReadAllText(Path.Combine(_folder, AlertsDbFile.FileName)));
            await alerter.GetAlertsHistoryFromLocal(DateTime.Now.AddHours(-1), null);
            Assert.Same(alert, alerter.Alerts.ListAlertHistory.Single());
            alerter.UpdateUiLists();
            Assert.Single(alerter.UnclearedAlertsCollection);

            alerter.ClearAllAlerts();
            Assert.Equal(AlertStatus.Cleared, alert.Status);
            Assert.Empty(alerter.UnclearedAlertsCollection);

            var quiet = NewAlerter(new CpuModel { RingBufferCurrentSqlCpuPc = 80 });
            Cpu(quiet).MinorThreshold = 85;
            await quiet.Refresh(true);
            Assert.Empty(quiet.Alerts.CurrentDisplayedAlerts);
        }

        [Fact]
        public async Task NoAlertInsideMaintenanceWindowOrWhileSnoozed()
        {
            var config = new XElement("Server",
                new XAttribute("MaintWindowDailyStartTime", DateTime.Now.AddMinutes(-30).ToString("HH:mm")),
                new XAttribute("MaintWindowDailyDurationHours", "2"));
            var inWindow = NewAlerter(new CpuModel { RingBufferCurrentSqlCpuPc = 99 }, config);
            await inWindow.Refresh(true);
            Assert.Empty(inWindow.Alerts.CurrentDisplayedAlerts);

            var snoozed = NewAlerter(new CpuModel { RingBufferCurrentSqlCpuPc = 99 });
            snoozed.SetSnoozeEndTime(DateTime.Now.AddHours(1).ToString("yyyyMMddHHmmss"));
            await snoozed.Refresh(true);
            Assert.Empty(snoozed.Alerts.CurrentDisplayedAlerts);
        }

        [Fact]
        public async Task ReoccurringAlertIsNotRaisedAgainWithinTheInterval()
        {
            var model = new CpuModel { RingBufferCurrentSqlCpuPc = 99 };
            var alerter = NewAlerter(model);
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

        [Fact]
        public async Task TriggersRecipientsAndServerGroupsRoundTripThroughTheTriggerFile()
        {
            var alerter = NewAlerter(new CpuModel());
            var custom = new Trigger { Name = "Queue", Category = TriggerCategory.Custom, SqlQuery = "SELECT 1", CustomQueryType = CustomAlertQueryType.Boolean };
            custom.MajorRecipients.Add(new Recipient { Id = 3, Email = "dba@example.test" });
            alerter.TriggerDb.WriteTrigger("SRV1", InstanceType.SqlServer, custom);
            alerter.TriggerDb.WriteDbFilter("SRV1", InstanceType.SqlServer, "tempdb");

            var manager = new TriggerManager(_folder);
            manager.AddRecipient(new Recipient { Email = "ops@example.test" });
            var groupId = await manager.AddRecipientGroupAsync(new RecipientGroup { Name = "Ops" });
            manager.AddRecipientGroupMember(new RecipientGroup { Id = groupId }, (await manager.GetRecipients()).Single());
            await manager.AddServerGroupInstance(new ServerGroupInstance { groupname = "Production", instancename = "SRV1" });

            var file = new TriggerDbFileLite(Path.Combine(_folder, TriggerDbFile.FileName));
            var stored = (await file.GetTriggers("SRV1", InstanceType.SqlServer)).Single(x => x.Name == "Queue");
            Assert.Equal(CustomAlertQueryType.Boolean, stored.CustomQueryType);
            Assert.Equal("dba@example.test", stored.MajorRecipients.Single().Email);
            Assert.Equal(new List<string> { "SRV1" }, await file.GetInstances(InstanceType.SqlServer));
            Assert.Equal("ops@example.test", (await file.GetRecipientGroups()).Single().Members.Single().Email);
            Assert.Equal(new List<string> { "tempdb" }, await alerter.TriggerDb.GetDbFilters("SRV1", InstanceType.SqlServer));

            Assert.Equal("Production", await manager.GetServerGroupName("SRV1"));
            await manager.AddServerGroupInstance(new ServerGroupInstance { groupname = "Test", instancename = "SRV1" });
            Assert.Equal("Test", await manager.GetServerGroupName("SRV1"));
            Assert.Equal(2, (await manager.GetServerGroups()).Count);
        }

        [Fact]
        public async Task NewAlertIsSentByEmailAndToSlackAndTeams()
        {
            var smtp = new SmtpListener();
            var hooks = new HookListener();
            var model = new CpuModel { RingBufferCurrentSqlCpuPc = 97 };
            var alerter = NewAlerter(model);
            alerter.SmtpServer = "127.0.0.1";
            alerter.SmtpPort = smtp.Port.ToString();
            alerter.SlackUrl = hooks.Url + "slack";
            alerter.TeamsUrl = hooks.Url + "teams";
            var cpu = Cpu(alerter);
            cpu.SendEmail = true;
            cpu.SendSlack = true;
            cpu.MajorRecipients.Add(new Recipient { Id = 1, Email = "dba@example.test" });

            await alerter.Refresh(true);
            await alerter.Refresh(true);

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
            await AlertSender.SendPagerDuty("key1", "CPU high", "SRV1", "critical", "SRV1/cpu", hooks.Url + "pd");
            Assert.Contains("\"routing_key\":\"key1\"", hooks.Bodies.Single());
            Assert.Contains("\"event_action\":\"trigger\"", hooks.Bodies.Single());

            hooks.Status = 500;
            await Assert.ThrowsAsync<HttpRequestException>(() => AlertSender.PostSlack(hooks.Url + "slack", null, null, "x"));
            hooks.Stop();
        }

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
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            public int Port { get; }
            public Task<string> Message { get; }

            public SmtpListener()
            {
                _listener.Start();
                Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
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
                    await writer.WriteLineAsync("220 test");
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        log.AppendLine(line);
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
                            await writer.WriteLineAsync("250 ok");
                        }
                    }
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
            public List<string> Bodies { get; } = new List<string>();

            public HookListener()
            {
                Url = $"http://127.0.0.1:{FreePort()}/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                Task.Run(Serve);
            }

            private async Task Serve()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        var body = await reader.ReadToEndAsync();
                        lock (Bodies)
                        {
                            Bodies.Add(context.Request.Url.AbsolutePath + " " + body);
                        }
                    }
                    context.Response.StatusCode = Status;
                    context.Response.Close();
                }
            }

            public void Stop()
            {
                _listener.Stop();
            }
        }
    }
}
