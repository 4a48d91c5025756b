/*
 * Two view models feed a radar chart that compares this server's usage against global averages and
 * maxima, expressed as percentages. GlobalUsageMetric stores four raw values (GlobalMax,
 * GlobalAvg, ThisServerAvg, ThisServerMax). Every derived percentage, difference and label is
 * recomputed on each read. Each setter raises PropertyChanged for its own property and for the
 * derived properties it lists, so bound views refresh them. RadarChartUsageMetric carries similar
 * values as plain auto-properties with no change notification.
 */
using System.ComponentModel;

namespace quateRo.ViewModel
{
    public class GlobalUsageMetric : INotifyPropertyChanged
    {
        public int CpuClass;
        public string Metric { get; set; }

        private double _globalMax;
        public double GlobalMax
        {
            get { return _globalMax; }
            set
            {
                // Returning early on an equal value keeps bindings from receiving change events
                // when nothing changed.
                if (_globalMax == value) { return; }
                _globalMax = value;
                OnPropertyChanged("GlobalMax");
                OnPropertyChanged("GlobalMaxPc");
            }
        }
        /// <summary>
        /// The global maximum is the fixed 100 reference on the chart, whatever GlobalMax holds.
        /// </summary>
        public double GlobalMaxPc
        {
            get
            {
                return 100.0;
            }
        }

        private double _globalAvg;
        public double GlobalAvg
        {
            get { return _globalAvg; }
            set
            {
                if (_globalAvg == value) { return; }
                _globalAvg = value;
                OnPropertyChanged("GlobalAvg");
                OnPropertyChanged("GlobalAvgPc");
            }
        }
        public double GlobalAvgPc
        {
            get
            {
                // For example, GlobalAvg 40 and GlobalMax 80 give 50; this is double division, so
                // a zero GlobalMax yields Infinity or NaN instead of throwing.
                return (GlobalAvg / GlobalMax) * 100.0;
            }
        }

        private double _thisServerAvg;
        public double ThisServerAvg
        {
            get { return _thisServerAvg; }
            set
            {
                if (_thisServerAvg == value) { return; }
                _thisServerAvg = value;
                // These notifications cover the derived properties that read ThisServerAvg, so
                // labels and fill fractions update together.
                OnPropertyChanged("ThisServerAvg");
                OnPropertyChanged("ThisServerAvgPc");
                OnPropertyChanged("ThisServerAvgNegativeDiffZeroOne");
                OnPropertyChanged("ThisServerAvgPositiveDiffZeroOne");
                OnPropertyChanged("ThisServerAvgNegativeDiffString");
                OnPropertyChanged("ThisServerAvgPositiveDiffString");
            }
        }
        public double ThisServerAvgPc
        {
            get
            {
                return (ThisServerAvg / GlobalAvg) * 100.0;
            }
        }
        /// <summary>
        /// This is the signed distance of ThisServerAvgPc from 100, so 120 gives 20, 95 gives -5,
        /// and exactly 100 gives 0.
        /// </summary>
        public double ThisServerAvgPcDiff
        {
            get
            {
                double diff = 0.0;
                if (ThisServerAvgPc > 100.0) { diff = ThisServerAvgPc - 100.0; }
                if (ThisServerAvgPc < 100.0) { diff = (100.0 - ThisServerAvgPc) * -1; }
                return diff;
            }
        }
        /// <summary>
        /// This is the fraction of the global average by which this server falls short, for example
        /// 95 against 100 gives 0.05; it is 0 when this server is at or above the average.
        /// </summary>
        public double ThisServerAvgNegativeDiffZeroOne
        {
            get
            {
                double diff = ThisServerAvgPc;
                if(ThisServerAvg < GlobalAvg)
                {
                    diff = (GlobalAvg - ThisServerAvg) / GlobalAvg;
                    return diff;
                }
                return 0.0;
            }
        }
        /// <summary>
        /// A gap of under 10 points keeps one decimal, so -5 gives "-5.0" and -25 gives "-25"; the
        /// result is empty unless this server is below the global average.
        /// </summary>
        public string ThisServerAvgNegativeDiffString
        {
            get
            {
                if (ThisServerAvgPcDiff < 0.0)
                {
                    if(ThisServerAvgPcDiff > -10.0) { return ThisServerAvgPcDiff.ToString("N1"); }
                    return ThisServerAvgPcDiff.ToString("N0");
                }
                return "";
            }
        }
        /// <summary>
        /// The excess is measured against this server's own average, not the global one, so 120
        /// against 100 gives 20/120, about 0.167; it is 0 when at or below.
        /// </summary>
        public double ThisServerAvgPositiveDiffZeroOne
        {
            get
            {
                double diff = ThisServerAvgPc;
                if (ThisServerAvg > GlobalAvg)
                {
                    diff = (ThisServerAvg - GlobalAvg) / ThisServerAvg;
                    return diff;
                }
                return 0.0;
            }
        }
        /// <summary>
        /// The plus sign is added by hand because positive numbers format without a sign, so 20
        /// gives "+20" and 5 gives "+5.0".
        /// </summary>
        public string ThisServerAvgPositiveDiffString
        {
            get
            {
                if (ThisServerAvgPcDiff > 0.0)
                {
                    if (ThisServerAvgPcDiff < 10.0) { return "+" + ThisServerAvgPcDiff.ToString("N1"); }
                    return "+" + ThisServerAvgPcDiff.ToString("N0");
                }
                return "";
            }
        }

        private double _thisServerMax;
        public double ThisServerMax
        {
            get { return _thisServerMax; }
            set
            {
                if (_thisServerMax == value) { return; }
                _thisServerMax = value;
                OnPropertyChanged("ThisServerMax");
                OnPropertyChanged("ThisServerMaxPc");
                OnPropertyChanged("ThisServerMaxDiffZeroOne");
            }
        }
        public double ThisServerMaxPc
        {
            get
            {
                return (ThisServerMax / GlobalMax) * 100.0;
            }
        }
        public double ThisServerMaxDiffZeroOne
        {
            get
            {
                // The result is negative when this server's maximum is under the global one, for
                // example 60 against 80 gives -20/60, about -0.333.
                return (ThisServerMax - GlobalMax) / ThisServerMax;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The event is raised only while at least one handler is attached.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    public class RadarChartUsageMetric
    {
        public string Metric { get; set; }
        public double GlobalAvg { get; set; }
        public double GlobalAvgPc
        {
            get
            {
                return 100.0;
            }
        }
        public double GlobalMax { get; set; }
        public double ThisServerAvg { get; set; }
        /// <summary>
        /// For example, ThisServerAvg 50 against GlobalAvg 40 gives 125.
        /// </summary>
        public double ThisServerPcOfGlobalAvg
        {
            get
            {
                return (ThisServerAvg / GlobalAvg) * 100.0;
            }
        }
    }
}
