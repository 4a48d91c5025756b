// Stand-in for Visiblox.Charts' ranges: the bounds an axis shows. IRange takes bounds as objects so
// callers can set plain numbers; DoubleRange and DateTimeRange convert them.
using System;

namespace Visiblox.Charts
{
    public interface IRange
    {
        object Minimum { get; set; }

        object Maximum { get; set; }
    }

    public class DoubleRange : IRange
    {
        public double Minimum { get; set; }

        public double Maximum { get; set; }

        object IRange.Minimum
        {
            get { return Minimum; }
            set { Minimum = Convert.ToDouble(value); }
        }

        object IRange.Maximum
        {
            get { return Maximum; }
            set { Maximum = Convert.ToDouble(value); }
        }
    }

    public class DateTimeRange : IRange
    {
        public DateTime Minimum { get; set; }

        public DateTime Maximum { get; set; }

        object IRange.Minimum
        {
            get { return Minimum; }
            set { Minimum = Convert.ToDateTime(value); }
        }

        object IRange.Maximum
        {
            get { return Maximum; }
            set { Maximum = Convert.ToDateTime(value); }
        }
    }
}
