/*
 * Builds the fixed health-check sets for MySQL/MariaDB and PostgreSQL servers as DbHealthChecks
 * bound to the server's connection factory. Each query is written to return rows only for
 * findings, one readable line per row, so an empty result is a pass. Two checks are registered as
 * "Fail"; the rest keep the default "Warning".
 */
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model
{
    /// <summary>The health checks of a MySQL/MariaDB server.</summary>
    public static class MySqlHealthChecks
    {
        public static DbHealthChecks Create(MySql.MySqlServer.MySqlServer server)
        {
            var hc = new DbHealthChecks(server.NewConnection);
            // FROM DUAL with a WHERE yields one row only when the variable is 0, so a disabled
            // performance_schema gives exactly one finding.
            hc.Add("Performance Schema Disabled", HealthCheckCategory.Server,
                "The sys views that sessions, statements, I/O and memory come from need performance_schema.",
                "SELECT 'performance_schema = OFF' FROM DUAL WHERE @@performance_schema = 0", "Fail");
            // HAVING without GROUP BY filters the single aggregate row, so a row comes back only
            // above the threshold. With max_connections 100, 85 connections give "85 of 100",
            // while 80 give nothing.
            hc.Add("Connections Near Limit", HealthCheckCategory.Server,
                "More than 80% of max_connections are in use.",
                @"SELECT CONCAT(COUNT(*), ' of ', @@max_connections) FROM information_schema.PROCESSLIST
                  HAVING COUNT(*) > 0.8 * @@max_connections");
            // The LEFT JOIN looks for each base table's primary-key constraint; tables where it
            // comes back null have none. System schemas are left out.
            hc.Add("Tables Without Primary Key", HealthCheckCategory.Database,
                "InnoDB tables without a primary key use a hidden clustered index and replicate poorly.",
                @"SELECT CONCAT(t.table_schema, '.', t.table_name) FROM information_schema.TABLES t
                  LEFT JOIN information_schema.TABLE_CONSTRAINTS c ON c.table_schema = t.table_schema
                    AND c.table_name = t.table_name AND c.constraint_type = 'PRIMARY KEY'
                  WHERE t.table_type = 'BASE TABLE' AND c.constraint_name IS NULL
                    AND t.table_schema NOT IN ('mysql', 'sys', 'information_schema', 'performance_schema')");
            // Aria is accepted alongside InnoDB. Any other engine is listed with its name in
            // parentheses.
            hc.Add("Non-InnoDB Tables", HealthCheckCategory.Database,
                "Tables in engines without transactions or crash recovery.",
                @"SELECT CONCAT(table_schema, '.', table_name, ' (', engine, ')') FROM information_schema.TABLES
                  WHERE table_type = 'BASE TABLE' AND engine NOT IN ('InnoDB', 'Aria')
                    AND table_schema NOT IN ('mysql', 'sys', 'information_schema', 'performance_schema')");
            // Reads the sys schema, which draws on performance_schema. If the view can't be read,
            // the query errors and the check shows Error.
            hc.Add("Unused Indexes", HealthCheckCategory.Performance,
                "Indexes not read since the server started cost writes for nothing.",
                "SELECT CONCAT(object_schema, '.', object_name, '.', index_name) FROM sys.schema_unused_indexes");
            hc.Add("Slow Query Log Off", HealthCheckCategory.Log,
                "Slow queries are not being logged.",
                "SELECT 'slow_query_log = OFF' FROM DUAL WHERE @@slow_query_log = 0");
            return hc;
        }
    }

    /// <summary>The health checks of a PostgreSQL server.</summary>
    public static class PgHealthChecks
    {
        public static DbHealthChecks Create(Pg.PgServer.PgServer server)
        {
            // The lambda calls NewConnection with no arguments so that it fits the
            // Func<DbConnection> that DbHealthChecks expects.
            var hc = new DbHealthChecks(() => server.NewConnection());
            // The same HAVING pattern as on MySQL. current_setting returns text, so it is cast to
            // int for the comparison.
            hc.Add("Connections Near Limit", HealthCheckCategory.Server,
                "More than 80% of max_connections are in use.",
                @"SELECT COUNT(*) || ' of ' || current_setting('max_connections') FROM pg_stat_activity
                  HAVING COUNT(*) > 0.8 * current_setting('max_connections')::int");
            // age(datfrozenxid) counts the transactions since the database's oldest unfrozen one.
            // Over 1,500,000,000 is reported as Fail.
            hc.Add("Transaction ID Wraparound", HealthCheckCategory.Database,
                "Databases whose oldest unfrozen transaction is more than 1.5 billion transactions old.",
                "SELECT datname || ': ' || age(datfrozenxid) FROM pg_database WHERE age(datfrozenxid) > 1500000000", "Fail");
            // Covers every backend in pg_stat_activity, not only client sessions. COALESCE turns a
            // null datname into an empty string, so the concatenated line does not become null.
            hc.Add("Long Running Transactions", HealthCheckCategory.Performance,
                "Transactions open for more than 5 minutes hold back vacuum.",
                @"SELECT pid || ' ' || COALESCE(datname, '') || ' ' || (now() - xact_start) FROM pg_stat_activity
                  WHERE xact_start < now() - interval '5 minutes'");
            // Each blocked backend lists all of its blockers, unlike the session list, which keeps
            // only the first.
            hc.Add("Blocked Sessions", HealthCheckCategory.Performance,
                "Sessions waiting for a lock held by another session.",
                @"SELECT pid || ' blocked by ' || array_to_string(pg_blocking_pids(pid), ',') FROM pg_stat_activity
                  WHERE cardinality(pg_blocking_pids(pid)) > 0");
            // Both limits must hold. 1,500 dead and 5,000 live rows give 1,500 > 0.2 × 6,500 =
            // 1,300, so the table is listed, while a table with 900 dead rows is never listed,
            // whatever the ratio.
            hc.Add("Tables Needing Vacuum", HealthCheckCategory.Database,
                "Tables where more than 20% of the rows are dead.",
                @"SELECT schemaname || '.' || relname || ': ' || n_dead_tup FROM pg_stat_user_tables
                  WHERE n_dead_tup > 1000 AND n_dead_tup > 0.2 * (n_live_tup + n_dead_tup)");
            // A SELECT with no FROM yields its one row only when the extension is absent.
            hc.Add("pg_stat_statements Missing", HealthCheckCategory.Server,
                "Query analysis needs the pg_stat_statements extension.",
                "SELECT 'pg_stat_statements not installed' WHERE NOT EXISTS (SELECT 1 FROM pg_extension WHERE extname = 'pg_stat_statements')");
            return hc;
        }
    }
}
