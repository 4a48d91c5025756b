using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Controls.Charts;
using priteZaCommon.Vm;
using quateRo.ViewModel.Sql;

namespace quateRo.View
{
    /// <summary>
    /// A SQL Server instance's dashboard: the instance's charts (the Sql.SqlServer view), scrolled
    /// as one page, with a slider for how many of the latest data points the charts show. The
    /// DataContext is the instance's SqlServerDashboardVM.
    /// </summary>
    public partial class SqlServerDashboard : UserControl
    {
        public SqlServerDashboard()
        {
            InitializeComponent();
        }

        /// <summary>
        /// While set, selection changes that the binding makes are not saved as the user's choice.
        /// </summary>
        public bool DataBinding
        {
            get { return SqlServer1.DataBinding; }
            set { SqlServer1.DataBinding = value; }
        }

        public Grid GraphsGrid
        {
            get { return SqlServer1.GraphsGrid; }
        }

        public ComboBox comboBoxSampleSeconds
        {
            get { return SqlServer1.comboBoxSampleSeconds; }
        }

        /// <summary>
        /// The refresh interval shown in the update period combo.
        /// </summary>
        public int RefreshIntervalSecs
        {
            get { return Convert.ToInt32(((ComboBoxItem)comboBoxSampleSeconds.SelectedItem).Content); }
            set
            {
                var item = comboBoxSampleSeconds.Items.OfType<ComboBoxItem>().FirstOrDefault(x => Convert.ToInt32(x.Content) == value);
                if (item != null)
                {
                    comboBoxSampleSeconds.SelectedItem = item;
                }
            }
        }

        /// <summary>
        /// Shows the instance of the DataContext in the charts and redraws them on its refreshes.
        /// </summary>
        public async Task BindControls()
        {
            var serverVm = (DataContext as SqlServerDashboardVM)?.ParentSqlServerVM as SqlServerVMDt;
            if (SqlServer1.DataContext is SqlServerVMDt current && current != serverVm)
            {
                current.DataRefreshed -= SqlServer1.HandleSqlServerRefresh;
            }
            if (serverVm == null)
            {
                return;
            }

            if (SqlServer1.DataContext != serverVm)
            {
                SqlServer1.DataContext = serverVm;
                serverVm.DataRefreshed += SqlServer1.HandleSqlServerRefresh;
            }
            SqlServer1.RebindGraphs();
            await SqlServer1.SetYaxis(true);
            ApplyDataPointWindow();
        }

        /// <summary>
        /// Lets go of the instance; the charts' sources are released.
        /// </summary>
        public void UnbindControls()
        {
            SqlServer1.UnbindControls();
        }

        public double GetPreviousScrollPosition()
        {
            return DashboardScrollViewer.VerticalOffset;
        }

        public void UpdateGridRowScroll(double verticalOffset)
        {
            DashboardScrollViewer.ScrollToVerticalOffset(verticalOffset);
        }

        private void MonitoringSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            ApplyDataPointWindow();
        }

        /// <summary>
        /// Each chart shows the latest Value of the Maximum data points the instance keeps.
        /// </summary>
        private void ApplyDataPointWindow()
        {
            if (DataPointsText == null || SqlServer1 == null)
            {
                return;
            }

            DataPointsText.Text = ((int)MonitoringSlider.Value).ToString();
            var width = Math.Max(0.001, Math.Min(1, MonitoringSlider.Value / MonitoringSlider.Maximum));
            foreach (var chart in UIHelper.FindVisualChildren<XamDataChart>(GraphsGrid))
            {
                chart.WindowRect = new Rect(1 - width, 0, width, 1);
            }
        }
    }
}
