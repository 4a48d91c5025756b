// Stand-in for Xceed.Wpf.Toolkit's IntegerUpDown: a box for a whole number between Minimum and
// Maximum, typed in or stepped with the Up/Down keys and the mouse wheel; empty text is no value.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Derives from TextBox in this stub, so it has no spinner buttons and none of the Increment,
    /// FormatString or DefaultValue properties of Xceed's IntegerUpDown.
    /// </summary>
    public class IntegerUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(int?), typeof(IntegerUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            nameof(Minimum), typeof(int), typeof(IntegerUpDown), new PropertyMetadata(int.MinValue, OnLimitChanged));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            nameof(Maximum), typeof(int), typeof(IntegerUpDown), new PropertyMetadata(int.MaxValue, OnLimitChanged));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(ValueChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(IntegerUpDown));

        public IntegerUpDown()
        {
            HorizontalContentAlignment = HorizontalAlignment.Right;
        }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        public int? Value
        {
            get { return (int?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public int Minimum
        {
            get { return (int)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public int Maximum
        {
            get { return (int)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            var box = (IntegerUpDown)d;
            var value = (int?)baseValue;
            if (!value.HasValue)
            {
                return null;
            }
            return Math.Max(box.Minimum, Math.Min(box.Maximum, value.Value));
        }

        private static void OnLimitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (IntegerUpDown)d;
            box.ShowValue();
            box.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }

        private void ShowValue()
        {
            Text = Value.HasValue ? Value.Value.ToString(CultureInfo.CurrentCulture) : string.Empty;
        }

        /// <summary>
        /// Text that is not a whole number puts the last value back.
        /// </summary>
        private void CommitText()
        {
            if (string.IsNullOrWhiteSpace(Text))
            {
                Value = null;
            }
            else if (int.TryParse(Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out int typed))
            {
                Value = typed;
            }
            ShowValue();
        }

        /// <summary>
        /// Steps by a fixed 1 here, where Xceed's control steps by its Increment property.
        /// </summary>
        private void Step(int delta)
        {
            if (IsReadOnly || !IsEnabled)
            {
                return;
            }
            CommitText();
            long next = (long)(Value ?? Math.Max(0, Minimum)) + delta;
            Value = (int)Math.Max(Minimum, Math.Min(Maximum, next));
            SelectAll();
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

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            if (IsKeyboardFocusWithin)
            {
                Step(e.Delta > 0 ? 1 : -1);
                e.Handled = true;
            }
            base.OnMouseWheel(e);
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            CommitText();
            base.OnLostKeyboardFocus(e);
        }
    }
}
