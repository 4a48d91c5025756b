/*
 * Holds one drive's aggregated disk statistics as settable properties, with no logic or checks of
 * its own, so the code that fills it sets every value.
 */
namespace quateRo.ViewModel
{
	public class DriveSummary
	{
		public string DriveName { get; set; }
		public float PcNonInstanceReads { get; set; }
		public float PcNonInstanceWrites { get; set; }
		public float AvgPcDiskTime { get; set; }
		public float AvgPcDiskIdle { get; set; }
		/// <summary>
		/// The millisecond timings are double, while every other numeric figure here is float.
		/// </summary>
		public double AvgReadDiskTimeMs { get; set; }
		public double MaxReadDiskTimeMs { get; set; }
		public double AvgWriteDiskTimeMs { get; set; }
		public double MaxWriteDiskTimeMs { get; set; }
		public float MinFreeMb { get; set; }
		public float AvgDiskQueueLength { get; set; }
		public float MaxDiskQueueLength { get; set; }
		public float TotalReads { get; set; }
		public float TotalWrites { get; set; }
	}
}
