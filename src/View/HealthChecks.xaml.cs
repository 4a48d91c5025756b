/*
 * Code-behind for a user control that lists health check results from a view model in a grid. It
 * colours rows by result severity and shows the selected check's details and links in side panels.
 * The view model arrives through DataContext, and its type decides which panels appear. Only a SQL
 * Server view model lets non-reader users create or edit custom checks in a modal dialog. Grid
 * clicks and key presses refresh the detail panels from the grid's active item. Context menu
 * actions export, copy, email or report the grid through the App and UIHelper helpers.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Input;
using Infragistics.Calculations.Engine;
using Infragistics.Controls.Editors;
using Infragistics.Controls.Grids;
using Infragistics.Controls.Menus;
using Infragistics.Windows.Editors;
using System.Windows.Shapes;
using priteZaCommon.Vm;
using quateRo.ViewModel.Sql;
using priteZaCommon.Vm.Azure;

namespace quateRo.View
{
    /// <summary>
    /// Interaction logic for HealthChecks.xaml
    /// </summary>
    public partial class HealthChecks : priteZaUserControl
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set in UserControl_DataContextChanged when the DataContext is a HealthCheckBaseVM.
        /// RefreshData and both cancel handlers depend on it having been set there first.
        /// </summary>
        private priteZaCommon.Vm.HealthCheckBaseVM _vm;

        /// <summary>
        /// SetupCustomHealthCheckWindow replaces this with a new window on every create or edit.
        /// </summary>
        private CustomHealthCheck _customHealthCheckWindow;

        /// <summary>
        /// When this is not null, ShowCustomDialog edits this check rather than the grid's active
        /// item. A left click on the grid clears it.
        /// </summary>
        private priteZaCommon.DTO.Sql.HealthCheck _rightClickEventHealthCheck;

        public BackgroundWorker BgWorker;

        public HealthChecks()
        {
            BgWorker = new BackgroundWorker();
            InitializeComponent();
        }

        public async Task RefreshData()
        {
            // Without a DataContext there is no view model to refresh, so the call does nothing.
            if (DataContext != null)
            {
                // The comments on the existing items are cleared before the refresh starts.
                foreach (var item in _vm.HealthChecksCollection)
                {
                    item.Comment = "";
                }

                try
                {
                    await _vm.RefreshHealthChecks();

                    // An empty result is logged, and the grid's active item is left unchanged.
                    if (_vm.HealthChecksCollection.Count == 0)
                    {
                        _logger.Error("RefreshHealthChecks returned no healthchecks");
                        return;
                    }

                    dataGridServerHealthchecks.ActiveItem = _vm.HealthChecksCollection[0];
                }
                catch (Exception exc)
                {
                    // Refresh failures are logged and not rethrown, so Refresh_Click, which does
                    // not await this call, never sees an exception.
                    _logger.Error(exc);
                }
            }
        }

        /// <summary>
        /// Rebuilds the details text, the header and the About document from the grid's active
        /// item. When there is no active item, the panels keep what they showed.
        /// </summary>
        private void UpdateSampleTextBoxes()
        {
            var hc = (priteZaCommon.DTO.Sql.HealthCheck)dataGridServerHealthchecks.ActiveItem;
            if (hc != null)
            {
                // Every click or key press that reaches here records a feature use tagged with the
                // check's name.
                App.AddFeatureUse(@"SvrHealthChkClik:" + hc.Name);
                DetailsText.Text = hc.Details;
                DetailsHeader.Text = @"Details - " + hc.Name;
                // A new FlowDocument is built on each call, so the previous check's description
                // and links are replaced, not added to.
                var doc = new FlowDocument();
                AboutText.Document = doc;
                AboutText.IsReadOnly = true;
                // IsDocumentEnabled lets the hyperlinks inside the read-only document respond to
                // clicks.
                AboutText.IsDocumentEnabled = true;
                if (!string.IsNullOrEmpty(hc.Description))
                {
                    var p = new Paragraph();
                    p.Inlines.Add(hc.Description);
                    doc.Blocks.Add(p);
                }

                // The bold header is added whenever the check has links, even if every link is
                // later skipped for an empty address.
                if (hc.Links.Count > 0)
                {
                    var headerP = new Paragraph();
                    headerP.FontWeight = FontWeights.Bold;
                    headerP.Inlines.Add("Related Links:");
                    doc.Blocks.Add(headerP);
                    foreach (var item in hc.Links)
                    {
                        // Each link's key is the visible text and its value is the address.
                        // Entries with an empty address are skipped.
                        if (!string.IsNullOrEmpty(item.Value))
                        {
                            var p = new Paragraph();
                            var hyperLink = new Hyperlink();
                            hyperLink.IsEnabled = true;
                            hyperLink.Inlines.Add(item.Key);
                            hyperLink.NavigateUri = new Uri(item.Value);
                            hyperLink.Click += link_Click;
                            p.Inlines.Add(hyperLink);
                            doc.Blocks.Add(p);
                        }
                    }
                }
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshData();
        }

        protected void link_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse(@"SvrHealthChkHyperlinkClik");
            // Opens the clicked link's absolute address in a separate process. Setting Handled
            // stops the event from going any further.
            var hyperlink = (Hyperlink)e.OriginalSource;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(hyperlink.NavigateUri.AbsoluteUri));
            e.Handled = true;
        }

        private void dataGrid_KeyUp(object sender, KeyEventArgs e)
        {
            UpdateSampleTextBoxes();
        }

        private void dataGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clearing the right-click check makes a later edit use the grid's active item.
            _rightClickEventHealthCheck = null;
            UpdateSampleTextBoxes();
        }

        private void DataGridServerHealthchecks_OnLoadingRow(object sender, DataGridRowEventArgs e)
        {
            var row = e.Row;
            var hc = row.Item as priteZaCommon.DTO.Sql.HealthCheck;
            // Every branch sets a background, so a row container reused for another item does not
            // keep an earlier colour. High results get pale yellow at 70% opacity and are traced
            // to debug output. Medium, Low and Information share pale blue. Any other result, null
            // included, gets white.
            if (hc.Result == "High")
            {
                e.Row.Background = new SolidColorBrush(Color.FromRgb(255, 255, 185));
                e.Row.Background.Opacity = 0.7;
                System.Diagnostics.Debug.WriteLine(@"colouring: " + hc.Name + "; result: " + hc.Result);
            }
            else if (hc.Result == "Medium")
            {
                //pale blue
                e.Row.Background = new SolidColorBrush(Color.FromRgb(236, 246, 255));
            }
            else if (hc.Result == "Low")
            {
                //pale blue
                e.Row.Background = new SolidColorBrush(Color.FromRgb(236, 246, 255));
            }
            else if (hc.Result == "Information")
            {
                //pale blue
                e.Row.Background = new SolidColorBrush(Color.FromRgb(236, 246, 255));
            }
            else
            {
                e.Row.Background = new SolidColorBrush(Colors.White);
            }
        }

        private void DisplayNameText_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void MenuItemExportExcel_Click(object sender, EventArgs e)
        {
            App.ExportGridToExcel(dataGridServerHealthchecks, "Server Health Checks");
        }

        private void MenuItemAddReport_Click(object sender, EventArgs e)
        {
            App.AddGridToReport(dataGridServerHealthchecks, "Server Health Checks");
        }

        private void MenuItemEmail_Click(object sender, EventArgs e)
        {
            App.EmailGrid(dataGridServerHealthchecks, "Server Health Checks");
        }

        private void dataGridServerHealthchecks_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateSampleTextBoxes();
        }

        private void dataGridServerHealthchecks_KeyUp(object sender, KeyEventArgs e)
        {
            UpdateSampleTextBoxes();
        }

        private void dataGridServerHealthchecks_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine(@"sender type:" + sender.GetType()?.ToString());
            // Double-clicking a custom check opens its edit dialog. ShowCustomDialog still opens
            // nothing for a reader role or a view model that is not a SQL Server one.
            var activeitem = dataGridServerHealthchecks.ActiveItem;

            //see if the active health check is Custom
            if (activeitem != null && ((priteZaCommon.DTO.Sql.HealthCheck)activeitem).IsCustom)
            {
                EditCustom_Click(sender, e);
            }
        }

        private void dataGridServerHealthchecks_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void dataGridServerHealthchecks_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Before the context menu opens, this makes the row under the pointer active. It then
            // shows the custom edit and cancel items only when that row holds a custom check.
            App.AddFeatureUse(@"HealthChkRightClickGrd");
            try
            {
                priteZaCommon.DTO.Sql.HealthCheck hc = null;

                // The check is taken from the DataContext of the text block, rectangle or border
                // that was hit, and the last test that matches wins. If any other element was hit,
                // hc stays null; reading IsCustom then throws, and the catch logs the exception.
                if (e.OriginalSource is TextBlock)
                {
                    var tb = (TextBlock)e.OriginalSource;
                    hc = (priteZaCommon.DTO.Sql.HealthCheck)tb.DataContext;
                }

                if (e.OriginalSource is Rectangle)
                {
                    var r = (Rectangle)e.OriginalSource;
                    hc = (priteZaCommon.DTO.Sql.HealthCheck)r.DataContext;
                }

                if (e.OriginalSource is Border)
                {
                    var b = (Border)e.OriginalSource;
                    hc = (priteZaCommon.DTO.Sql.HealthCheck)b.DataContext;
                }

                dataGridServerHealthchecks.ActiveItem = hc;

                //show the edit context item if this is a custom health check
                if (hc.IsCustom)
                {
                    CustomEditContextItem.Visibility = Visibility.Visible;
                    CustomCancelContextItem.Visibility = Visibility.Visible;
                }
                else
                {
                    CustomEditContextItem.Visibility = Visibility.Collapsed;
                    CustomCancelContextItem.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private void DataGridCopy_Click(object sender, EventArgs e)
        {
            // The copy type stored by DataGrid_SelectAll_Click decides what gets copied. This
            // handler leaves the headers out.
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
        }

        private void GetConsultantHelpButton_Click(object sender, RoutedEventArgs e)
        {
            App.Mw.ShowSentToConsultant();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The handler runs again for each new DataContext. Reader roles lose the edit item and
            // the create button, and any other role gets both back.
            if (App.ServiceRoleIsReader)
            {
                CustomEditContextItem.Visibility = Visibility.Collapsed;

                //for readonly don't even show the create button
                CreateCustom.Visibility = Visibility.Collapsed;
            }
            else
            {
                CustomEditContextItem.Visibility = Visibility.Visible;
                CreateCustom.Visibility = Visibility.Visible;
            }

            if (DataContext is HealthCheckBaseVM)
            {
                _vm = (HealthCheckBaseVM)DataContext;

                // The server-only panel is collapsed first and shown again only for a SQL Server
                // view model. Azure database view models and all other view models hide the custom
                // buttons with Hidden, which, unlike Collapsed, keeps their layout space.
                ServerOnlyControlsPanel.Visibility = Visibility.Collapsed;
                if (DataContext is SqlServerHealthCheckVM)
                {
                    CustomButtonsPanel.Visibility = Visibility.Visible;
                    ServerOnlyControlsPanel.Visibility = Visibility.Visible;
                }
                else if (DataContext is AzureDbHealthCheckVM)
                {
                    CustomButtonsPanel.Visibility = Visibility.Hidden;
                }
                else
                {
                    //for managed instance
                    CustomButtonsPanel.Visibility = Visibility.Hidden;
                }
            }


        }

        private void DataGrid_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Cursor = System.Windows.Input.Cursors.Arrow;
        }

        private void DataGrid_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The helper returns the cursor for the element under the pointer, starting from the
            // current cursor. Leaving the grid resets the cursor to an arrow.
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);

        }

        private void UpdateUiForCustom()
        {
            //if it is a custom health check, then let them edit it
            var hc = (priteZaCommon.DTO.Sql.HealthCheck)dataGridServerHealthchecks.ActiveItem;
            // The edit item is shown only for a custom check when the role is not a reader.
            if (hc != null && (hc.IsCustom && !App.ServiceRoleIsReader))
            {
                CustomEditContextItem.Visibility = Visibility.Visible;
            }
            else
            {
                CustomEditContextItem.Visibility = Visibility.Collapsed;
            }
        }

        private void CreateCustom_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse(@"CreatCustomHealthChkClik");
            // The window must be set up before CreateNewCustomHealthCheck is called, because setup
            // replaces it with a new instance. The dialog is then shown modally.
            SetupCustomHealthCheckWindow();
            _customHealthCheckWindow.CreateNewCustomHealthCheck();

            _customHealthCheckWindow.UpdateUi();
            _customHealthCheckWindow.ShowDialog();
        }

        private void EditCustom_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse(@"EditCustomHealthChkClik");

            ShowCustomDialog();
        }

        private void ShowCustomDialog()
        {
            // Custom checks can be edited only by non-reader roles working with a SQL Server view
            // model. In any other case nothing opens.
            if (App.ServiceRoleIsReader || !(DataContext is SqlServerHealthCheckVM))
            {
                return;
            }

            App.AddFeatureUse(@"ShowCustomHealthChkClik");
            SetupCustomHealthCheckWindow();
            if (_rightClickEventHealthCheck != null)
            {
                _customHealthCheckWindow.SetExistingHealthCheck(_rightClickEventHealthCheck);
            }
            else
            {
                _customHealthCheckWindow.SetExistingHealthCheck((priteZaCommon.DTO.Sql.HealthCheck)dataGridServerHealthchecks.ActiveItem);
            }
            _customHealthCheckWindow.UpdateUi();
            _customHealthCheckWindow.ShowDialog();
        }

        private void SetupCustomHealthCheckWindow()
        {
            _customHealthCheckWindow = new CustomHealthCheck();
            _customHealthCheckWindow.Owner = App.Mw;
            _customHealthCheckWindow.DataContext = DataContext;
            // DataContext is cast directly to SqlServerHealthCheckVM, so this must run only while
            // that view model is in place. DbVm is set to null.
            _customHealthCheckWindow.ServerVm = (SqlServerHealthCheckVM)DataContext;
            _customHealthCheckWindow.DbVm = null;
        }

        private void CustomEditContextItem_Click(object sender, EventArgs e)
        {
            ShowCustomDialog();
        }

        private async void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Both cancel handlers ask the view model to stop a refresh that is in progress.
            await _vm.CancelRefreshHealthChecks();
        }

        private async void CancelCustomContextItem_Click(object sender, EventArgs e)
        {
            await _vm.CancelRefreshHealthChecks();
        }

        private void CollectionViewSource_Filter(object sender, FilterEventArgs e)
        {
        }

        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
        }

        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
            // The selection mode that comes back is stored in App.GridCopyType, which both copy
            // handlers pass on.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, @"SqlServerHealthChecks", @"csv");
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }
    }
}
