/*
 * RadarChartWaitStat extends WaitStatInfo with this server's average total, resource and signal
 * wait times. It expresses each one as a percentage of the matching inherited global average. The
 * global figures are fixed at 100 as the chart's reference ring. Every percentage is computed on
 * each read, and nothing raises change notifications.
 */
using priteZaCommon.Model.Sql;

namespace quateRo.ViewModel
{
    public class RadarChartWaitStat : WaitStatInfo
    {
        public string Metric { get; set; }

        public double GlobalAvgWaitTimePc
        {
            get
            {
                return 100.0;
            }
        }
        public double GlobalAvgResourceWaitTimePc
        {
            get
            {
                return 100.0;
            }
        }
        public double GlobalAvgSignalWaitTimePc
        {
            get
            {
                return 100.0;
            }
        }

        public double ThisServerAvgWaitTime { get; set; }
        public double ThisServerPcOfGlobalAvgWaitTime
        {
            get
            {
                // For example, 30 against an AvgWaitTime of 20 gives 150; a zero global average
                // yields Infinity or NaN from the double division.
                return (ThisServerAvgWaitTime / AvgWaitTime) * 100.0;
            }
        }
        public double ThisServerAvgResourceWaitTime { get; set; }
        public double ThisServerPcOfGlobalAvgResourceWaitTime
        {
            get
            {
                return (ThisServerAvgResourceWaitTime / AvgResourceWaitTime) * 100.0;
            }
        }
        public double ThisServerAvgSignalWaitTime { get; set; }
        public double ThisServerPcOfGlobalAvgSignalWaitTime
        {
            get
            {
                return (ThisServerAvgSignalWaitTime / AvgSignalWaitTime) * 100.0;
            }
        }
    }
}
