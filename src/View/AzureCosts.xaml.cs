using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Controls.Grids;
using NLog;
using priteZaCommon.Model.Azure;

namespace quateRo.View
{
    /// <summary>
    /// What the Azure SQL servers, databases and elastic pools cost over a recent period, from the
    /// Azure cost data that the app registration of the cloud provider settings can read.
    /// </summary>
    public partial class AzureCosts : UserControl
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private bool _loading;
        private bool _hasLoaded;

        public AzureCosts()
        {
            InitializeComponent();
        }

        private async void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The costs load the first time the page is shown; later on Refresh or a new period.
            if ((bool)e.NewValue && !_hasLoaded)
            {
                await LoadCosts();
            }
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadCosts();
        }

        private async void PeriodCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_hasLoaded)
            {
                await LoadCosts();
            }
        }

        private async Task LoadCosts()
        {
            if (_loading)
            {
                return;
            }

            _loading = true;
            MessageText.Text = "";
            try
            {
                var monitor = new AzureCostMonitor();
                // The service keeps its own copy of the cloud settings.
                if (App.IsConnectedToPriteZaService && App.ServiceOptionsData != null)
                {
                    var so = App.ServiceOptionsData;
                    monitor.LoadCredentials(so.AzureClientId, so.AzureTenantId, so.AzureClientSecretHash);
                }
                else
                {
                    var s = Properties.Settings.Default;
                    monitor.LoadCredentials(s.AzureClientId, s.AzureTenantId, s.AzureClientSecretHash);
                }

                if (!monitor.HasCredentials)
                {
                    MessageText.Text = "Enter the Azure tenant, client id and client secret in the cloud provider settings to see costs.";
                    return;
                }

                BusyIndicator1.IsBusy = true;
                var days = int.Parse((string)((ComboBoxItem)PeriodCombo.SelectedItem).Tag);
                var costs = await monitor.GetSqlCosts(days);
                DataGridCosts.ItemsSource = costs;
                TotalText.Text = string.Join("  ", costs.GroupBy(x => x.Currency)
                    .Select(g => "Total: " + g.Sum(x => x.Cost).ToString("N2") + " " + g.Key));
                if (costs.Count == 0)
                {
                    MessageText.Text = "No Azure SQL costs were found for this period.";
                }
                _hasLoaded = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                MessageText.Text = "The Azure costs could not be read: " + ex.Message;
            }
            finally
            {
                BusyIndicator1.IsBusy = false;
                _loading = false;
            }
        }

        private void DataGridCosts_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
        }

        private void DataGrid_Copy_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
        }

        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
        }

        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "AzureCosts", "csv");
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }
    }
}
