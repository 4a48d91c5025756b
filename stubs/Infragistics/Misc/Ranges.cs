// Stand-in for Infragistics.DateRange and Infragistics.Controls.NullableRoutedPropertyChangedEventArgs (Infragistics),
// the argument of a schedule view's SelectedTimeRangeChanged event.
using System;
using System.Windows;

namespace Infragistics
{
    public struct DateRange
    {
        public DateRange(DateTime start, DateTime end)
        {
            Start = start;
            End = end;
        }

        public DateTime Start { get; }

        public DateTime End { get; }
    }
}

namespace Infragistics.Controls
{
    public class NullableRoutedPropertyChangedEventArgs<T> : RoutedEventArgs where T : struct
    {
        public NullableRoutedPropertyChangedEventArgs(T? oldValue, T? newValue, RoutedEvent routedEvent)
            : base(routedEvent)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public T? OldValue { get; }

        public T? NewValue { get; }
    }
}
