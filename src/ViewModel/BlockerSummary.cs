/*
 * Holds one summary row: a count, the SQL text, its estimated plan and database, plus totals of
 * wait time, I/O, memory and CPU.
 */
namespace quateRo.ViewModel
{
    public class BlockerSummary
    {
        public int Count { get; set; }
        public string Sql { get; set; }
        public string EstPlan { get; set; }
        public string Database { get; set; }
        public long TotalWaitMs { get; set; }
        public long TotalIo { get; set; }
        public long TotalMemKb { get; set; }
        public long TotalCpuMs { get; set; }
    }
}
