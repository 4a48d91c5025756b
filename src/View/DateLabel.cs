/*
 * A chart x-axis label that shows its own Date in a format chosen by comparing it with its sibling
 * labels. Once Chart is set, the label listens for the chart's RefreshCompleted event and calls
 * Update. Update finds every DateLabel under the chart's horizontal axis label panel and sorts
 * them by Date. It then picks the coarsest unit (years, months, days, hours, minutes) in which no
 * two neighbouring labels share a value, and formats Date for that unit. Labels keep no shared
 * list; every query rereads them from the chart's visual tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Automation.Peers;
using Infragistics.Controls.Charts;
using System.Collections;
using System.Windows.Controls.Primitives;


namespace quateRo.View
{
    public class DateLabel : ContentControl
    {
        #region Properties
        public XamDataChart Chart { get { return (XamDataChart)GetValue(ChartProperty); } set { SetValue(ChartProperty, value); } }
        /// <summary>
        /// Setting Chart hooks this label into that chart's refresh cycle through OnChartChanged.
        /// </summary>
        public static readonly DependencyProperty ChartProperty = DependencyProperty.Register("Chart", typeof(XamDataChart), typeof(DateLabel),
            new PropertyMetadata(null, (o, e) => (o as DateLabel).OnChartChanged(e.OldValue, e.NewValue)));

        public DateTime Date { get { return (DateTime)GetValue(DateProperty); } set { SetValue(DateProperty, value); } }
        public static readonly DependencyProperty DateProperty = DependencyProperty.Register("Date", typeof(DateTime), typeof(DateLabel),
            new PropertyMetadata(DateTime.MinValue, (o, e) => (o as DateLabel).OnDateChanged(e.OldValue, e.NewValue)));
        #endregion

        private StackPanel _stack = new StackPanel();
        private TextBlock _firstLine = new TextBlock();

        public DateLabel()
        {
            _firstLine.HorizontalAlignment = HorizontalAlignment.Center;

            _stack.Children.Add(_firstLine);

            Content = _stack;
        }

        /// <summary>
        /// By the time this callback runs, Chart already returns newValue, so SetupEvents
        /// subscribes to the new chart. The old chart is unsubscribed first so a replaced chart
        /// stops driving Update. Delegates built from the same method and target compare equal, so
        /// the -= removes the handler that SetupEvents added.
        /// </summary>
        private void OnChartChanged(object oldValue, object newValue)
        {
            if (oldValue != null)
            {
                ((XamDataChart)oldValue).RefreshCompleted -= new Infragistics.Controls.RefreshCompletedEventHandler(Chart_RefreshCompleted);
            }
            if (newValue != null)
            {
                (this as DateLabel).SetupEvents();
            }
        }

        private void SetupEvents()
        {
            Chart.RefreshCompleted += new Infragistics.Controls.RefreshCompletedEventHandler(Chart_RefreshCompleted);
        }

        private void CleanupEvents()
        {
            Chart.RefreshCompleted -= new Infragistics.Controls.RefreshCompletedEventHandler(Chart_RefreshCompleted);
        }


        private void Chart_RefreshCompleted(object sender, EventArgs e)
        {
            Update();
        }

        private void OnDateChanged(object oldValue, object newValue)
        {
        }

        /// <summary>
        /// Ordered from coarsest to finest; DetermineAxisScale tests them in this order.
        /// </summary>
        private enum AxisScale
        {
            Years
                ,
            Months
                ,
            Days
                ,
            Hours
                ,
            Minutes
                ,
            Unknown
        }
        /// <summary>
        /// AreLabelsValid must pass first: DetermineAxisScale reads the first and last sorted
        /// labels and every label's Date, which would throw on an empty list or a null entry.
        /// </summary>
        public void Update()
        {
            if (!AreLabelsValid())
                return;
            _firstLine.Text = "";
            var axisScale = DetermineAxisScale();
            if (axisScale == AxisScale.Unknown)
                return;
            var isDifferent = ShouldDisplayDifferentiator(axisScale);
            var firstFormat = GetFirstLineFormat(axisScale);
            var secondFormat = GetSecondLineFormat(axisScale);

            // Custom DateTime patterns use the current culture; for example, 2021-03-05 14:30 at
            // Hours scale gives "14:30".
            var first = Date.ToString(firstFormat);
            var second = Date.ToString(secondFormat);
            _firstLine.Text = first;
        }

        /// <summary>
        /// Determines wether the current set of labels in the chart has valid values.
        /// </summary>
        /// <returns>False if the labels/dates are not set properly, which precludes any formatting or evaluation. True if labels/dates are valid.</returns>
        private bool AreLabelsValid()
        {
            // The labels are read from the chart's visual tree once.
            var labels = GetDateLabels().ToList();
            // Null entries come from label containers that hold no DateLabel; see GetDateLabels.
            if (labels.Count == 0 || labels.Any(d => d == null))
                return false;
            return true;
        }

        /// <summary>
        /// The checks run from coarsest to finest. At Hours or Minutes, a label that starts a new
        /// year gets "MM/dd/yyyy", one that starts a new month gets "MM/dd", and one that starts a
        /// new day gets "dd".
        /// </summary>
        private string GetSecondLineFormat(AxisScale scale)
        {
            switch (scale)
            {
                case AxisScale.Years:
                    return "";
                case AxisScale.Months:
                    return "yyyy";
                case AxisScale.Days:
                    if (ShouldDisplayDifferentiator(AxisScale.Months))
                        return "MM/yyyy";
                    else
                        return "MM";
                case AxisScale.Hours:
                    if (ShouldDisplayDifferentiator(AxisScale.Months))
                        return "MM/dd/yyyy";
                    if (ShouldDisplayDifferentiator(AxisScale.Days))
                        return "MM/dd";
                    if (ShouldDisplayDifferentiator(AxisScale.Hours))
                        return "dd";
                    return "";
                case AxisScale.Minutes:
                    if (ShouldDisplayDifferentiator(AxisScale.Months))
                        return "MM/dd/yyyy";
                    if (ShouldDisplayDifferentiator(AxisScale.Days))
                        return "MM/dd";
                    if (ShouldDisplayDifferentiator(AxisScale.Hours))
                        return "dd";
                    return "";
                default:
                    return "";
            }
        }

        private string GetFirstLineFormat(AxisScale scale)
        {
            switch (scale)
            {
                case AxisScale.Years:
                    return "yyyy";
                case AxisScale.Months:
                    return "MMM";
                case AxisScale.Days:
                    return "dd";
                case AxisScale.Hours:
                    // "HH" is the 24-hour clock, so 01:00 and 13:00 print differently.
                    return "HH:mm";
                case AxisScale.Minutes:
                    return "HH:mm:ss";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns true when this label is the earliest, in date order, of a run sharing the key of
        /// the next coarser unit: Year for Months, Month for Days, Day for Hours, Hour for Minutes,
        /// a constant for Years. No key equals -1, so the earliest label always returns true. For
        /// Nov 2020, Dec 2020, Jan 2021 at Months: true, false, true.
        /// </summary>
        private bool ShouldDisplayDifferentiator(AxisScale scale)
        {
            var sortedItems = GetSortedLabels();
            Func<DateTime, int> func = (d) => 0;
            switch (scale)
            {
                case AxisScale.Years:
                    func = (d) => 0;
                    break;
                case AxisScale.Months:
                    func = (d) => d.Year;
                    break;
                case AxisScale.Days:
                    func = (d) => d.Month;
                    break;
                case AxisScale.Hours:
                    func = (d) => d.Day;
                    break;
                case AxisScale.Minutes:
                    func = (d) => d.Hour;
                    break;
            }
            var comparable = -1;

            foreach (var item in sortedItems)
            {
                var itemValue = func(item.Date);
                if (comparable != itemValue)
                {
                    comparable = itemValue;
                    // Labels are matched by reference, so this label must itself sit under the
                    // chart's label panel, or the method returns false.
                    if (item == this)
                        return true;
                }
                if (item == this)
                    break;
            }
            return false;
        }

        /// <summary>
        /// Deferred query: each enumeration rereads the visual tree and sorts again; orderby is
        /// stable, so equal dates keep panel order.
        /// </summary>
        private IEnumerable<DateLabel> GetSortedLabels()
        {
            var labels = GetDateLabels();
            var sortedItems = from item in labels
                              orderby item.Date
                              select item;
            return sortedItems;
        }

        /// <summary>
        /// Takes the first HorizontalAxisLabelPanel under the chart, then the first DateLabel
        /// inside each ContentControl child; a child without one yields null. Returns an empty
        /// sequence when no panel is found.
        /// </summary>
        private IEnumerable<DateLabel> GetDateLabels()
        {
            var labelPanel = (Infragistics.Windows.Utilities.GetDescendantFromType(Chart, typeof(HorizontalAxisLabelPanel), false) as HorizontalAxisLabelPanel);
            if (labelPanel == null)
                return Enumerable.Empty<DateLabel>();
            var stackItems = from item in labelPanel.Children.OfType<ContentControl>()
                             select (DateLabel)Infragistics.Windows.Utilities.GetDescendantFromType(item, typeof(DateLabel), false);
            return stackItems;
        }

        /// <summary>
        /// Example: 2021-01-01, 2021-02-01, 2021-03-01 repeat year 2021 but have distinct months 1,
        /// 2, 3, giving Months. If Years, Months, Days and Hours all repeat somewhere, the result
        /// is Minutes.
        /// </summary>
        private AxisScale DetermineAxisScale()
        {
            var sortedItems = GetSortedLabels();

            var firstItem = sortedItems.FirstOrDefault().Date;
            var lastItem = sortedItems.Last().Date;

            if (!HasRepeats(AxisScale.Years, sortedItems))
                return AxisScale.Years;

            if (!HasRepeats(AxisScale.Months, sortedItems))
                return AxisScale.Months;

            if (!HasRepeats(AxisScale.Days, sortedItems))
                return AxisScale.Days;

            if (!HasRepeats(AxisScale.Hours, sortedItems))
                return AxisScale.Hours;

            return AxisScale.Minutes;
        }

        /// <summary>
        /// Each label is compared only with the one before it, so equal values that are not
        /// adjacent are not repeats. No date part equals -1, so the first label never matches.
        /// </summary>
        private bool HasRepeats(AxisScale scale, IEnumerable<DateLabel> sorted)
        {
            Func<DateTime, int> func = (d) => 0;
            switch (scale)
            {
                case AxisScale.Years:
                    func = (d) => d.Year;
                    break;
                case AxisScale.Months:
                    func = (d) => d.Month;
                    break;
                case AxisScale.Days:
                    func = (d) => d.Day;
                    break;
                case AxisScale.Hours:
                    func = (d) => d.Hour;
                    break;
                case AxisScale.Minutes:
                    func = (d) => d.Minute;
                    break;
            }
            int compare = -1;
            foreach (var it in sorted)
            {
                int value = func(it.Date);
                if (compare == value)
                {
                    return true;
                }
                if (compare != value)
                    compare = value;
            }
            return false;
        }

        private object GetItem(IEnumerable enumerable, int index)
        {
            if (enumerable is IList)
            {
                return (enumerable as IList)[index];
            }
            return enumerable.OfType<object>().Skip(index).First();

        }
    }
}
