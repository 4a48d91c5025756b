// Stand-in for Visiblox.Charts' data series: the points a chart series draws, as (X, Y) pairs.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Visiblox.Charts
{
    public interface IDataPoint
    {
        object X { get; }

        object Y { get; }
    }

    /// <summary>
    /// A series' points; CollectionChanged tells the chart to draw again.
    /// </summary>
    public interface IDataSeries : INotifyCollectionChanged
    {
        IEnumerable<IDataPoint> Points { get; }
    }

    public class DataPoint<TX, TY> : IDataPoint
    {
        public DataPoint(TX x, TY y)
        {
            X = x;
            Y = y;
        }

        public TX X { get; }

        public TY Y { get; }

        object IDataPoint.X => X;

        object IDataPoint.Y => Y;
    }

    public class DataSeries<TX, TY> : ObservableCollection<DataPoint<TX, TY>>, IDataSeries
    {
        public DataSeries(IEnumerable<DataPoint<TX, TY>> points) : base(points)
        {
        }

        public IEnumerable<IDataPoint> Points => this;
    }
}
