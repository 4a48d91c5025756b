namespace quateRo.ViewModel.Pg
{
    /// <summary>
    /// One sample for the wait graph: a timestamp plus a count per wait category, held as doubles
    /// for plotting.
    /// </summary>
    public class WaitTypeGraphPoint
    {
		/// <summary>
		/// Point in time recording wait counts.
		/// </summary>
		public System.DateTime TimeStamp { get; set; }
		/// <summary>
		/// Number of Activity waits at point in time
		/// </summary>
		public double ActivityCount { get; set; }
		/// <summary>
		 /// Number of LWLock waits at point in time
		 /// </summary>
		public double LWLockCount { get; set; }
		/// <summary>
		/// Number of Timeout waits at point in time
		/// </summary>
		public double TimeoutCount { get; set; }
		/// <summary>
		/// Number of Client waits at point in time
		/// </summary>
		public double ClientCount { get; set; }
		/// <summary>
		 /// Number of Extension waits at point in time
		 /// </summary>
		public double ExtensionCount { get; set; }
		/// <summary>
		/// Number of BufferPin waits at point in time
		/// </summary>
		public double BufferPinCount { get; set; }
		/// <summary>
		/// Number of IO waits at point in time
		/// </summary>
		public double IOCount { get; set; }
		/// <summary>
		/// Number of IPC waits at point in time
		/// </summary>
		public double IPCCount { get; set; }
		/// <summary>
		/// Number of Lock waits at point in time
		/// </summary>
		public double LockCount { get; set; }

		/// <summary>
		/// Only the timestamp is set here, so every category count stays 0 until assigned, and an
		/// unset category plots as zero waits.
		/// </summary>
		public WaitTypeGraphPoint(System.DateTime timeStamp)
		{
			this.TimeStamp = timeStamp;
		}
	}
}
