/*
 * Code-behind for a WPF user control that loads memory-usage data through its view model in three
 * tabs: by user, by host and by event types. The data-context handler stores the view model. Each
 * tab's visibility handler asks the view model to refresh only when the tab turns visible and the
 * view model reports that data as not yet refreshed. Each refresh button reloads without that
 * check. The visibility and click handlers dereference the stored view model with the
 * null-forgiving operator, so they assume a matching data context was set first.
 */
#nullable enable
using Infragistics.Controls.Grids;
using quateRo.ViewModel.MySql;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Label = System.Windows.Controls.Label;

namespace quateRo.View.MySql
{
    /// <summary>
    /// Interaction logic for MySqlServerMemory.xaml
    /// </summary>
    public partial class MySqlServerMemory : UserControl
    {
        /// <summary>
        /// Set only when the new data context is a MySqlServerMemoryVmDt; a data context of any
        /// other type leaves the earlier value in place.
        /// </summary>
        private MySqlServerMemoryVmDt? _vm;
        public MySqlServerMemory()
        {
            InitializeComponent();

        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is MySqlServerMemoryVmDt newVmDt)
            {
                _vm = newVmDt;
            }
        }

        /// <summary>
        /// Declared async void as an event handler, so an exception from the refresh surfaces on
        /// the UI dispatcher rather than going back to a caller.
        /// </summary>
        private async void tabByUser_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            bool isVisible = (bool)e.NewValue;
            // Testing isVisible first means hiding the tab never loads anything, and the flag
            // skips the load once the view model reports the data refreshed.
            if (isVisible && !_vm!.HasMemoryByUserByCurrentBytesRefreshed)
            {
                await _vm.RefreshMemoryByUserByCurrentBytes();
            }

        }

        /// <summary>
        /// Ignores the refreshed flag, so it always reloads.
        /// </summary>
        private async void ByUserRefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await _vm!.RefreshMemoryByUserByCurrentBytes();
        }

        private async void tabByHost_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            bool isVisible = (bool)e.NewValue;
            if (isVisible && !_vm!.HasMemoryByHostByCurrentBytesRefreshed)
            {
                await _vm.RefreshMemoryByHostByCurrentBytes();
            }
        }

        private async void ByHostRefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await _vm!.RefreshMemoryByHostByCurrentBytes();
        }

        /// <summary>
        /// Same lazy-load pattern, but for the global figures behind the event types tab.
        /// </summary>
        private async void tabByEventTypes_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            bool isVisible = (bool)e.NewValue;
            if (isVisible && !_vm!.HasMemoryGlobalByCurrentBytesRefreshed)
            {
                await _vm.RefreshMemoryGlobalByCurrentBytes();
            }
        }

        private async void ByEventTypesRefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await _vm!.RefreshMemoryGlobalByCurrentBytes();
        }


        private void tabControlMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void dataGridIo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void dataGridIo_KeyDown(object sender, KeyEventArgs e)
        {
        }

        private void dataGridIo_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void dataGridIo_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void dataGridIo_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
