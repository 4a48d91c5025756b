/*
 * Shows a trace view model's data in five grids (schema, security, growths, errors, full text),
 * one per tab, and loads only the selected tab's data on demand. DataContextChanged caches the
 * view model in _vm. Refresh asks CallVmRefresh to reload the selected tab's list, then rebinds
 * all five grids to the view model's lists. Tab changes refresh without forcing, so a tab already
 * loaded is not fetched again; the refresh buttons and Retry force a reload. Context-menu handlers
 * copy or export grid contents through UIHelper, and LoadUi/PersistUi load and save the schema and
 * security grid layouts under fixed keys.
 */
using quateRo.ViewModel;
using NLog;
using System;
using System.Threading.Tasks;
using quateRo.ViewModel.Sql;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Controls.Grids;


// ReSharper disable AsyncConverter.AsyncAwaitMayBeElidedHighlighting

namespace quateRo.View.Sql
{
    /// <summary>
    /// Interaction logic for DefaultTrace.xaml
    /// </summary>
    public partial class DefaultTrace : UserControl, IExcelExportable
    {
        /// <summary>
        /// Parameters for the background worker thread
        /// </summary>
        private class bwParams
        {
            public int TabIndex;
            public DefaultTraceVMDt Vm;
            public bool IgnoreHasRefreshed;
        }


        private static Logger _logger = LogManager.GetCurrentClassLogger();
        public DefaultTrace()
        {
            InitializeComponent();
        }


        /// <inheritdoc />
        public void ExportExcel()
        {
            var vm = (DefaultTraceVMDt)DataContext;
          

        }
     
        /// <summary>
        /// Refresh grid data
        /// </summary>
        /// <returns></returns>
        public async Task Refresh(bool ignoreHasRefreshed)
        {
            try
            {
                var bwp = new bwParams();
                bwp.TabIndex = tabControlTrace.SelectedIndex;

                // Other view models can be set as DataContext; for those nothing is loaded, but
                // the finally block still restores the cursor and clears the busy indicator.
                if (DataContext is EnvironmentVM || DataContext is EnterpriseVm)
                {
                    return;
                }

                bwp.Vm = (DefaultTraceVMDt)DataContext;
                bwp.IgnoreHasRefreshed = ignoreHasRefreshed;

                // The wait cursor stays until the finally block resets it, whether the reload
                // succeeds or throws.
                Cursor = Cursors.Wait;
              
                // The reload goes through _vm, set when the DataContext changed, not through the
                // cast above.
                await CallVmRefresh(ignoreHasRefreshed);

                // Clearing ItemsSource first makes the grid rebind even when the view model
                // returns the same list instance, since assigning an unchanged value to a
                // dependency property raises no change.
                dgSchema.ItemsSource = null;
                dgSchema.ItemsSource = _vm.ListSchema;

                dgSecurity.ItemsSource = null;
                dgSecurity.ItemsSource = _vm.ListSecurity;

                dgGrowths.ItemsSource = null;
                dgGrowths.ItemsSource = _vm.ListGrowths;

                dgErrors.ItemsSource = null;
                dgErrors.ItemsSource = _vm.ListErrors;

                dgFullText.ItemsSource = null;
                dgFullText.ItemsSource = _vm.ListFullText;

             
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the un-awaited calls from the tab and Retry
                // handlers cannot raise unobserved exceptions from this body.
                _logger.Error(ex, "Error in DefaultTrace Refresh");
            }
            finally
            {
                Cursor = Cursors.Arrow;
                BusyIndicator1.IsBusy = false;
            }


        }

        /// <summary>
        /// Detaches every grid and the view model, for example before the control is reused or
        /// discarded.
        /// </summary>
        public void UnbindControls()
        {
            dgErrors.ItemsSource = null;
            dgFullText.ItemsSource = null;
            dgGrowths.ItemsSource = null;
            dgSchema.ItemsSource = null;
            dgSecurity.ItemsSource = null;

            DataContext = null;
        }

        private async void btSchemaRefresh_Click(object sender, RoutedEventArgs e)
        {
            await Refresh(true);
        }

        private async void btSecurityRefresh_Click(object sender, RoutedEventArgs e)
        {
            await Refresh(true);
        }

        private async void btGrowthsRefresh_Click(object sender, RoutedEventArgs e)
        {
            await Refresh(true);
        }

        private async void btErrorsRefresh_Click(object sender, RoutedEventArgs e)
        {
            await Refresh(true);
        }

        private async void btFullTextRefresh_Click(object sender, RoutedEventArgs e)
        {
            await Refresh(true);
        }

        private async Task CallVmRefresh(bool ignoreHasRefreshedFlag)
        {
           

            _logger.Info($"default CallVmRefresh, ignoreHasRefreshedFlag: {ignoreHasRefreshedFlag}, vm.HasRefreshedSchema: {_vm.HasRefreshedSchema}");

            try
            {
                if (_vm == null) return;

                // Tab positions map to lists: 0 schema, 1 security, 2 growths, 3 errors, 4 full
                // text; any other index loads nothing. Example: on tab 2 with HasRefreshedGrowths
                // true, a call with the flag false returns without loading, while a call with the
                // flag true reloads the growths.
                switch (tabControlTrace.SelectedIndex)
                {
                    case 0:
                        if (_vm.HasRefreshedSchema && !ignoreHasRefreshedFlag) return;
                        await _vm.RefreshSchema();
                        break;
                    case 1:
                        if (_vm.HasRefreshedSecurity && !ignoreHasRefreshedFlag) return;
                        await _vm.RefreshSecurity();
                        break;
                    case 2:
                        if (_vm.HasRefreshedGrowths && !ignoreHasRefreshedFlag) return;
                        await _vm.RefreshGrowths();
                        break;
                    case 3:
                        if (_vm.HasRefreshedErrors && !ignoreHasRefreshedFlag) return;
                        await _vm.RefreshErrors();
                        break;
                    case 4:
                        // Same rule as the other cases, written as a positive test instead of an
                        // early return.
                        if (!_vm.HasRefreshedFullText || ignoreHasRefreshedFlag)
                        {
                            await _vm.RefreshFullText();
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

      
       
        private void tabControlTrace_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors nested inside the tabs, so only changes
            // raised by the tab control itself trigger a load.
            if (!ReferenceEquals(e.OriginalSource, tabControlTrace)) return;

            // Not forced, so switching back to an already loaded tab reuses its data.
            Refresh(false);
        }

        private void Retry_Click(object sender, RoutedEventArgs e)
        {
            var vm = (DefaultTraceVMDt)DataContext;
            Refresh(true);
        }

        #region [copy/paste]


        private void DataGrid_Copy_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender,
                GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
        }

        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender,
                GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
        }


        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
            // The copy mode returned by select-all is stored app-wide, so the next copy uses it.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            // Both export handlers use the same base name and differ only in the file extension.
            UIHelper.CopyGridToCsvFile(sender, "Changes", "csv");
        }

        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "Changes", "xlsx");
        }

        #endregion


        private void dgSchema_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking a cell switches copying back to the selected cells after a select-all.
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
        }

        private void dgSecurity_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }

        private bool _persistedLayoutLoaded;

        public void LoadUi()
        {
            // Layouts are loaded at most once per control instance, and only when the grid layout
            // persistence setting is on.
            if (_persistedLayoutLoaded || !Properties.Settings.Default.PersistGridUi)
            {
                return;
            }

            _persistedLayoutLoaded = true;
            App.LoadDataGridSettings(dgSchema, "defaulttrace-schema");
            App.LoadDataGridSettings(dgSecurity, "defaulttrace-security");
        }

        /// <summary>
        /// Saves under the same keys LoadUi reads. It does not check the persistence setting.
        /// </summary>
        internal void PersistUi()
        {
            App.SaveDataGridSettings(dgSchema, "defaulttrace-schema");
            App.SaveDataGridSettings(dgSecurity, "defaulttrace-security");

        }

        DefaultTraceVMDt _vm;

        /// <summary>
        /// Explicit interface implementation that forwards to the control's own Visibility
        /// property.
        /// </summary>
        Visibility IExcelExportable.Visibility
        {
            get
            {
                return this.Visibility;
            }
            set
            {
                this.Visibility = value;
            }
        }



        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any other new value, including null from UnbindControls, leaves _vm holding the
            // previous view model.
            if (e.NewValue is DefaultTraceVMDt vm)
            {
                _vm = vm;
            }
        }
    }
}
