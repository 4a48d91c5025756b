using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Controls.Charts;
using quateRo.ViewModel.MySql;

namespace quateRo.View.MySql
{
    /// <summary>
    /// A MySQL or MariaDB server's live metrics. The DataContext is the server's MySqlServerVmDt; the charts
    /// are redrawn from its series each time it refreshes while the dashboard is visible.
    /// </summary>
    public partial class MySqlServerDashboard : UserControl
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private MySqlServerVmDt _vm;

        public MySqlServerDashboard()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lets go of the server: its refreshes no longer reach the charts.
        /// </summary>
        public void UnbindControls()
        {
            DataContext = null;
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_vm != null)
            {
                _vm.DataRefreshed -= Vm_DataRefreshed;
            }

            _vm = DataContext as MySqlServerVmDt;
            if (_vm != null)
            {
                _vm.DataRefreshed += Vm_DataRefreshed;
            }
            BindCharts();
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                BindCharts();
            }
        }

        private void Vm_DataRefreshed(object sender, EventArgs e)
        {
            // Raised on the sampling thread.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (IsVisible && sender == _vm)
                {
                    BindCharts();
                }
            }));
        }

        private void BindCharts()
        {
            var vm = _vm;
            try
            {
                Bind(ChartStatementsXAxis, vm?.StatementsSec, SeriesStatementsSec);
                Bind(ChartDmlXAxis, vm?.SelectsSec, SeriesSelectsSec);
                Bind(null, vm?.InsertsSec, SeriesInsertsSec);
                Bind(null, vm?.UpdatesSec, SeriesUpdatesSec);
                Bind(null, vm?.DeletesSec, SeriesDeletesSec);
                Bind(ChartRowsReadXAxis, vm?.RowsReadSec, SeriesRowsReadSec);
                Bind(ChartNetworkXAxis, vm?.BytesReceivedSec, SeriesBytesReceivedSec);
                Bind(null, vm?.BytesSentSec, SeriesBytesSentSec);
                Bind(ChartBufferPoolXAxis, vm?.BufferPoolReadsSec, SeriesBufferPoolReadsSec);
                Bind(ChartSlowQueriesXAxis, vm?.SlowQueriesSec, SeriesSlowQueriesSec);
                Bind(ChartCpuXAxis, vm?.CpuPc, SeriesCpuPc);
            }
            catch (InvalidOperationException ex)
            {
                // A series was being sampled while it was copied; the next refresh draws it.
                logger.Debug(ex);
            }
        }

        /// <summary>
        /// Gives the series (and the chart's time axis, when given) a copy of the points, so the
        /// sampling thread can keep adding to the view model's list.
        /// </summary>
        private static void Bind(CategoryDateTimeXAxis axis, List<KeyValuePair<DateTime, double>> points, CategorySeries series)
        {
            var copy = points?.ToList();
            if (axis != null)
            {
                axis.ItemsSource = copy;
            }
            series.ItemsSource = copy;
        }
    }
}
