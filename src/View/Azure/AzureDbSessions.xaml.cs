/*
 * Shows one database's sessions in four grids: all, active, blocking and blocked. Each grid is
 * sorted by session_id. A pause button freezes the grids by pointing them at copies of the view
 * model's lists, and a second press points them back at the live lists. Clicking or moving through
 * a row with the keyboard fills that grid's own pair of text controls with the row's session id,
 * the sample time and its query text. ExportExcel writes only the all-connections grid.
 */
using Infragistics.Controls.Grids;
using Infragistics.Controls.Grids.Primitives;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using priteZaCommon.DTO.Sql;
using quateRo.ViewModel.Azure.AzureDbActivity;
using quateRo.ViewModel.Sql;

namespace quateRo.View.Azure
{
    /// <summary>
    /// Interaction logic for AzureDbSessions.xaml
    /// </summary>
    public partial class AzureDbSessions : UserControl, IExcelExportable
    {
        /// <summary>
        /// These snapshot lists are the paused state. While the grids show them, rows that the view
        /// model adds or removes do not reach the screen.
        /// </summary>
        private List<Connection> StaticListAllConnections;
        private List<Connection> StaticListActiveConnections;
        private List<Connection> StaticListBlockingConnections;
        private List<Connection> StaticListBlockedConnections;

        public AzureDbSessions()
        {
            this.InitializeComponent();

            // Each grid gets a real sort on session_id, and its first column is marked ascending
            // so the header arrow matches that sort.
            dataGridAllConnections.Items.SortDescriptions.Add(new SortDescription("session_id", ListSortDirection.Ascending));
            dataGridAllConnections.Columns[0].SortDirection = ListSortDirection.Ascending;

            dataGridActiveConnections.Items.SortDescriptions.Add(new SortDescription("session_id", ListSortDirection.Ascending));
            dataGridActiveConnections.Columns[0].SortDirection = ListSortDirection.Ascending;

            dataGridBlockingConnections.Items.SortDescriptions.Add(new SortDescription("session_id", ListSortDirection.Ascending));
            dataGridBlockingConnections.Columns[0].SortDirection = ListSortDirection.Ascending;

            dataGridBlockedConnections.Items.SortDescriptions.Add(new SortDescription("session_id", ListSortDirection.Ascending));
            dataGridBlockedConnections.Columns[0].SortDirection = ListSortDirection.Ascending;
        }

        public void ExportExcel()
        {
            var vm = DataContext as AzureDbActivityDesktopBaseVM;

            // The file name is the database name plus "_Sessions", for example "Sales_Sessions".
            UIHelper.ExportCsv(dataGridAllConnections, vm.AzureDb.Name + "_Sessions");
        }

        public void ToggleUpdate()
        {
            var VM = DataContext as SqlDbConnectionsVM;

            // The grids count as paused when the all-connections grid's ItemsSource is the same
            // reference as StaticListAllConnections. While that field is still null, a grid whose
            // ItemsSource is null also passes this test, so the first toggle binds the live lists.
            if (dataGridAllConnections.ItemsSource == StaticListAllConnections)
            {
                // Unpausing rebinds all four grids to the view model's collections and hides the
                // frozen notice.
                dataGridAllConnections.ItemsSource = VM.ListAllConnections;
                dataGridActiveConnections.ItemsSource = VM.ListActiveConnections;
                dataGridBlockedConnections.ItemsSource = VM.ListBlockedConnections;
                dataGridBlockingConnections.ItemsSource = VM.ListBlockingConnections;
                PauseUpdate.Content = "Pause Grid";
                GridsFreezeStatusText.Visibility = Visibility.Hidden;
            }
            else
            {
                // Fresh lists are built on every pause, so each pause takes its snapshot at the
                // moment of the click.
                StaticListAllConnections = new List<Connection>();
                StaticListActiveConnections = new List<Connection>();
                StaticListBlockedConnections = new List<Connection>();
                StaticListBlockingConnections = new List<Connection>();

                StaticListAllConnections.Clear();
                StaticListActiveConnections.Clear();
                StaticListBlockedConnections.Clear();
                StaticListBlockingConnections.Clear();

                // The lists are filled from the view model's current rows one by one, so the
                // snapshot keeps its contents when the view model's collections change later.
                foreach (var row in VM.ListAllConnections)
                    StaticListAllConnections.Add(row);

                foreach (var row in VM.ListActiveConnections)
                    StaticListActiveConnections.Add(row);

                foreach (var row in VM.ListBlockedConnections)
                    StaticListBlockedConnections.Add(row);

                foreach (var row in VM.ListBlockingConnections)
                    StaticListBlockingConnections.Add(row);

                dataGridAllConnections.ItemsSource = StaticListAllConnections;
                dataGridActiveConnections.ItemsSource = StaticListActiveConnections;
                dataGridBlockedConnections.ItemsSource = StaticListBlockedConnections;
                dataGridBlockingConnections.ItemsSource = StaticListBlockingConnections;
                // The button caption and the notice always reflect the state just entered.
                PauseUpdate.Content = "Un-Pause Grid";
                GridsFreezeStatusText.Visibility = Visibility.Visible;
            }
        }

        private void PauseUpdate_Click(object sender, RoutedEventArgs e)
        {
            ToggleUpdate();
        }

        private string GetSampleTime()
        {
            // Returns an empty string when there is no DataContext or it is not an
            // AzureDbActivityDesktopBaseVM, so the label still renders with a blank time.
            string sampleTime = "";

            if (DataContext != null)
            {
                var VM = DataContext as AzureDbActivityDesktopBaseVM;

                if (VM != null)
                    sampleTime = VM.SampleTime;
            }

            return sampleTime;
        }

        private void UpdateSampleTextBoxes(TextBlock timeTb, TextBox sqlTb, DataGrid dg)
        {
            // CurrentItem must be a SessionRequest. For a row of any other type, or when no row is
            // current, both text controls keep their previous text.
            var row = dg.CurrentItem as SessionRequest;

            if (row != null)
            {
                // For example, session 57 shows as "session_id: 57, sampled @ " followed by the
                // view model's SampleTime.
                timeTb.Text = "session_id: " + row.SessionId + ", sampled @ " + GetSampleTime();
                sqlTb.Text = row.Query;
            }
        }

        private void dataGridAllConnections_KeyUp(object sender, KeyEventArgs e)
        {
            // Both KeyUp and MouseLeftButtonUp are handled, so arrow-key navigation updates the
            // text controls as well as clicks do.
            UpdateSampleTextBoxes(AllStatementTime, AllStatementText, (DataGrid)sender);
        }

        private void dataGridAllConnections_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateSampleTextBoxes(AllStatementTime, AllStatementText, (DataGrid)sender);
        }

        private void dataGridActiveConnections_KeyUp(object sender, KeyEventArgs e)
        {
            UpdateSampleTextBoxes(ActiveStatementTime, ActiveStatementText, (DataGrid)sender);
        }

        private void dataGridActiveConnections_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateSampleTextBoxes(ActiveStatementTime, ActiveStatementText, (DataGrid)sender);
        }

        private void dataGridBlockingConnections_KeyUp(object sender, KeyEventArgs e)
        {
            UpdateSampleTextBoxes(BlockingStatementTime, BlockingStatementText, (DataGrid)sender);
        }

        private void dataGridBlockingConnections_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateSampleTextBoxes(BlockingStatementTime, BlockingStatementText, (DataGrid)sender);
        }

        private void dataGridBlockedConnections_KeyUp(object sender, KeyEventArgs e)
        {
            UpdateSampleTextBoxes(BlockedStatementTime, BlockedStatementText, (DataGrid)sender);
        }

        private void dataGridBlockedConnections_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateSampleTextBoxes(BlockedStatementTime, BlockedStatementText, (DataGrid)sender);
        }
    }
}
