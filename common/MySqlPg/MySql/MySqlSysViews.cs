/*
 * Reads six of the sys schema's x$ views into their own lists: file I/O, wait I/O, the latest file
 * operations, and memory by user, host and event. Each Get method opens a new connection through
 * Read, runs one fixed query and replaces its list. The lists therefore hold whatever the last
 * call of each method returned, and they stay empty until that method is called.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using global::Dapper;
using MySqlConnector;
using priteZaCommon.Model.MySql.Dapper.SysViews;

namespace priteZaCommon.Model.MySql.SysViews
{
    /// <summary>The sys schema's I/O and memory views, each read on demand.</summary>
    public class MySqlSysViews
    {
        /// <summary>
        /// Each read builds its own connection from this string, so calls share no connection.
        /// </summary>
        private readonly string _connectionString;

        public MySqlSysViews(string connectionString)
        {
            _connectionString = connectionString;
        }

        public List<io_global_by_file_by_latency> IoGlobalByFileByLatencies { get; set; } = new List<io_global_by_file_by_latency>();
        public List<io_global_by_wait_by_latency> IoGlobalByWaitByLatencies { get; set; } = new List<io_global_by_wait_by_latency>();
        public List<latest_file_io> LatestFileIos { get; set; } = new List<latest_file_io>();
        public List<memory_by_user_by_current_bytes> MemByUserByCurrentBytes { get; set; } = new List<memory_by_user_by_current_bytes>();
        public List<memory_by_host_by_current_bytes> MemByHostByCurrentBytes { get; set; } = new List<memory_by_host_by_current_bytes>();
        public List<memory_global_by_current_bytes> MemGlobalByCurrentBytes { get; set; } = new List<memory_global_by_current_bytes>();

        /// <summary>
        /// Dapper maps result columns to T's members by name, so each query's column list must
        /// match its row type's member names. The connection is disposed when the method returns.
        /// </summary>
        private async Task<List<T>> Read<T>(string sql)
        {
            using (var cn = new MySqlConnection(_connectionString))
            {
                await cn.OpenAsync();
                return (await cn.QueryAsync<T>(sql)).ToList();
            }
        }

        /// <summary>
        /// The x$ variants give unformatted numbers, with latencies in picoseconds and sizes in
        /// bytes, instead of the display text of the plain views.
        /// </summary>
        public async Task GetIoGlobalByFileByLatencies()
        {
            IoGlobalByFileByLatencies = await Read<io_global_by_file_by_latency>(
                "SELECT file, total, total_latency, count_read, read_latency, count_write, write_latency, count_misc, misc_latency FROM sys.x$io_global_by_file_by_latency");
        }

        public async Task GetIoGlobalByWaitByLatencies()
        {
            IoGlobalByWaitByLatencies = await Read<io_global_by_wait_by_latency>(
                "SELECT event_name, total, total_latency, avg_latency, max_latency, read_latency, write_latency, misc_latency, count_read, total_read, count_write, total_written FROM sys.x$io_global_by_wait_by_latency");
        }

        public async Task GetLatestFileIos()
        {
            LatestFileIos = await Read<latest_file_io>(
                "SELECT thread, file, latency, operation, requested FROM sys.x$latest_file_io");
        }

        public async Task GetMemoryByUserByCurrentBytes()
        {
            MemByUserByCurrentBytes = await Read<memory_by_user_by_current_bytes>(
                "SELECT user, current_count_used, current_allocated, current_avg_alloc, current_max_alloc, total_allocated FROM sys.x$memory_by_user_by_current_bytes");
        }

        public async Task GetMemoryByHostByCurrentBytes()
        {
            MemByHostByCurrentBytes = await Read<memory_by_host_by_current_bytes>(
                "SELECT host, current_count_used, current_allocated, current_avg_alloc, current_max_alloc, total_allocated FROM sys.x$memory_by_host_by_current_bytes");
        }

        public async Task GetMemoryGlobalByCurrentBytes()
        {
            MemGlobalByCurrentBytes = await Read<memory_global_by_current_bytes>(
                "SELECT event_name, current_count, current_alloc, current_avg_alloc, high_count, high_alloc, high_avg_alloc FROM sys.x$memory_global_by_current_bytes");
        }
    }
}
