// Stand-in for Xceed.Wpf.Toolkit's TimePicker: a box for a time of day, typed in or stepped by a
// minute with the Up/Down keys; Value keeps today's date with the chosen time, empty is no value.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Derives from TextBox in this stub, so it has no drop-down list of times and none of the
    /// StartTime, EndTime, TimeInterval or Format properties of Xceed's TimePicker.
    /// </summary>
    public class TimePicker : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(DateTime?), typeof(TimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(ValueChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(TimePicker));

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        public DateTime? Value
        {
            get { return (DateTime?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (TimePicker)d;
            picker.ShowValue();
            picker.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }

        private void ShowValue()
        {
            Text = Value.HasValue ? Value.Value.ToString("t", CultureInfo.CurrentCulture) : string.Empty;
        }

        /// <summary>
        /// Text that is not a time puts the last value back.
        /// </summary>
        private void CommitText()
        {
            if (string.IsNullOrWhiteSpace(Text))
            {
                Value = null;
            }
            else if (DateTime.TryParse(Text.Trim(), CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out DateTime typed))
            {
                Value = (Value ?? DateTime.Today).Date + typed.TimeOfDay;
            }
            ShowValue();
        }

        /// <summary>
        /// Steps the whole time by one minute and wraps at midnight on the same date, where Xceed's
        /// picker steps whichever part of the time the caret is in.
        /// </summary>
        private void Step(int minutes)
        {
            if (IsReadOnly || !IsEnabled)
            {
                return;
            }
            CommitText();
            DateTime current = Value ?? DateTime.Today;
            Value = current.Date + TimeSpan.FromMinutes((current.TimeOfDay.TotalMinutes + minutes + 1440) % 1440);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Up:
                    Step(1);
                    e.Handled = true;
                    break;
                case Key.Down:
                    Step(-1);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    CommitText();
                    break;
            }
            base.OnPreviewKeyDown(e);
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            CommitText();
            base.OnLostKeyboardFocus(e);
        }
    }
}
