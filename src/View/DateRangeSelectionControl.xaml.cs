using System;
using System.Windows;
using System.Windows.Controls;

namespace quateRo.View
{
    /// <summary>
    /// Edits the DtDtpStart to DtDtpEnd range of the DataContext (a view model with a controllable
    /// date range) and raises RefreshButtonClick when the user asks for the range's data.
    /// </summary>
    public partial class DateRangeSelectionControl : UserControl
    {
        public event EventHandler RefreshButtonClick;

        public DateRangeSelectionControl()
        {
            InitializeComponent();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // A date still being typed is written to the view model before the refresh reads it.
            StartText.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            EndText.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            RefreshButtonClick?.Invoke(this, EventArgs.Empty);
        }
    }
}
