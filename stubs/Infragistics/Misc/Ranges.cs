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

        public DateTime Start { get; private set; }

        public DateTime End { get; private set; }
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

        public T? OldValue { get; private set; }

        public T? NewValue { get; private set; }
    }
}
