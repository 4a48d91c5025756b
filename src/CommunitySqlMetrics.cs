namespace quateRo
{
    /// <summary>
    /// The averages of the SQL Server community that the charts draw beside a server's own lines
    /// when community averages are shown. They stay at zero until a metrics source fills them.
    /// </summary>
    public class CommunitySqlMetrics
    {
        /// <summary>
        /// These are plain settable doubles with no checks or locking. A value is kept exactly as
        /// set, and a reader on another thread may see some values updated and others not.
        /// </summary>
        public double AvgActiveSessions { get; set; }
        public double AvgAllSessions { get; set; }
        public double AvgBackup { get; set; }
        public double AvgBatches { get; set; }
        public double AvgBlockedSessions { get; set; }
        public double AvgBlockingSessions { get; set; }
        public double AvgBufferIoReads { get; set; }
        public double AvgBufferIoWrites { get; set; }
        public double AvgBufferLookups { get; set; }
        public double AvgBufferMbUsed { get; set; }
        public double AvgBufferRatio { get; set; }
        public double AvgBufferReadAhead { get; set; }
        public double AvgBufferWrites { get; set; }
        public double AvgBulkInsert { get; set; }
        public double AvgCompilations { get; set; }
        public double AvgCpuMs { get; set; }
        /// <summary>
        /// AvgCpuPcOther, AvgCpuPcSql and AvgCpuPcTotal are stored separately, and nothing here
        /// keeps them consistent with one another.
        /// </summary>
        public double AvgCpuPcOther { get; set; }
        public double AvgCpuPcSql { get; set; }
        public double AvgCpuPcTotal { get; set; }
        public double AvgDiskReads { get; set; }
        public double AvgDiskWrites { get; set; }
        public double AvgIndexLookups { get; set; }
        public double AvgIndexScans { get; set; }
        public double AvgIndexSeeks { get; set; }
        public double AvgIndexUpdates { get; set; }
        public double AvgNetworkReceived { get; set; }
        public double AvgNetworkSent { get; set; }
        public double AvgPhysicalMbUsed { get; set; }
        public double AvgPlanRatio { get; set; }
        public double AvgReCompilations { get; set; }
        public double AvgTempDbFree { get; set; }
        public double AvgTempDbUsed { get; set; }
        public double AvgTransSec { get; set; }
    }
}
