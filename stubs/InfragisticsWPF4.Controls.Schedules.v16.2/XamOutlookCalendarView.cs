// Stand-in for Infragistics.Controls.Schedules.XamOutlookCalendarView and XamDateNavigator (Infragistics
// schedules): a day or week view of the data manager's appointments in time slots, with a date navigator.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Infragistics.Controls.Schedules.Primitives;

namespace Infragistics.Controls.Schedules
{
    public enum OutlookCalendarViewMode
    {
        DayViewDay,
        DayViewWeek
    }

    public class ScheduleHeaderClickEventArgs : EventArgs
    {
        internal ScheduleHeaderClickEventArgs(DateTime date)
        {
            Date = date;
        }

        public DateTime Date { get; }
    }

    /// <summary>A calendar whose selected dates set the dates that a calendar view shows.</summary>
    public class XamDateNavigator : System.Windows.Controls.Calendar
    {
        public XamDateNavigator()
        {
            SelectionMode = CalendarSelectionMode.MultipleRange;
        }

        public void SetSelectedDates(IEnumerable<DateTime> dates)
        {
            SelectedDates.Clear();
            foreach (var date in dates)
            {
                SelectedDates.Add(date.Date);
            }
            if (SelectedDates.Count > 0)
            {
                DisplayDate = SelectedDates[0];
            }
        }
    }

    public class XamOutlookCalendarView : ContentControl
    {
        public static readonly DependencyProperty DataManagerProperty = DependencyProperty.Register(
            nameof(DataManager), typeof(XamScheduleDataManager), typeof(XamOutlookCalendarView),
            new PropertyMetadata(null, OnDataManagerChanged));

        public static readonly DependencyProperty CurrentViewModeProperty = DependencyProperty.Register(
            nameof(CurrentViewMode), typeof(OutlookCalendarViewMode), typeof(XamOutlookCalendarView),
            new PropertyMetadata(OutlookCalendarViewMode.DayViewDay, OnCurrentViewModeChanged));

        public static readonly DependencyProperty TimeslotIntervalProperty = DependencyProperty.Register(
            nameof(TimeslotInterval), typeof(TimeSpan), typeof(XamOutlookCalendarView),
            new PropertyMetadata(TimeSpan.FromMinutes(30), (d, e) => ((XamOutlookCalendarView)d).Refresh()));

        internal const double SlotHeight = 20;
        private const double TimeColumnWidth = 50;

        private readonly Grid headerGrid = new Grid();
        private readonly Grid bodyGrid = new Grid();
        private readonly TextBlock rangeText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        private XamDateNavigator dateNavigator;
        private DateTime firstDate = DateTime.Today;
        private DateRange? selectedTimeRange;

        public XamOutlookCalendarView()
        {
            SelectedActivities = new ObservableCollection<ActivityBase>();
            var previous = new Button { Content = "\u25C0", Width = 24 };
            previous.Click += (s, e) => MoveDates(-1);
            var next = new Button { Content = "\u25B6", Width = 24 };
            next.Click += (s, e) => MoveDates(1);
            var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2) };
            toolbar.Children.Add(previous);
            toolbar.Children.Add(next);
            toolbar.Children.Add(rangeText);

            var layout = new DockPanel();
            DockPanel.SetDock(toolbar, Dock.Top);
            DockPanel.SetDock(headerGrid, Dock.Top);
            layout.Children.Add(toolbar);
            layout.Children.Add(headerGrid);
            layout.Children.Add(new ScrollViewer { Content = bodyGrid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = layout;
            Loaded += (s, e) => Refresh();
        }

        public event RoutedPropertyChangedEventHandler<OutlookCalendarViewMode> CurrentViewModeChanged;

        public event EventHandler<ScheduleHeaderClickEventArgs> DayHeaderClick;

        public event EventHandler<NullableRoutedPropertyChangedEventArgs<DateRange>> SelectedTimeRangeChanged;

        public XamScheduleDataManager DataManager
        {
            get { return (XamScheduleDataManager)GetValue(DataManagerProperty); }
            set { SetValue(DataManagerProperty, value); }
        }

        public OutlookCalendarViewMode CurrentViewMode
        {
            get { return (OutlookCalendarViewMode)GetValue(CurrentViewModeProperty); }
            set { SetValue(CurrentViewModeProperty, value); }
        }

        /// <summary>The length of one time slot.</summary>
        public TimeSpan TimeslotInterval
        {
            get { return (TimeSpan)GetValue(TimeslotIntervalProperty); }
            set { SetValue(TimeslotIntervalProperty, value); }
        }

        /// <summary>The navigator whose selected dates this view shows.</summary>
        public XamDateNavigator DateNavigator
        {
            get { return dateNavigator; }
            set
            {
                if (dateNavigator != null)
                {
                    dateNavigator.SelectedDatesChanged -= OnNavigatorDatesChanged;
                }
                dateNavigator = value;
                if (dateNavigator != null)
                {
                    dateNavigator.SelectedDatesChanged += OnNavigatorDatesChanged;
                }
                Refresh();
            }
        }

        public ObservableCollection<ActivityBase> SelectedActivities { get; }

        private IList<DateTime> VisibleDates
        {
            get
            {
                if (dateNavigator != null && dateNavigator.SelectedDates.Count > 0)
                {
                    firstDate = dateNavigator.SelectedDates.Min().Date;
                }
                if (CurrentViewMode == OutlookCalendarViewMode.DayViewWeek)
                {
                    var firstDay = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
                    int offset = ((int)firstDate.DayOfWeek - (int)firstDay + 7) % 7;
                    var start = firstDate.AddDays(-offset);
                    return Enumerable.Range(0, 7).Select(i => start.AddDays(i)).ToList();
                }
                if (dateNavigator != null && dateNavigator.SelectedDates.Count > 0)
                {
                    return dateNavigator.SelectedDates.Select(d => d.Date).Distinct().OrderBy(d => d).ToList();
                }
                return new List<DateTime> { firstDate };
            }
        }

        internal void SelectActivity(ActivityBase activity)
        {
            SelectedActivities.Clear();
            SelectedActivities.Add(activity);
        }

        internal void OpenActivity(ActivityBase activity)
        {
            DataManager?.RaiseActivityDialogDisplaying(activity);
        }

        private static void OnDataManagerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (XamOutlookCalendarView)d;
            if (e.OldValue is XamScheduleDataManager oldManager)
            {
                oldManager.Changed -= view.OnDataChanged;
            }
            if (e.NewValue is XamScheduleDataManager newManager)
            {
                newManager.Changed += view.OnDataChanged;
            }
            view.Refresh();
        }

        private static void OnCurrentViewModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (XamOutlookCalendarView)d;
            view.Refresh();
            view.CurrentViewModeChanged?.Invoke(view, new RoutedPropertyChangedEventArgs<OutlookCalendarViewMode>(
                (OutlookCalendarViewMode)e.OldValue, (OutlookCalendarViewMode)e.NewValue));
        }

        private void OnDataChanged(object sender, EventArgs e)
        {
            Refresh();
        }

        private void OnNavigatorDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            Refresh();
        }

        private void MoveDates(int direction)
        {
            int days = CurrentViewMode == OutlookCalendarViewMode.DayViewWeek ? 7 : VisibleDates.Count;
            var dates = VisibleDates.Select(d => d.AddDays(direction * days)).ToList();
            firstDate = dates[0];
            if (dateNavigator != null)
            {
                dateNavigator.SetSelectedDates(dates);
            }
            Refresh();
        }

        private void SelectTimeRange(DateTime start)
        {
            var old = selectedTimeRange;
            selectedTimeRange = new DateRange(start, start + TimeslotInterval);
            SelectedActivities.Clear();
            SelectedTimeRangeChanged?.Invoke(this, new NullableRoutedPropertyChangedEventArgs<DateRange>(old, selectedTimeRange, null));
        }

        /// <summary>Rebuilds the day headers, time labels and appointments.</summary>
        private void Refresh()
        {
            var dates = VisibleDates;
            var interval = TimeslotInterval > TimeSpan.Zero ? TimeslotInterval : TimeSpan.FromMinutes(30);
            int slots = (int)Math.Ceiling(TimeSpan.FromDays(1).TotalMinutes / interval.TotalMinutes);
            rangeText.Text = dates.Count == 1
                ? dates[0].ToLongDateString()
                : dates.First().ToShortDateString() + " - " + dates.Last().ToShortDateString();

            headerGrid.Children.Clear();
            headerGrid.ColumnDefinitions.Clear();
            bodyGrid.Children.Clear();
            bodyGrid.ColumnDefinitions.Clear();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(TimeColumnWidth) });
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(TimeColumnWidth) });

            var times = new Canvas { Height = slots * SlotHeight };
            int labelEvery = Math.Max(1, (int)Math.Ceiling(60 / interval.TotalMinutes));
            for (int slot = 0; slot < slots; slot += labelEvery)
            {
                var label = new TextBlock { Text = DateTime.Today.Add(TimeSpan.FromMinutes(slot * interval.TotalMinutes)).ToShortTimeString(), FontSize = 10 };
                Canvas.SetTop(label, slot * SlotHeight);
                times.Children.Add(label);
            }
            bodyGrid.Children.Add(times);

            var connector = DataManager?.DataConnector;
            var activities = connector == null ? new List<ActivityBase>() : connector.VisibleActivities.ToList();
            for (int i = 0; i < dates.Count; i++)
            {
                var date = dates[i];
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition());
                bodyGrid.ColumnDefinitions.Add(new ColumnDefinition());

                var header = new Button { Content = date.ToString("ddd d", CultureInfo.CurrentCulture), Margin = new Thickness(1, 0, 1, 0) };
                header.Click += (s, e) => DayHeaderClick?.Invoke(this, new ScheduleHeaderClickEventArgs(date));
                Grid.SetColumn(header, i + 1);
                headerGrid.Children.Add(header);

                var day = new DayPanel(date, interval, slots) { Background = SlotLines(), };
                day.MouseLeftButtonDown += (s, e) =>
                {
                    if (e.OriginalSource == day)
                    {
                        var minutes = Math.Floor(e.GetPosition(day).Y / SlotHeight) * interval.TotalMinutes;
                        SelectTimeRange(date.AddMinutes(minutes));
                    }
                };
                foreach (var activity in activities.Where(a => a.Start < date.AddDays(1) && a.End >= date))
                {
                    var color = connector.CategoryColor(activity) ?? Colors.LightSteelBlue;
                    day.Children.Add(new AppointmentPresenter(this, activity)
                    {
                        Content = activity.Subject,
                        ToolTip = activity.Description,
                        Background = new SolidColorBrush(color),
                        BorderBrush = Brushes.Gray,
                        BorderThickness = new Thickness(1)
                    });
                }
                Grid.SetColumn(day, i + 1);
                bodyGrid.Children.Add(day);
            }
        }

        private static Brush SlotLines()
        {
            var line = new GeometryDrawing(null, new Pen(Brushes.Gainsboro, 0.5), new LineGeometry(new Point(0, SlotHeight), new Point(1, SlotHeight)));
            return new DrawingBrush(line)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 1, SlotHeight),
                ViewportUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.Fill
            };
        }

        /// <summary>One day: activities placed by time, overlapping ones side by side.</summary>
        private sealed class DayPanel : Panel
        {
            private readonly DateTime date;
            private readonly TimeSpan interval;
            private readonly int slots;

            internal DayPanel(DateTime date, TimeSpan interval, int slots)
            {
                this.date = date;
                this.interval = interval;
                this.slots = slots;
            }

            protected override Size MeasureOverride(Size availableSize)
            {
                foreach (UIElement child in InternalChildren)
                {
                    child.Measure(new Size(double.IsInfinity(availableSize.Width) ? 100 : availableSize.Width, SlotHeight));
                }
                return new Size(0, slots * SlotHeight);
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                var presenters = InternalChildren.OfType<AppointmentPresenter>().OrderBy(p => p.Activity.Start).ToList();
                var laneEnds = new List<DateTime>();
                var lanes = new Dictionary<AppointmentPresenter, int>();
                foreach (var presenter in presenters)
                {
                    int lane = laneEnds.FindIndex(end => end <= presenter.Activity.Start);
                    if (lane < 0)
                    {
                        lane = laneEnds.Count;
                        laneEnds.Add(presenter.Activity.End);
                    }
                    else
                    {
                        laneEnds[lane] = presenter.Activity.End;
                    }
                    lanes[presenter] = lane;
                }
                double laneWidth = finalSize.Width / Math.Max(1, laneEnds.Count);
                foreach (var presenter in presenters)
                {
                    var start = presenter.Activity.Start < date ? date : presenter.Activity.Start;
                    var end = presenter.Activity.End > date.AddDays(1) ? date.AddDays(1) : presenter.Activity.End;
                    double top = (start - date).TotalMinutes / interval.TotalMinutes * SlotHeight;
                    double height = Math.Max(SlotHeight, (end - start).TotalMinutes / interval.TotalMinutes * SlotHeight);
                    presenter.Arrange(new Rect(lanes[presenter] * laneWidth, top, laneWidth, height));
                }
                return finalSize;
            }
        }
    }
}
