using System;
using System.Data;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// An Analysis Services instance as the SSAS database and counter models read it: its
    /// sessions, the memory of its objects and the drives of its folders. The program monitors no
    /// SSAS server (see the README), so nothing fills these tables or raises DataRefreshed.
    /// </summary>
    public class SsasServer
    {
        public event EventHandler DataRefreshed;

        /// <summary>The release year, e.g. "2016".</summary>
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
    }
}
