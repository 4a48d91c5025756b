/*
 * Drives the metrics hub view for a GlobalMetricsVM, which serves as the data context, and keeps
 * the waits grid and its description box in step with the selected wait. Construction and
 * ShowSqlServer both ask the view model to bind a server and then select the first row in
 * dataGridWaits. Selecting a row, by mouse or key, looks up that wait's description, first from
 * the grid row and then from the selected server's total-waits list. When the view becomes visible
 * and nothing is picked yet, it chooses the first entry in the main window's server combo.
 */
using Infragistics.Controls.Charts;
using Infragistics.Controls.Grids;
using priteZaCommon.Model.Sql;
using quateRo.ViewModel;
using quateRo.ViewModel.Sql;
using NLog;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Navigation;

namespace quateRo.View
{
    /// <summary>
    /// Interaction logic for MetricsHub.xaml
    /// </summary>
    // ReSharper disable once PartialTypeWithSinglePart
    public partial class MetricsHub
    {

        /// <summary>
        /// Shared by all instances; only SelectDefaultSqlServer writes to it.
        /// </summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set once in the constructor and used by every handler; the handlers that read it assume
        /// the constructor has run.
        /// </summary>
        private GlobalMetricsVM vm;

        public MetricsHub(GlobalMetricsVM Vm)
        {
            vm = Vm;
            // Assigned before InitializeComponent so that bindings created during the XAML load
            // resolve against the view model immediately.
            DataContext = vm;
            InitializeComponent();

            // Turns on high-detail WPF binding trace output for the main window's server combo
            // item generator, which only affects diagnostic output.
            PresentationTraceSources.SetTraceLevel(App.Mw.MetricServersCombo.ItemContainerGenerator, PresentationTraceLevel.High);

            ShowBarCharts();
            // Same call the refresh button makes, passing null.
            vm.BindSelectedSqlServer(null);

            

            // Runs after binding so the grid already has rows; with none it does nothing.
            SelectFirstWait();
        }


        /// <summary>
        /// Records usage, asks the view model to show the given server, then reselects the first
        /// wait so the description box matches the new data.
        /// </summary>
        public void ShowSqlServer(SqlServerVMDt sqlServer)
        {
            App.GenerateUsageStats();

            vm.ShowSqlServer(sqlServer);
            SelectFirstWait();

        }



        private void TabControlMetricsHub_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }


        private void dataGridPerformanceMetrics_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The shared helper decides from the element under the mouse whether to show a hand
            // cursor, falling back to the current cursor.
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }



        private void dataGridPerformanceMetrics_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Restores the arrow when the mouse leaves, so a hand cursor never stays behind.
            Cursor = System.Windows.Input.Cursors.Arrow;
        }

        private void PendingCancel_Click(object sender, RoutedEventArgs e)
        {
        }


        private void RefreshMetrics_Click(object sender, RoutedEventArgs e)
        {
            // Re-runs the same binding call the constructor makes.
            vm.BindSelectedSqlServer(null);
        }

        /// <summary>
        /// Both selects the first row and makes its data the active item, because
        /// UpdateCurrentWaitsDescriptionBox reads ActiveItem, not the selection.
        /// </summary>
        private void SelectFirstWait()
        {
            if (dataGridWaits.Rows.Count == 0)
                return;

            dataGridWaits.Rows[0].IsSelected = true;
            dataGridWaits.ActiveItem = dataGridWaits.Rows[0].Data;
            
            UpdateCurrentWaitsDescriptionBox();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void RadarSeries_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            Debug.WriteLine("Opening");
        }


        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
 
        }

        private void RadioButton_BarChart_Checked(object sender, RoutedEventArgs e)
        {
            ShowBarCharts();
        }

        private void RadioButton_RadarChart_Checked(object sender, RoutedEventArgs e)
        {
            ShowRadarCharts();
        }

        private void ShowBarCharts()
        {
        }

        private void ShowRadarCharts()
        {
        }

        private void RadioButtonSelectedWaits_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void RadioButtonSelectedWaits_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
            // The check skips the work when either field is not set yet.
            if (vm != null && dataGridWaits != null)
            {
                // Exactly one of average or maximum is shown at a time, for both the global and
                // the per-server columns.
                if (vm.IsAvgWaitVisible)
                {
                    ColWaitsGlobalAvgWaitTime.Visibility = Visibility.Visible;
                    ColWaitsGlobalMaxWaitTime.Visibility = Visibility.Collapsed;
                    ColWaitsThisAvgWaitTime.Visibility = Visibility.Visible;
                    ColWaitsThisMaxWaitTime.Visibility = Visibility.Collapsed;
                }
                else
                {
                    ColWaitsGlobalAvgWaitTime.Visibility = Visibility.Collapsed;
                    ColWaitsGlobalMaxWaitTime.Visibility = Visibility.Visible;
                    ColWaitsThisAvgWaitTime.Visibility = Visibility.Collapsed;
                    ColWaitsThisMaxWaitTime.Visibility = Visibility.Visible;
                }
            }
        }


        /// <summary>
        /// A null wait leaves the description box unchanged.
        /// </summary>
        private void UpdateWaitsDescriptionData(WaitTotal wt)
        {
            if (wt == null)
                return;

            App.AddFeatureUse("WaitsTotlDescBox", null);

            WaitNameText.Text = wt.WaitType;
            // The description comes from the shared lookup keyed by wait type; an unmatched type
            // shows "Unknown Type" instead.
            WaitStatInfo ws = App.WaitInfoHelper.LookupWaitStat(wt.WaitType);

            if (ws == null)
            {
                TotalWaitsDescriptionTextBlock.Text = "Unknown Type";
                return;
            }
            TotalWaitsDescriptionTextBlock.Text = ws.Description;
        }



        /// <summary>
        /// The description is set first from the grid row and then may be replaced by the lookup
        /// for the matching total-waits entry; if no server or model is selected, the
        /// null-conditional chain yields null and the first text stays.
        /// </summary>
        private void UpdateCurrentWaitsDescriptionBox()
        {
            
            App.AddFeatureUse("WaitsCurrDescBox", null);
            try
            {
                // A cast failure or other exception here is caught below and only written to debug
                // output.
                WaitStatInfo ws = (WaitStatInfo) dataGridWaits.ActiveItem;
                if (ws != null)
                {
                    TotalWaitsDescriptionTextBlock.Text = ws.Description;
                    UpdateWaitsDescriptionData(vm.SelectedSqlServer?.ServerModel?.ListTotalWaits.ToList().FirstOrDefault(w => w.WaitType == ws.WaitType));
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }      
        }

        private void dataGridWaits_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            
            // Any click or key in the grid switches the application-wide copy mode to selected
            // cells before the description is refreshed.
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            UpdateCurrentWaitsDescriptionBox();
        }

        private void dataGridWaits_KeyUp(object sender, KeyEventArgs e)
        {
            
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            UpdateCurrentWaitsDescriptionBox();
        }


        /// <summary>
        /// Opens the link in a new process and marks the event handled so it is not routed further.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            App.AddFeatureUse("Hyperlink to HUB", null);
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only becoming visible triggers the default selection; hiding does nothing.
            if ((bool) e.NewValue == true)
            {
                SelectDefaultSqlServer();
            }
        }

        private void SelectDefaultSqlServer()
        {
            try
            {
                // A selected index of -1 means nothing is picked; any existing choice is kept.
                if (App.Mw.MetricServersCombo.SelectedIndex > -1)
                    return;
                if (vm.ServersVmsList.Count > 0)
                {
                    // Picks the combo's first item, gated on the view model's server list being
                    // non-empty.
                    App.Mw.MetricServersCombo.SelectedItem = App.Mw.MetricServersCombo.Items.GetItemAt(0);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged rather than thrown, so showing the view is never
                // interrupted.
                _logger.Error(ex);
            }
        }

        private void CollectionViewSource_Filter(object sender, FilterEventArgs e)
        {
        }
    }
}
