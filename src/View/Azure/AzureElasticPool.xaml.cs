/*
 * Shows an elastic pool's per-database summary grid next to a set of hourly resource charts for
 * one chosen database, driven by an AzureElasticPoolVMDt view model. When that view model arrives
 * as DataContext it is cached. If it has not been refreshed yet, it is loaded, its lists are
 * rebuilt, its selection is reset and the combo is moved to index 0. Every chart rebind goes
 * through the combo: its SelectionChanged handler calls SetSelectDb and then mirrors the choice
 * onto the grid's rows. Clicking or pressing a key in the grid only sets the combo's item, which
 * brings control back to that handler.
 */
using quateRo.ViewModel.Azure;
using System;
using System.Windows.Input;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using priteZaCommon.Model.Azure;
using System.Threading.Tasks;

namespace quateRo.View.Azure
{    
    public partial class AzureElasticPool : UserControl
    {
        /// <summary>
        /// Cached view model, assigned in UserControl_DataContextChanged; the other methods only
        /// guard on DataContext being non-null before using it.
        /// </summary>
        private AzureElasticPoolVMDt vm;

        public AzureElasticPool()
        {
            InitializeComponent();
        }

        public void BindControls()
        {
            if (DataContext == null) return;

            // Clearing ItemsSource first makes the grid rebind even when DbMetaDataList is the
            // same list instance as before.
            DataGridDbSummary.ItemsSource = null;
            DataGridDbSummary.ItemsSource = vm.DbMetaDataList;            
        }

        private void DataGridDbSummary_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SelectPoolFromGridEvent();
        }

        /// <summary>
        /// Sets the combo to the active row's database name instead of loading charts here, so the
        /// combo's SelectionChanged handler stays the one place that rebinds charts and grid
        /// selection.
        /// </summary>
        private void SelectPoolFromGridEvent()
        {
            if (DataContext == null) return;

            if (DataGridDbSummary.ActiveItem != null)
            {
                var db = (AzureDbMetaData)DataGridDbSummary.ActiveItem;
                GraphDbCombo.SelectedItem = db.Name;
            }
        }

        /// <summary>
        /// Contains no await, so it runs to completion before returning. It asks the view model to
        /// select dbName (null when called without an argument), then points every chart axis and
        /// series at HourlyMaxAvgResourceStats.
        /// </summary>
        public async Task SetSelectDb(string dbName = null)
        {
            if (DataContext == null) return;

            vm.SetSelectedDb(dbName);

            XmXAxisAvgCpu.ItemsSource = vm.HourlyMaxAvgResourceStats;
            // Only the CPU chart's x axis gets its label interval set here, 48 hours between
            // labels.
            XmXAxisAvgCpu.Interval = new TimeSpan(48, 0, 0);
            SeriesAvgCpu.ItemsSource = vm.HourlyMaxAvgResourceStats;
            SeriesMaxCpu.ItemsSource = vm.HourlyMaxAvgResourceStats;

            XmXAxisAvgDataIoPc.ItemsSource = vm.HourlyMaxAvgResourceStats;
            SeriesAvgDataIoPc.ItemsSource = vm.HourlyMaxAvgResourceStats;
            SeriesMaxDataIo.ItemsSource = vm.HourlyMaxAvgResourceStats;

            XmXAxisAvgLogIo.ItemsSource = vm.HourlyMaxAvgResourceStats;
            SeriesAvgLogIo.ItemsSource = vm.HourlyMaxAvgResourceStats;
            SeriesMaxLogIo.ItemsSource = vm.HourlyMaxAvgResourceStats;

            XmXAxisAvgSession.ItemsSource = vm.HourlyMaxAvgResourceStats;
            SeriesAvgSession.ItemsSource = vm.HourlyMaxAvgResourceStats;
            SeriesMaxSessions.ItemsSource = vm.HourlyMaxAvgResourceStats;

            XmXAxisMaxRequests.ItemsSource = vm.HourlyMaxAvgResourceStats;
            SeriesAvgWorker.ItemsSource = vm.HourlyMaxAvgResourceStats;
            SeriesMaxWorker.ItemsSource = vm.HourlyMaxAvgResourceStats;

            XmXAxisTotalStorage.ItemsSource = vm.HourlyMaxAvgResourceStats;
            SeriesTotalStorage.ItemsSource = vm.HourlyMaxAvgResourceStats;

            // Max throws on an empty sequence, hence the count check. The storage y axis gets 10%
            // headroom; a peak of 2000 MB gives a maximum of 2200.
            if (vm.HourlyMaxAvgResourceStats.Count > 0)
            {
                double total = vm.HourlyMaxAvgResourceStats.Max(x => x.StorageMb);
                XmYAxisTotalStorage.MaximumValue = total * 1.10;
            }
        }

        private void GraphDbCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A type check rather than a null check, because the code below relies on vm being
            // this view model type.
            if (!(DataContext is AzureElasticPoolVMDt)) return;
            App.AddFeatureUse("AzEPoolGraphDbComboChng", null);
            // Changes that add nothing, such as a cleared selection, leave charts and grid as they
            // are.
            if (e.AddedItems.Count == 0) return;
            var dbName = e.AddedItems[0].ToString();

            // The returned task is discarded; since SetSelectDb has no await, the charts are
            // already rebound when the next line runs.
            _ = SetSelectDb(dbName);

            // select the corresponding row in the grid
            if (dbName == vm.AllDatabasesComboText)
            {
                // The all-databases entry has no grid row, so the active item and every row's
                // selection are cleared.
                DataGridDbSummary.ActiveItem = null;
                foreach (var row in DataGridDbSummary.Rows)
                {
                    row.IsSelected = false;
                }
                return;
            }

            // For the matching name, the row whose record carries that name is selected and every
            // other row is deselected.
            foreach (var item in vm.DbMetaDataList)
            {
                if (item.Name == dbName)
                {
                    DataGridDbSummary.ActiveItem = item;
                    foreach (var row in DataGridDbSummary.Rows)
                    {
                        // Relies on each grid row's data being an AzureDbMetaData; any other type
                        // makes this cast throw.
                        var rec = (AzureDbMetaData)row.Data;
                        if (rec.Name == dbName)
                        {
                            row.IsSelected = true;
                        }
                        else
                        {
                            row.IsSelected = false;
                        }
                    }
                }
            }
        }

        #region Events

        private void DataGrid_Copy_Click(object sender, EventArgs e)
        {
        }

        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
        }

        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
        }

        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
        }
     
        private void DataGridDbSummary_MouseMove(object sender, MouseEventArgs e)
        {
            // UIHelper picks the cursor from the element under the pointer, keeping the current
            // cursor as its fallback argument.
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }

        private void DataGridDbSummary_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Keyboard navigation in the grid syncs the combo the same way a click does.
        /// </summary>
        private void DataGridDbSummary_KeyUp(object sender, KeyEventArgs e)
        {
            SelectPoolFromGridEvent();
        }

        /// <summary>
        /// Same load sequence as the first DataContext change, but always run. Setting
        /// SelectedIndex to 0 raises the combo's SelectionChanged, which rebinds the charts.
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("AzEPoolRefreshClk", null);
            await vm.RefreshDataAsync();
            vm.UpdateUiLists();
            vm.SetSelectedDb();
            GraphDbCombo.SelectedIndex = 0;
        }

        #endregion

        /// <summary>
        /// Loads only when HasRefreshed is false, so returning to an already loaded model reuses
        /// its data. A DataContext of another type leaves the previously cached vm in place.
        /// </summary>
        private async void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is AzureElasticPoolVMDt model)
            {
                vm = model;
            }

            if (vm == null) return;

            if (!vm.HasRefreshed)
            {
                await vm.RefreshDataAsync();
                vm.UpdateUiLists();
                vm.SetSelectedDb();
                GraphDbCombo.SelectedIndex = 0;
            }
        }

    }
}
