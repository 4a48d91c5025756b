# Sourced by .ci/run: starts MariaDB and PostgreSQL on 127.0.0.1 for the data-collection tests,
# creates a monitoring login and a test database on each, exports the connection as QUATERO_MYSQL_*
# and QUATERO_PG_*, and stops at exit whatever it started. Safe to run when they already run.

export DEBIAN_FRONTEND=noninteractive
if ! command -v mariadbd >/dev/null 2>&1 || ! command -v pg_ctlcluster >/dev/null 2>&1; then
    apt-get update
    apt-get install -y mariadb-server postgresql
fi

export QUATERO_MYSQL_HOST=127.0.0.1 QUATERO_MYSQL_PORT=3306 QUATERO_MYSQL_USER=quatero_mon \
    QUATERO_MYSQL_PASSWORD=quatero_ci QUATERO_MYSQL_DB=quatero_test
export QUATERO_PG_HOST=127.0.0.1 QUATERO_PG_PORT=5432 QUATERO_PG_USER=quatero_mon \
    QUATERO_PG_PASSWORD=quatero_ci QUATERO_PG_DB=quatero_test

_quatero_started_mariadb=0
_quatero_started_pg=""

# MariaDB: run with performance_schema (the sys views read it) and bind to 127.0.0.1.
_quatero_mariadb_ps() { mariadb -uroot -N -e 'SELECT @@performance_schema' 2>/dev/null || echo none; }
if [ "$(_quatero_mariadb_ps)" = "0" ]; then
    mariadb-admin -uroot shutdown
fi
if [ "$(_quatero_mariadb_ps)" = "none" ]; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    if [ ! -d /var/lib/mysql/mysql ]; then
        mariadb-install-db --user=mysql --datadir=/var/lib/mysql >/dev/null
    fi
    mariadbd --user=mysql --bind-address=127.0.0.1 --port="$QUATERO_MYSQL_PORT" --performance-schema=ON \
        --innodb-print-all-deadlocks=ON >/tmp/quatero-mariadb.log 2>&1 &
    _quatero_started_mariadb=1
    for _i in $(seq 1 60); do
        [ "$(_quatero_mariadb_ps)" = "1" ] && break
        sleep 1
    done
fi
mariadb -uroot <<SQL
CREATE DATABASE IF NOT EXISTS $QUATERO_MYSQL_DB;
CREATE USER IF NOT EXISTS '$QUATERO_MYSQL_USER'@'localhost' IDENTIFIED BY '$QUATERO_MYSQL_PASSWORD';
CREATE USER IF NOT EXISTS '$QUATERO_MYSQL_USER'@'127.0.0.1' IDENTIFIED BY '$QUATERO_MYSQL_PASSWORD';
GRANT SELECT, PROCESS, SHOW DATABASES, SHOW VIEW, EXECUTE ON *.* TO '$QUATERO_MYSQL_USER'@'localhost', '$QUATERO_MYSQL_USER'@'127.0.0.1';
GRANT ALL ON $QUATERO_MYSQL_DB.* TO '$QUATERO_MYSQL_USER'@'localhost', '$QUATERO_MYSQL_USER'@'127.0.0.1';
SQL

# PostgreSQL: the newest installed version's cluster, with pg_stat_statements and a CSV server log that
# the monitoring login reads through a file_fdw server in the maintenance database.
_quatero_pgver=$(ls /usr/lib/postgresql | sort -V | tail -1)
if ! pg_lsclusters -h | awk '{print $1" "$2}' | grep -qx "$_quatero_pgver main"; then
    pg_createcluster "$_quatero_pgver" main >/dev/null
fi
_quatero_pgconf=/etc/postgresql/$_quatero_pgver/main/conf.d/quatero.conf
_quatero_pgwant="listen_addresses = '127.0.0.1'
port = $QUATERO_PG_PORT
shared_preload_libraries = 'pg_stat_statements'
logging_collector = on
log_destination = 'stderr,csvlog'
log_filename = 'postgresql.log'"
if [ "$(cat "$_quatero_pgconf" 2>/dev/null)" != "$_quatero_pgwant" ]; then
    mkdir -p "$(dirname "$_quatero_pgconf")"
    printf '%s\n' "$_quatero_pgwant" >"$_quatero_pgconf"
    if pg_lsclusters -h | awk '$1" "$2=="'"$_quatero_pgver"' main" {print $4}' | grep -q online; then
        pg_ctlcluster "$_quatero_pgver" main stop
    fi
fi
if ! pg_lsclusters -h | awk '$1" "$2=="'"$_quatero_pgver"' main" {print $4}' | grep -q online; then
    pg_ctlcluster "$_quatero_pgver" main start
    _quatero_started_pg=$_quatero_pgver
fi
su postgres -c 'psql -q' >/dev/null <<SQL
SET client_min_messages = warning;
DO \$\$ BEGIN
  IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '$QUATERO_PG_USER') THEN
    CREATE ROLE $QUATERO_PG_USER LOGIN PASSWORD '$QUATERO_PG_PASSWORD';
  END IF;
END \$\$;
GRANT pg_monitor, pg_read_server_files, pg_signal_backend TO $QUATERO_PG_USER;
SELECT 'CREATE DATABASE $QUATERO_PG_DB OWNER $QUATERO_PG_USER' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = '$QUATERO_PG_DB')\gexec
CREATE EXTENSION IF NOT EXISTS pg_stat_statements;
CREATE EXTENSION IF NOT EXISTS file_fdw;
CREATE SERVER IF NOT EXISTS quatero_log FOREIGN DATA WRAPPER file_fdw;
GRANT USAGE ON FOREIGN SERVER quatero_log TO $QUATERO_PG_USER;
SQL

_quatero_stop_databases() {
    if [ "$_quatero_started_mariadb" = 1 ]; then mariadb-admin -uroot shutdown || true; fi
    if [ -n "$_quatero_started_pg" ]; then pg_ctlcluster "$_quatero_started_pg" main stop || true; fi
}
trap _quatero_stop_databases EXIT
