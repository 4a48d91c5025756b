/*
 * Drives four page lists from hand-built inputs and checks what each keeps. The Azure test applies
 * two service snapshots to a database after its view model exists and reads the throttling series.
 * The AlwaysOn, agent job and backup tests fill collections directly, call the list or refresh
 * method, and check which entries survive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm.Azure;
using quateRo.Model.Sql;
using Xunit;

namespace quateRo.Tests
{
    /// <summary>Lists that feed their pages: Azure throttling, AlwaysOn group databases, active job steps, last backup.</summary>
    public class PageListsTests
    {
        [Fact]
        public void AzureThrottlingChartTakesTheResourceNearestItsLimit()
        {
            var server = new quateRo.Model.Azure.AzureServer { Name = "srv1.database.windows.net" };
            var db = new quateRo.Model.Azure.AzureDb(server.Name + "/sales", server);
            // The view model is built before any snapshot is applied, so its points come from the
            // refreshes that follow; it is disposed at the end.
            var vm = new AzureDbVM(db, null, null, null, null, null, false);
            var snapshot = AzureTests.Snapshot(db.ServerName, 10);
            snapshot.PointInTimeCountersDictionary["DbAvgCpuPc"] = "40";
            // Of 40 and 100 the throttling point takes 100, the highest percentage in this
            // snapshot.
            snapshot.PointInTimeCountersDictionary["DbMaxRequestsPc"] = "100";
            db.OnRefreshServiceData(snapshot);
            snapshot = AzureTests.Snapshot(db.ServerName, 10);
            // Only log IO is set in the second snapshot, so the second throttling point is 75.
            snapshot.PointInTimeCountersDictionary["DbAvgLogIoPc"] = "75";
            db.OnRefreshServiceData(snapshot);

            Assert.Equal(new[] { 100d, 75d }, vm.ThrottlingPcPoints.Select(p => p.Y));
            // Throttling points carry the same times as the CPU series, one per refresh.
            Assert.Equal(vm.CpuPcPoints.Select(p => p.X), vm.ThrottlingPcPoints.Select(p => p.X));
            vm.Dispose();
        }

        [Fact]
        public void AlwaysOnGroupListsTheLocalReplicasDatabases()
        {
            var group = new AlwaysOnGroup { Name = "ag1" };
            group.Replicas.Add(new AlwaysOnReplica { IsLocal = true, Databases = { new AlwaysOnDatabase { Name = "sales", IsLocal = true } } });
            // A non-local replica holds a database of the same name; only the local replica's copy
            // is listed, hence Single.
            group.Replicas.Add(new AlwaysOnReplica { Databases = { new AlwaysOnDatabase { Name = "sales" } } });

            Assert.Equal("sales", new AlwaysOnGroupDt(group).Databases.Single().Name);
            // A group with no replicas gives an empty list.
            Assert.Empty(new AlwaysOnGroupDt(new AlwaysOnGroup()).Databases);
        }

        [Fact]
        public void ActiveJobShowsTheStepsItsRunHasFinished()
        {
            // The extra 400 ms lets a step logged 400 ms before the start still fall inside the
            // one-second margin checked below.
            var start = new DateTime(2026, 3, 1, 10, 0, 0, 400);
            var agent = new Agent(null);
            agent.AgentJobStepExecutionList = new List<AgentJobStepExecution>
            {
                new AgentJobStepExecution { JobId = "j1", StepId = 2, RunDate = start.AddSeconds(30) },
                new AgentJobStepExecution { JobId = "j1", StepId = 1, RunDate = start.AddMilliseconds(-400) },
                new AgentJobStepExecution { JobId = "j1", StepId = 1, RunDate = start.AddDays(-1) },
                new AgentJobStepExecution { JobId = "j2", StepId = 1, RunDate = start.AddSeconds(5) }
            };

            // Kept are j1's two steps, including the one 400 ms early; the day-old step 1 and job
            // j2 are dropped, and the result is ordered by step id.
            var steps = agent.GetActiveJobSteps(new ActiveAgentJob { JobId = "j1", StartTime = start });
            Assert.Equal(new[] { 1, 2 }, steps.Select(s => s.StepId));
            Assert.All(steps, s => Assert.True(s.RunDate >= start.AddSeconds(-1)));
        }

        [Fact]
        public void DatabaseTakesItsLatestFullBackup()
        {
            var server = new SqlServer("DBHOST", 3600, "", "");
            var db = new SqlDb(server, "sales");
            var t = new DateTime(2026, 3, 1, 2, 0, 0);
            server.Backups.Rows.Add("sales", t.AddDays(-1));
            server.Backups.Rows.Add("sales", t);
            // Another database's later backup must not be taken.
            server.Backups.Rows.Add("hr", t.AddDays(1));
            db.RefreshData();
            Assert.Equal(t, db.LastFullBackup);

            var never = new SqlDb(server, "crm");
            // A backup row with a null time leaves LastFullBackup null.
            server.Backups.Rows.Add("crm", DBNull.Value);
            never.RefreshData();
            Assert.Null(never.LastFullBackup);
        }
    }
}
