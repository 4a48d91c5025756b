/*
 * Three metrics for the QS graph: TotalMs, AvgMs and ExecutionCount.
 */
namespace quateRo.ViewModel
{
    public enum QSGraphMetricType
    {
        TotalMs, AvgMs, ExecutionCount
    }
}
