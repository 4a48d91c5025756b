// Stand-in for the schedule data of Infragistics.Controls.Schedules (Infragistics schedules): activities,
// appointments, resources, calendars, categories, the list data connector and the data manager.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Infragistics.Controls.Schedules
{
    public abstract class ActivityBase
    {
        public string Id { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public string Subject { get; set; }

        public string Description { get; set; }

        /// <summary>Category names, separated by commas; the first known one gives the colour.</summary>
        public string Categories { get; set; }

        public string OwningCalendarId { get; set; }

        public string OwningResourceId { get; set; }

        public bool IsVisible { get; set; } = true;

        /// <summary>Times are taken as they are, without time zone conversion.</summary>
        public bool IsTimeZoneNeutral { get; set; }

        /// <summary>A locked activity cannot be moved or edited.</summary>
        public bool IsLocked { get; set; }
    }

    public class Appointment : ActivityBase
    {
    }

    public class Resource
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class ResourceCalendar
    {
        private bool isVisible = true;

        internal event EventHandler Changed;

        public string Id { get; set; }

        public string Name { get; set; }

        public string OwningResourceId { get; set; }

        /// <summary>The activities of a hidden calendar are not shown.</summary>
        public bool IsVisible
        {
            get { return isVisible; }
            set
            {
                isVisible = value;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class ActivityCategory
    {
        public string CategoryName { get; set; }

        public Color? Color { get; set; }
    }

    public class ActivityCategoryCollection : ObservableCollection<ActivityCategory>
    {
    }

    public class ScheduleSettings
    {
        /// <summary>Whether categories other than the built-in ones (with their own colours) may be used.</summary>
        public bool AllowCustomizedCategories { get; set; }
    }

    /// <summary>Supplies the schedule data from lists.</summary>
    public class ListScheduleDataConnector
    {
        private IEnumerable appointmentItemsSource;
        private IEnumerable resourceItemsSource;
        private IEnumerable resourceCalendarItemsSource;
        private IEnumerable activityCategoryItemsSource;

        internal event EventHandler Changed;

        public IEnumerable AppointmentItemsSource
        {
            get { return appointmentItemsSource; }
            set { Replace(ref appointmentItemsSource, value); }
        }

        public IEnumerable ResourceItemsSource
        {
            get { return resourceItemsSource; }
            set { Replace(ref resourceItemsSource, value); }
        }

        public IEnumerable ResourceCalendarItemsSource
        {
            get { return resourceCalendarItemsSource; }
            set { Replace(ref resourceCalendarItemsSource, value); }
        }

        public IEnumerable ActivityCategoryItemsSource
        {
            get { return activityCategoryItemsSource; }
            set { Replace(ref activityCategoryItemsSource, value); }
        }

        internal IEnumerable<ActivityBase> VisibleActivities
        {
            get
            {
                var calendars = (resourceCalendarItemsSource ?? new object[0]).OfType<ResourceCalendar>().ToList();
                // Only items that are already ActivityBase objects are taken. The library's
                // connector builds activities from any data items through its property mappings,
                // and this stub has no mappings.
                return (appointmentItemsSource ?? new object[0]).OfType<ActivityBase>()
                    .Where(a => a.IsVisible)
                    .Where(a => !calendars.Any(c => c.Id == a.OwningCalendarId && !c.IsVisible));
            }
        }

        internal Color? CategoryColor(ActivityBase activity)
        {
            if (string.IsNullOrEmpty(activity.Categories) || activityCategoryItemsSource == null)
            {
                return null;
            }
            var names = activity.Categories.Split(',').Select(n => n.Trim());
            return activityCategoryItemsSource.OfType<ActivityCategory>()
                .Where(c => names.Contains(c.CategoryName))
                .Select(c => c.Color)
                .FirstOrDefault(c => c.HasValue);
        }

        private void Replace(ref IEnumerable field, IEnumerable value)
        {
            Watch(field, false);
            field = value;
            Watch(field, true);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        private void Watch(IEnumerable items, bool watch)
        {
            if (items is INotifyCollectionChanged observable)
            {
                if (watch)
                {
                    observable.CollectionChanged += OnItemsChanged;
                }
                else
                {
                    observable.CollectionChanged -= OnItemsChanged;
                }
            }
            if (items != null)
            {
                foreach (var calendar in items.OfType<ResourceCalendar>())
                {
                    calendar.Changed -= OnItemsChanged;
                    if (watch)
                    {
                        calendar.Changed += OnItemsChanged;
                    }
                }
            }
        }

        private void OnItemsChanged(object sender, EventArgs e)
        {
            if (sender is IEnumerable items)
            {
                Watch(items, true);
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ActivityDialogDisplayingEventArgs : EventArgs
    {
        internal ActivityDialogDisplayingEventArgs(ActivityBase activity)
        {
            Activity = activity;
        }

        public ActivityBase Activity { get; }
    }

    /// <summary>Holds the data connector and settings that schedule views show; it has no look of its own.</summary>
    public class XamScheduleDataManager : FrameworkElement
    {
        private ListScheduleDataConnector dataConnector;

        public XamScheduleDataManager()
        {
            Visibility = Visibility.Collapsed;
        }

        internal event EventHandler Changed;

        /// <summary>Raised before the dialog of an activity opens.</summary>
        public event EventHandler<ActivityDialogDisplayingEventArgs> ActivityDialogDisplaying;

        public ListScheduleDataConnector DataConnector
        {
            get { return dataConnector; }
            set
            {
                if (dataConnector != null)
                {
                    dataConnector.Changed -= OnConnectorChanged;
                }
                dataConnector = value;
                if (dataConnector != null)
                {
                    dataConnector.Changed += OnConnectorChanged;
                }
                OnConnectorChanged(this, EventArgs.Empty);
            }
        }

        public ScheduleSettings Settings { get; set; } = new ScheduleSettings();

        internal void RaiseActivityDialogDisplaying(ActivityBase activity)
        {
            ActivityDialogDisplaying?.Invoke(this, new ActivityDialogDisplayingEventArgs(activity));
        }

        private void OnConnectorChanged(object sender, EventArgs e)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
