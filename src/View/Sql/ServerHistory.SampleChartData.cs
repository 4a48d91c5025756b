/*
 * Generates random-walk sample series for charts: ChartData gives one value per point and
 * ChartDummyDataMulti gives three. Each GenerateData call creates a new Random and starts at the
 * current time with whole-number values from 20 to 39. It then adds points one minute apart, each
 * moving up or down from the previous point by less than one.
 */
using System;
using System.Collections.ObjectModel;
using NLog;

namespace quateRo.View.Sql
{
    public partial class ServerHistory
    {


        private static Logger _logger = LogManager.GetCurrentClassLogger();

        public class ChartData
        {
            public DateTime Date { get; set; }
            public double Value { get; set; }

            /// <summary>
            /// Always returns at least one point: a count of 0 or 1 yields only the starting point,
            /// and a count of 5 yields points from now to now plus four minutes.
            /// </summary>
            public static ObservableCollection<ChartData> GenerateData(int count)
            {
                var data = new ObservableCollection<ChartData>();
                var random = new Random();
                data.Add(new ChartData() { Date = DateTime.Now, Value = random.Next(20, 40) });
                for (int i = 1; i < count; i++)
                {
                    var point = new ChartData() { Date = DateTime.Now.AddMinutes(i) };
                    // A coin flip picks the direction and NextDouble picks the size in [0, 1), so
                    // 30 can become 30.42 or 29.58.
                    if (random.NextDouble() > 0.5)
                    {
                        point.Value = data[i - 1].Value + random.NextDouble();
                    }
                    else
                    {
                        point.Value = data[i - 1].Value - random.NextDouble();
                    }
                    data.Add(point);
                }
                return data;
            }
        }

        public class ChartDummyDataMulti
        {
            public DateTime Date { get; set; }
            public double Value1 { get; set; }
            public double Value2 { get; set; }
            public double Value3 { get; set; }

            public static ObservableCollection<ChartDummyDataMulti> GenerateData(int count)
            {
                var data = new ObservableCollection<ChartDummyDataMulti>();
                var random = new Random();
                data.Add(new ChartDummyDataMulti()
                {
                    Date = DateTime.Now,
                    Value1 = random.Next(20, 40),
                    Value2 = random.Next(20, 40),
                    Value3 = random.Next(20, 40)
                });
                for (int i = 1; i < count; i++)
                {
                    var point = new ChartDummyDataMulti() { Date = DateTime.Now.AddMinutes(i) };
                    // One flip sets the direction for all three series in a step, but each series
                    // gets its own step size, so they rise or fall together by different amounts.
                    if (random.NextDouble() > 0.5)
                    {
                        point.Value1 = data[i - 1].Value1 + random.NextDouble();
                        point.Value2 = data[i - 1].Value2 + random.NextDouble();
                        point.Value3 = data[i - 1].Value3 + random.NextDouble();
                    }
                    else
                    {
                        point.Value1 = data[i - 1].Value1 - random.NextDouble();
                        point.Value2 = data[i - 1].Value2 - random.NextDouble();
                        point.Value3 = data[i - 1].Value3 - random.NextDouble();
                    }
                    data.Add(point);
                }
                return data;
            }
        }
    }
}
