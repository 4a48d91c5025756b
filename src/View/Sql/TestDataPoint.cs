/*
 * Pairs an identifier string with a processor-time reading stored as a double.
 */
namespace quateRo.View.Sql {
    public class TestDataPoint {
        public string Id { get; set; }
        public double PcProcessorTime { get; set; }
    }
}
