/*
 * Integration tests run the MariaDB and PostgreSQL collectors against live servers, plus two
 * offline checks. Each server test opens its own connections to make load (sleeps, inserts, lock
 * waits, a deadlock), calls RefreshData on a fresh MySqlServer or PgServer, and asserts on the
 * collected sessions, metrics, statements, plans, logs and health checks. Tests that assert on
 * per-second rates refresh twice about 1.1 s apart. Connection settings come from environment
 * variables through Env. The offline tests feed two text samples to the Linux host metrics parser,
 * and feed the DT models a status snapshot built from a live server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using Npgsql;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.Helpers;
using priteZaCommon.Model;
using priteZaCommon.Model.MySql.MySqlServer;
using priteZaCommon.Model.Pg.PgServer;
using quateRo.Model.MySql;
using quateRo.Model.Pg;
using Xunit;

namespace quateRo.Tests
{
    /// <summary>
    /// Direct-mode collection against the MariaDB and PostgreSQL servers that .ci/databases.sh
    /// starts (connection in QUATERO_MYSQL_* and QUATERO_PG_*).
    /// </summary>
    public class MySqlPgTests
    {
        /// <summary>
        /// Reads a required environment variable and asserts that it is non-empty. A missing
        /// setting then fails the test with this message instead of a later connection error.
        /// </summary>
        private static string Env(string name)
        {
            var v = Environment.GetEnvironmentVariable(name);
            Assert.False(string.IsNullOrEmpty(v), $"{name} is not set: start the servers with .ci/databases.sh");
            return v;
        }

        /// <summary>
        /// Server names are "host:port", so a host of "db" and a port of "3306" give "db:3306". The
        /// collectors and the test connections both use this form.
        /// </summary>
        private static string MyServer => Env("QUATERO_MYSQL_HOST") + ":" + Env("QUATERO_MYSQL_PORT");
        private static string PgServerName => Env("QUATERO_PG_HOST") + ":" + Env("QUATERO_PG_PORT");

        /// <summary>
        /// Each call builds a new collector, so no test sees another test's sessions, metrics or
        /// event handlers.
        /// </summary>
        private static MySqlServer NewMySql() =>
            new MySqlServer(MyServer, 2, Env("QUATERO_MYSQL_USER"), Env("QUATERO_MYSQL_PASSWORD"));

        private static PgServer NewPg() =>
            new PgServer(PgServerName, 2, Env("QUATERO_PG_USER"), Env("QUATERO_PG_PASSWORD"));

        /// <summary>
        /// Opens a connection to the test database. The caller owns it and must dispose it, which
        /// the tests do with using blocks.
        /// </summary>
        private static MySqlConnection MyTestDb()
        {
            var cn = new MySqlConnection(MySqlDataAccess.BuildConnectionString(MyServer, Env("QUATERO_MYSQL_USER"),
                Env("QUATERO_MYSQL_PASSWORD"), Env("QUATERO_MYSQL_DB")));
            cn.Open();
            return cn;
        }

        private static NpgsqlConnection PgTestDb()
        {
            // Unpooled, so a closed session ends its backend, which then reports its statistics.
            var cn = new NpgsqlConnection(PgDataAccess.BuildConnectionString(PgServerName, Env("QUATERO_PG_USER"),
                Env("QUATERO_PG_PASSWORD"), Env("QUATERO_PG_DB")) + ";Pooling=false");
            cn.Open();
            return cn;
        }

        /// <summary>
        /// Runs a statement synchronously on the caller's thread. A sleeping or lock-waiting
        /// statement therefore blocks that thread, which is why the tests wrap such calls in
        /// Task.Run.
        /// </summary>
        private static void Exec(System.Data.Common.DbConnection cn, string sql)
        {
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        [Fact]
        public async Task MySql_sample_collects_server_sessions_databases_and_rates()
        {
            // The DataRefreshed handler counts events, and the test expects exactly one event per
            // RefreshData call.
            var server = NewMySql();
            var refreshed = 0;
            server.DataRefreshed += (s, e) => refreshed++;
            using (var busy = MyTestDb())
            {
                // The sleep lasts 3 s, while both refreshes finish about 1.6 s in (0.5 s, then 1.1
                // s). The session is therefore still running at each refresh and must show up as
                // active.
                var sleeping = Task.Run(() => Exec(busy, "SELECT SLEEP(3)"));
                await Task.Delay(500);
                await server.RefreshData();
                await Task.Delay(1100);
                await server.RefreshData();
                // Awaiting the sleep before busy is disposed lets the statement finish instead of
                // being cut off by the close.
                await sleeping;
            }

            // The error message is passed as the assertion text, so a failed connection explains
            // itself.
            Assert.True(server.IsConnected, server.SqlConnectionErrorMessage);
            Assert.Equal(2, refreshed);
            Assert.True(server.IsMariaDb);
            Assert.Contains(server.Sessions.ActiveSessions, x => x.current_statement?.Contains("SLEEP(3)") == true);
            Assert.Contains(server.StatusVariableList, x => x.Variable_name == "Uptime");
            Assert.Contains(server.ChildDbs, x => x.Name == Env("QUATERO_MYSQL_DB"));
            // A non-zero query count requires the two refreshes above.
            Assert.True(server.Metrics.queries > 0);
            Assert.True(server.Metrics.buffer_pool_pages_total > 0);
        }

        [Fact]
        public async Task MySql_lock_wait_and_deadlock_are_collected()
        {
            // a and b each lock one row in open transactions. b then waits for row 1, which a
            // holds, so the refresh after 1 s must report b blocked by a.
            var server = NewMySql();
            using (var a = MyTestDb())
            using (var b = MyTestDb())
            {
                Exec(a, "CREATE TABLE IF NOT EXISTS locks (id INT PRIMARY KEY, v INT) ENGINE=InnoDB");
                Exec(a, "REPLACE INTO locks VALUES (1, 0), (2, 0)");
                // The transaction is never committed here, so a keeps the row 1 lock across later
                // Exec calls on the same connection.
                Exec(a, "START TRANSACTION; UPDATE locks SET v = v + 1 WHERE id = 1");
                Exec(b, "START TRANSACTION; UPDATE locks SET v = v + 1 WHERE id = 2");
                var bWaits = Task.Run(() => Exec(b, "UPDATE locks SET v = v + 1 WHERE id = 1"));
                await Task.Delay(1000);
                await server.RefreshData();

                // ServerThread is the connection's server-side id, matched against the conn_id and
                // blocking_connid columns of the collected rows.
                Assert.Contains(server.Sessions.BlockedSessions, x => x.conn_id == b.ServerThread && x.blocking_connid == a.ServerThread);
                Assert.Contains(server.Sessions.BlockingSessions, x => x.conn_id == a.ServerThread);

                // a now waits for b, which waits for a: InnoDB rolls one of them back.
                var aWaits = Task.Run(() => Exec(a, "UPDATE locks SET v = v + 1 WHERE id = 2"));
                // Exactly one of the two updates must fail as the deadlock victim. The other then
                // gets its lock and completes.
                var failed = 0;
                foreach (var t in new[] { aWaits, bWaits })
                {
                    try { await t; } catch (MySqlException) { failed++; }
                }

                Assert.Equal(1, failed);
            }

            // Deadlocks are read after both connections close. A match must name the locks table
            // and be under five minutes old, so an older deadlock cannot satisfy the test.
            var deadlocks = await server.GetDeadlocks();
            Assert.Contains(deadlocks, x => x.DeadlockInfo.Contains("locks") && x.Time > DateTime.Now.AddMinutes(-5));
        }

        [Fact]
        public async Task MySql_statements_plans_innodb_io_memory_permissions_and_health_checks()
        {
            var server = NewMySql();
            await server.RefreshData();

            var statements = await server.Queries.GetStatementAnalysis();
            // Expects a statement containing "x$session" with at least one execution to be present
            // after the RefreshData above.
            Assert.Contains(statements, x => x.query?.Contains("x$session") == true && x.exec_count > 0);

            // A session built by hand with only current_statement set is enough to get a plan in
            // both its JSON and tree forms.
            var plan = await server.Sessions.GetQueryPlan(new priteZaCommon.Model.MySql.MySqlSession
                { current_statement = "SELECT * FROM information_schema.TABLES WHERE TABLE_SCHEMA = 'mysql'" });
            Assert.False(string.IsNullOrEmpty(plan.QueryPlanJSON));
            Assert.False(string.IsNullOrEmpty(plan.QueryPlanTree));
            // The plans table exists only in the test database. The next plan therefore succeeds
            // and names it only if the statement is explained in the session's db.
            using (var cn = MyTestDb())
            {
                Exec(cn, "CREATE TABLE IF NOT EXISTS plans (id INT PRIMARY KEY)");
            }

            // A statement-analysis row is explained in its own database (row.db).
            var dbPlan = await server.Sessions.GetQueryPlan(new priteZaCommon.Model.MySql.MySqlSession
                { current_statement = "SELECT * FROM plans", db = Env("QUATERO_MYSQL_DB") });
            Assert.Contains("plans", dbPlan.QueryPlanTree);

            Assert.Contains("BUFFER POOL AND MEMORY", await server.GetInnoDbStatus());

            await server.SysViews.GetIoGlobalByFileByLatencies();
            await server.SysViews.GetIoGlobalByWaitByLatencies();
            await server.SysViews.GetLatestFileIos();
            await server.SysViews.GetMemoryGlobalByCurrentBytes();
            await server.SysViews.GetMemoryByUserByCurrentBytes();
            await server.SysViews.GetMemoryByHostByCurrentBytes();
            Assert.NotEmpty(server.SysViews.IoGlobalByFileByLatencies);
            Assert.NotEmpty(server.SysViews.IoGlobalByWaitByLatencies);
            Assert.NotNull(server.SysViews.LatestFileIos);
            Assert.Contains(server.SysViews.MemGlobalByCurrentBytes, x => x.current_alloc > 0);
            Assert.Contains(server.SysViews.MemByUserByCurrentBytes, x => x.user == Env("QUATERO_MYSQL_USER"));
            Assert.NotEmpty(server.SysViews.MemByHostByCurrentBytes);
            Assert.NotNull(await server.GetUnusedIndexes());

            // The test user is expected to hold PROCESS but not SUPER, and so cannot kill
            // connections.
            var perms = await server.GetPermissions();
            Assert.True(perms[MySqlServer.MySqlPermissionType.PROCESS]);
            Assert.False(perms[MySqlServer.MySqlPermissionType.SUPER]);
            Assert.False(server.HasKillDatabaseConnection);

            // Each run reports each check once and the list keeps one entry per check.
            var checks = MySqlHealthChecks.Create(server);
            // The count is taken before any run, so the next assertions can show that rerunning
            // adds no duplicate entries.
            var count = checks.HealthChecksList.Count;
            var completed = new List<string>();
            checks.CompleteHealthCheck += (s, e) => completed.Add(e.HealthCheck.Name);
            await checks.RunAll();
            await checks.RunAll();
            Assert.Equal(count, checks.HealthChecksList.Select(x => x.Name).Distinct().Count());
            // Two runs must raise one completion event per check per run, so the event count is
            // exactly twice the list size.
            Assert.Equal(checks.HealthChecksList.Count * 2, completed.Count);
            Assert.All(completed.GroupBy(x => x), g => Assert.Equal(2, g.Count()));
            Assert.All(checks.HealthChecksList, x => Assert.NotEqual("Error", x.Result));
            // With Performance Schema on in the test server, this check must pass.
            Assert.Equal("Pass", checks.HealthChecksList.Single(x => x.Name == "Performance Schema Disabled").Result);
        }

        [Fact]
        public async Task Pg_sample_collects_sessions_databases_settings_and_rates()
        {
            // The PG test mirrors the MariaDB one: a 3 s pg_sleep stays active across both
            // refreshes.
            var server = NewPg();
            var notified = 0;
            using (var busy = PgTestDb())
            {
                var sleeping = Task.Run(() => Exec(busy, "SELECT pg_sleep(3)"));
                await Task.Delay(500);
                await server.RefreshData();
                // The handler is attached after the first refresh, so it counts only property
                // changes made by the second refresh.
                server.ChildDbs.Single(x => x.Name == Env("QUATERO_PG_DB")).Metrics.PropertyChanged += (s, e) => notified++;
                using (var other = PgTestDb())
                {
                    // The 100 inserts come from a separate connection that is closed before the
                    // second refresh, so they count toward the database's insert rate.
                    Exec(other, "CREATE TABLE IF NOT EXISTS rates (v int); INSERT INTO rates SELECT generate_series(1, 100)");
                }

                await Task.Delay(1100);
                await server.RefreshData();
                await sleeping;
            }

            Assert.True(server.IsConnected, server.SqlConnectionErrorMessage);
            Assert.Contains(server.Sessions.ActiveSessions, x => x.query.Contains("pg_sleep(3)") && x.datname == Env("QUATERO_PG_DB"));
            Assert.Contains(server.ChildDbs, x => x.Name == Env("QUATERO_PG_DB"));
            Assert.Contains(server.PgSettingsList, x => x.name == "work_mem" && x.category != null);
            // These assertions expect a server with pg_stat_statements preloaded and a user with
            // pg_monitor who is not a superuser.
            Assert.Contains("pg_stat_statements", server.Properties.SharedPreloadLibraries);
            Assert.True(server.HasPgStatStatements);
            Assert.True(server.HasPgMonitor);
            Assert.False(server.IsSuperUser);
            Assert.True(server.Metrics.TransactionsSec > 0);
            Assert.True(server.ChildDbs.Single(x => x.Name == Env("QUATERO_PG_DB")).Metrics.TupInsertedSec > 0);
            Assert.True(notified > 0);
            // pg_stat_io from 16, the writers' counters of pg_stat_bgwriter before.
            Assert.Contains(server.PgStatIoList, x => x.backend_type == "checkpointer");
            // At least one write or eviction must be recorded across all backend types.
            Assert.True(server.PgStatIoList.Sum(x => x.writes + x.evictions) > 0);
        }

        [Fact]
        public async Task Pg_lock_wait_is_collected_and_deadlock_read_from_the_server_log()
        {
            var server = NewPg();
            // This is the same two-row lock setup as the MariaDB test. ON CONFLICT DO NOTHING lets
            // the insert be rerun when the rows already exist.
            using (var a = PgTestDb())
            using (var b = PgTestDb())
            {
                Exec(a, "CREATE TABLE IF NOT EXISTS locks (id int PRIMARY KEY, v int); INSERT INTO locks VALUES (1, 0), (2, 0) ON CONFLICT DO NOTHING");
                Exec(a, "BEGIN; UPDATE locks SET v = v + 1 WHERE id = 1");
                Exec(b, "BEGIN; UPDATE locks SET v = v + 1 WHERE id = 2");
                var bWaits = Task.Run(() => Exec(b, "UPDATE locks SET v = v + 1 WHERE id = 1"));
                await Task.Delay(1000);
                await server.RefreshData();

                // ProcessID is the backend pid of each Npgsql connection, matched against pid and
                // blocking_pid.
                Assert.Contains(server.Sessions.BlockedSessions, x => x.pid == b.ProcessID && x.blocking_pid == a.ProcessID);
                // With b the only waiter, blockedspids must equal b's pid as a string.
                Assert.Contains(server.Sessions.BlockingSessions, x => x.pid == a.ProcessID && x.blockedspids == b.ProcessID.ToString());

                // Asked by its text alone (as the service asks), the plan is explained in the session's database.
                var detail = await server.Sessions.GetQueryPlan("UPDATE locks SET v = v + 1 WHERE id = 1");
                Assert.Contains("locks", detail.QueryPlan);
                // The plan detail also carries the locks, including b's lock on the locks
                // relation.
                Assert.Contains(detail.LocksList, x => x.pid == b.ProcessID && x.relation == "locks");

                var aWaits = Task.Run(() => Exec(a, "UPDATE locks SET v = v + 1 WHERE id = 2"));
                var failed = 0;
                foreach (var t in new[] { aWaits, bWaits })
                {
                    // Only SQLSTATE 40P01 (deadlock detected) is counted. Any other error escapes
                    // and fails the test.
                    try { await t; } catch (PostgresException e) when (e.SqlState == "40P01") { failed++; }
                }

                Assert.Equal(1, failed);
            }

            // Deadlocks are read from the server log, so the log settings must first report as
            // correct. A match must be recent and in the test database.
            var settings = await server.ServerLog.TestLogSettings();
            Assert.True(settings.AllSettingsOk);
            var deadlocks = await server.ServerLog.GetAllDeadlocks();
            Assert.Contains(deadlocks, x => x.LogTime > DateTime.Now.AddMinutes(-5) && x.Database == Env("QUATERO_PG_DB"));
        }

        [Fact]
        public async Task Pg_statements_plans_and_health_checks()
        {
            var server = NewPg();
            await server.RefreshData();

            var statements = await server.Queries.GetStatementAnalysis();
            Assert.Contains(statements, x => x.calls > 0 && x.query.Contains("pg_stat_activity"));

            // The plan is asked for by its text alone and is returned in both text and XML forms.
            // The XML form must begin with "<explain".
            var detail = await server.Sessions.GetQueryPlan("SELECT * FROM pg_class WHERE relname = 'pg_proc'");
            Assert.Contains("pg_class", detail.QueryPlan);
            Assert.StartsWith("<explain", detail.QueryPlanXml);

            var checks = PgHealthChecks.Create(server);
            await checks.RunAll();
            Assert.All(checks.HealthChecksList, x => Assert.NotEqual("Error", x.Result));
            // pg_stat_statements is installed on the test server, so its missing-extension check
            // must pass.
            Assert.Equal("Pass", checks.HealthChecksList.Single(x => x.Name == "pg_stat_statements Missing").Result);
        }

        [Fact]
        public async Task Pg_kill_ends_the_chosen_session_and_reports_one_that_is_gone()
        {
            // The victim is an unpooled test connection whose backend pid is read with
            // pg_backend_pid, which returns an int.
            using (var victim = PgTestDb())
            {
                int pid;
                using (var cmd = victim.CreateCommand())
                {
                    cmd.CommandText = "SELECT pg_backend_pid()";
                    pid = (int)cmd.ExecuteScalar();
                }

                // A null result means the kill succeeded. After 500 ms the victim's next statement
                // must fail, and a second kill of the same pid must return an error because the
                // session is gone.
                Assert.Null(await NewPg().KillSession(pid));
                await Task.Delay(500);
                Assert.ThrowsAny<Exception>(() => Exec(victim, "SELECT 1"));
                Assert.NotNull(await NewPg().KillSession(pid));
            }
        }

        [Fact]
        public async Task Connection_test_returns_the_error_for_a_wrong_password()
        {
            // VerifyConnectionAsync returns null on success and the server's error text on
            // failure, checked here with a wrong password for each engine.
            Assert.Null(await MySqlDataAccess.VerifyConnectionAsync(MyServer, Env("QUATERO_MYSQL_USER"), Env("QUATERO_MYSQL_PASSWORD")));
            Assert.Contains("Access denied", await MySqlDataAccess.VerifyConnectionAsync(MyServer, Env("QUATERO_MYSQL_USER"), "wrong"));
            Assert.Null(await PgDataAccess.VerifyConnectionAsync(PgServerName, Env("QUATERO_PG_USER"), Env("QUATERO_PG_PASSWORD")));
            Assert.Contains("password authentication failed", await PgDataAccess.VerifyConnectionAsync(PgServerName, Env("QUATERO_PG_USER"), "wrong"));
        }

        [Fact]
        public void Host_metrics_come_from_proc_and_df_output_between_two_samples()
        {
            // Each sample is a /proc/stat cpu line, meminfo lines in kB, and one diskstats line,
            // then a "====" separator and df output.
            string Sample(long busy, long idle, long reads, long sectorsRead, long msReading, long msIo) =>
                $"cpu  {busy} 0 0 {idle} 0 0 0 0 0 0\nMemTotal: 2048000 kB\nMemFree: 100000 kB\nMemAvailable: 1024000 kB\n" +
                $" 253 0 vda {reads} 0 {sectorsRead} {msReading} 10 0 80 20 0 {msIo} {msIo}\n====\n" +
                "Filesystem     1024-blocks     Used Available Capacity Mounted on\n/dev/vda 3072000 1024000 2048000 34% /\n";
            var host = new priteZaCommon.Model.HostOs.Linux.HostOsMetrics();
            var t = DateTime.Now;
            host.Parse(Sample(1000, 1000, 100, 2048, 100, 500), t);
            host.Parse(Sample(1300, 1700, 300, 2048 + 4096, 500, 1500), t.AddSeconds(2));

            // The expected values follow from the two samples 2 s apart. CPU: busy rises 300 and
            // idle 700, so 300/1000 = 30%. Memory: 2048000 kB total = 2000 MB, and used = total
            // minus available = 1000 MB.
            Assert.Equal(30, host.CpuPc);
            Assert.Equal(2000, host.TotalMemoryMb);
            Assert.Equal(1000, host.UsedMemoryMb);
            var disk = Assert.Single(host.DiskFileSystems);
            Assert.Equal("/", disk.MountedOn);
            Assert.Equal(34, disk.UsedPc);
            // Reads rise 200 in 2 s, giving 100/s. Sectors rise 4096 × 512 bytes = 2 MB, giving 1
            // MB/s. Read time rises 400 ms over 200 reads, a 2 ms await. IO time rises 1000 ms of
            // 2000 ms, giving 50% utilisation.
            Assert.Equal(100, disk.ReadsSec);
            Assert.Equal(1, disk.ReadsSecMb);
            Assert.Equal(2, disk.ReadAwait);
            Assert.Equal(50, disk.PcUtil);
        }

        [Fact]
        public async Task MySqlServerDt_fills_itself_from_a_service_snapshot_of_its_own_server_only()
        {
            // Two refreshes 1.1 s apart give the source real rates, so copied metrics such as
            // pc_open_files_of_limit are non-zero and their comparison means something.
            var source = NewMySql();
            await source.RefreshData();
            await Task.Delay(1100);
            await source.RefreshData();
            var response = new MySqlServerStatusResponse
            {
                Name = "db01", IsConnected = true, RefreshInterval = 7, Properties = source.Properties,
                PermissionsDic = source.PermissionsDic, Sessions = source.Sessions, InnoDbMetricList = source.InnoDbMetricList,
                StatusVariableList = source.StatusVariableList, MySqlSysDatabaseList = source.MySqlSysDatabaseList,
                Metrics = source.Metrics, HostOsMetrics = source.HostOsMetrics, LoggedSqlErrors = new List<LoggedSqlError>()
            };
            var dt = new MySqlServerDt("db01", 2);
            var refreshed = 0;
            dt.DataRefreshed += (s, e) => refreshed++;

            // A snapshot named for another server is ignored: no event is raised and the model
            // stays disconnected.
            dt.OnRefreshServiceData(new MySqlServerStatusResponse { Name = "db02", IsConnected = true });
            Assert.Equal(0, refreshed);
            Assert.False(dt.IsConnected);

            dt.OnRefreshServiceData(response);
            Assert.Equal(1, refreshed);
            Assert.True(dt.IsConnected);
            Assert.Equal(7, dt.RefreshIntervalSecs);
            // Sessions is the snapshot's object itself, not a copy, while child databases must
            // match the source by name.
            Assert.Same(source.Sessions, dt.Sessions);
            Assert.Equal(source.Metrics.queries, dt.Metrics.queries);
            Assert.NotEqual(0, source.Metrics.pc_open_files_of_limit);
            Assert.Equal(source.Metrics.pc_open_files_of_limit, dt.Metrics.pc_open_files_of_limit);
            Assert.Equal(source.ChildDbs.Select(x => x.Name).OrderBy(x => x), dt.ChildDbs.Select(x => x.Name).OrderBy(x => x));
        }

        [Fact]
        public async Task PgServerDt_fills_itself_from_a_service_snapshot_of_its_own_server_only()
        {
            // The PG variant checks the same rules: a snapshot for pg02 is ignored, and the one
            // for pg01 fills the model and raises one event.
            var source = NewPg();
            await source.RefreshData();
            var response = new PgServerStatusResponse
            {
                Name = "pg01", IsConnected = true, RefreshInterval = 7, Properties = source.Properties, Metrics = source.Metrics,
                PgStatActivityList = source.Sessions.SessionsMasterList, PgStatDatabaseList = source.PgStatDatabaseList,
                PgStatIoList = source.PgStatIoList, PgRoleDto = source.PgRoleDto, PgExtensions = source.PgExtensions,
                PgWaitTypeByPidList = source.PgWaitTypeByPidList, HostOsMetrics = source.HostOsMetrics, HasPgStatStatements = true
            };
            var dt = new PgServerDt("pg01", 2);
            var refreshed = 0;
            dt.DataRefreshed += (s, e) => refreshed++;

            dt.OnRefreshServiceData(new PgServerStatusResponse { Name = "pg02", IsConnected = true });
            Assert.Equal(0, refreshed);
            Assert.False(dt.IsConnected);

            dt.OnRefreshServiceData(response);
            Assert.Equal(1, refreshed);
            Assert.True(dt.IsConnected);
            Assert.Equal(source.Properties.SharedPreloadLibraries, dt.Properties.SharedPreloadLibraries);
            Assert.Equal(source.Sessions.SessionsMasterList.Count, dt.Sessions.SessionsMasterList.Count);
            Assert.True(dt.HasPgMonitor);
            // The child databases are rebuilt from the snapshot and must include the test
            // database.
            Assert.Contains(dt.ChildDbs, x => x.Name == Env("QUATERO_PG_DB"));
        }
    }
}
