using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using Microsoft.AnalysisServices.AdomdClient;
using NLog;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// A monitored Analysis Services instance, read through its DMVs: its sessions, the memory of
    /// its objects and the drives of its data, log, temp and backup folders. DataRefreshed is
    /// raised after each refresh, whether or not it succeeded.
    /// </summary>
    public class SsasServer
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private static readonly string[] FolderProperties = { "DataDir", "LogDir", "TempDir", "BackupDir" };

        public event EventHandler DataRefreshed;

        public SsasServer(string name)
        {
            Name = name;
            ConnectionString = "Data Source=" + name;
        }

        public string Name { get; }
        public string ConnectionString { get; set; }
        public bool IsConnected { get; private set; }
        public string ErrorMessage { get; private set; }
        public string ServerVersion { get; private set; }
        /// <summary>The release year, e.g. "2016"; empty until the first refresh.</summary>
        public string ProductYear { get; private set; } = "";

        /// <summary>
        /// DISCOVER_SESSIONS: session id, spid, current database (column 2), user, connection id,
        /// start time, elapsed ms, last command start, cpu ms, last command, and status (column 10;
        /// 1 active, 2 blocked; not read from 2005).
        /// </summary>
        public DataTable SessionsDt { get; private set; } = new DataTable();

        /// <summary>DISCOVER_OBJECT_MEMORY_USAGE: parent path, shrinkable bytes, non-shrinkable bytes.</summary>
        public DataTable MemoryDt { get; private set; } = new DataTable();

        /// <summary>One row per drive ("C:") holding one of the instance's folders.</summary>
        public DataTable DrivesDt { get; private set; }

        public void Refresh()
        {
            try
            {
                using (var conn = new AdomdConnection(ConnectionString))
                {
                    conn.Open();
                    ServerVersion = conn.ServerVersion;
                    ProductYear = ProductYearOf(ServerVersion);
                    var sessionColumns = "SESSION_ID, SESSION_SPID, SESSION_CURRENT_DATABASE, SESSION_USER_NAME, SESSION_CONNECTION_ID, " +
                                         "SESSION_START_TIME, SESSION_ELAPSED_TIME_MS, SESSION_LAST_COMMAND_START_TIME, SESSION_CPU_TIME_MS, SESSION_LAST_COMMAND" +
                                         (ProductYear == "2005" ? "" : ", SESSION_STATUS");
                    SessionsDt = Read(conn, "SELECT " + sessionColumns + " FROM $SYSTEM.DISCOVER_SESSIONS");
                    MemoryDt = Read(conn, "SELECT OBJECT_PARENT_PATH, OBJECT_MEMORY_SHRINKABLE, OBJECT_MEMORY_NONSHRINKABLE FROM $SYSTEM.DISCOVER_OBJECT_MEMORY_USAGE");
                    if (DrivesDt == null)
                    {
                        var metadata = Read(conn, "SELECT * FROM $SYSTEM.DISCOVER_XML_METADATA");
                        DrivesDt = DrivesOf(metadata.Rows.Count > 0 ? metadata.Rows[0][0].ToString() : "");
                    }
                }

                IsConnected = true;
                ErrorMessage = null;
            }
            catch (Exception ex)
            {
                IsConnected = false;
                ErrorMessage = ex.Message;
                logger.Error(ex, "Refreshing SSAS server {0}", Name);
            }

            DataRefreshed?.Invoke(this, EventArgs.Empty);
        }

        private static DataTable Read(AdomdConnection conn, string dmvQuery)
        {
            using (var cmd = new AdomdCommand(dmvQuery, conn))
            using (var reader = cmd.ExecuteReader())
            {
                var table = new DataTable();
                table.Load(reader);
                return table;
            }
        }

        /// <summary>"13.0.5026.0" gives "2016".</summary>
        public static string ProductYearOf(string serverVersion)
        {
            var major = (serverVersion ?? "").Split('.')[0];
            switch (major)
            {
                case "9": return "2005";
                case "10": return "2008";
                case "11": return "2012";
                case "12": return "2014";
                case "13": return "2016";
                case "14": return "2017";
                case "15": return "2019";
                case "16": return "2022";
                default: return major;
            }
        }

        /// <summary>The drives of the folder server properties in the instance's metadata XML.</summary>
        public static DataTable DrivesOf(string metadataXml)
        {
            var table = new DataTable();
            table.Columns.Add("Drive", typeof(string));
            if (string.IsNullOrEmpty(metadataXml)) return table;
            var drives = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in XDocument.Parse(metadataXml).Descendants().Where(e => e.Name.LocalName == "ServerProperty"))
            {
                var name = property.Elements().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value;
                var value = property.Elements().FirstOrDefault(e => e.Name.LocalName == "Value")?.Value;
                if (!FolderProperties.Contains(name) || string.IsNullOrEmpty(value) || value.Length < 2 || value[1] != ':') continue;
                drives.Add(value.Substring(0, 2).ToUpperInvariant());
            }

            foreach (var drive in drives) table.Rows.Add(drive);
            return table;
        }
    }
}
