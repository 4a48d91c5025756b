// Stand-in for Visiblox.Charts' logarithmic axis: values are placed by their base-10 logarithm, so
// each decade takes the same space. Values at or below zero sit at the axis' smallest position.
using System;
using System.Globalization;
using Visiblox.Charts.Primitives;

namespace Visiblox.Charts
{
    public class LogarithmicAxis : AxisBase<double>
    {
        private const double Smallest = 1e-9;

        public override IRange CreateRange()
        {
            return new DoubleRange();
        }

        internal override double ToDouble(object value)
        {
            return Math.Log10(Math.Max(Smallest, Convert.ToDouble(value, CultureInfo.InvariantCulture)));
        }

        internal override string Format(double value)
        {
            return Math.Pow(10, value).ToString("G4", CultureInfo.CurrentCulture);
        }
    }
}
