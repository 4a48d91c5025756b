/*
 * A plain data holder for one scheduler's statistics: its identifiers, worker counts, runnable
 * tasks and pending I/O, all as doubles.
 */
namespace quateRo.ViewModel.Sql
{
    public class SchedulerData
    {
        public double SchedulerId { get; set; }
        public double CpuId { get; set; }
        public double TotalWorkers { get; set; }
        public double ActiveWorkers { get; set; }
        public double InActiveWorkers { get; set; }
        public double RunnableTasks { get; set; }
        public double PendingIo { get; set; }
    }
}
