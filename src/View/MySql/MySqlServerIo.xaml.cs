/*
 * Hosts the MySQL server I/O view, whose tabs each show one breakdown: latest file I/Os, file
 * latencies or wait latencies, all fetched through a MySqlServerIoVmDt. The view model is taken
 * from DataContextChanged, and only when it has that type. Each tab loads lazily: when it becomes
 * visible and the view model's matching refreshed flag is still false, the handler asks for that
 * data. Each tab's own button reloads the data whenever it is clicked, whatever the flag says.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Controls;
using System.Windows.Input;
using Xceed.Wpf.Toolkit;

namespace quateRo.View.MySql
{
    /// <summary>
    /// Interaction logic for MySqlServerIo.xaml
    /// </summary>
    public partial class MySqlServerIo : UserControl, IExcelExportable
    {
        /// <summary>
        /// Null until a MySqlServerIoVmDt DataContext arrives; the button and visibility handlers
        /// use it without checking, so the context must be set before a tab is shown or a refresh
        /// is clicked.
        /// </summary>
        private ViewModel.MySql.MySqlServerIoVmDt _vm;
        public MySqlServerIo()
        {
            InitializeComponent();
        }
        public void ExportExcel()
        {
        }


        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await Refresh();
        }
        public async Task Refresh( )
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

        private void tabControlMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private async void LatestFileIosRefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // A direct reload of one breakdown, independent of the lazy-load flag checked in the
            // visibility handlers.
            await _vm.RefreshLatestFileIos();
        }
        private async void FileLatencyRefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await _vm.RefreshFileLatencies();
        }
        private async void WaitLatencyRefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await _vm.RefreshWaitLatencies();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is ViewModel.MySql.MySqlServerIoVmDt)
            {
                _vm = (ViewModel.MySql.MySqlServerIoVmDt)e.NewValue;

            }
        }
        private async void tabWaitLatency_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Loads only when the tab becomes visible and the wait-latency data has not yet been
            // refreshed; hiding the tab (NewValue false) never loads.
            if ((bool)e.NewValue && !_vm.HasIoGlobalByWaitByLatenciesRefreshed)
            {
                await _vm.RefreshWaitLatencies();
            }
        }

        private async void tabFileLatency_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Loads the file latencies on first showing only; later showings skip the load once
            // the view model reports them refreshed.
            if ((bool)e.NewValue && !_vm.HasIoGlobalByFileByLatenciesRefreshed)
            {
                await _vm.RefreshFileLatencies();
            }
        }

        private async void tabLatestFileIosViewSource_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue && !_vm.HasLatestFileIosRefreshed)
            {
                await _vm.RefreshLatestFileIos();
            }
        }
    }
}
