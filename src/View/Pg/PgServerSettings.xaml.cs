/*
 * Shows a PostgreSQL settings grid backed by a PgServerSettingsVmDt view model that arrives
 * through DataContext. On first binding the model is loaded through Refresh, and if it has already
 * loaded the grid is simply rebound to its SettingsCollection. Mouse, key and active-cell events
 * push the grid's active row into the model's SelectedSetting.
 */
#nullable disable
using Infragistics.Controls.Grids;
using priteZaCommon.Model.Pg;
using quateRo.ViewModel.Pg;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace quateRo.View.Pg;

public partial class PgServerSettings : UserControl, IExcelExportable
{
    #region constructor
    public PgServerSettings()
    {
        InitializeComponent();
    }
    #endregion

    #region members
    private PgServerSettingsVmDt _vm;

    #endregion

    #region methods

    public void ExportExcel()
    {
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await Refresh();
    }

    public async Task Refresh()
    {
        // Needs _vm to be set by DataContextChanged first, because it stays null until then.
        await _vm.Refresh();
        // An empty result skips the rebind, so the grid keeps the rows it already shows.
        if (_vm.SettingsCollection.Count > 0)
        {
            // Clearing first makes the next assignment a real change even when the same collection
            // object is assigned again.
            dataGridSettings.ItemsSource = null;
            dataGridSettings.ItemsSource = _vm.SettingsCollection;
        }
    }

    #endregion

    #region datagrid stuff
    private void dataGridIo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        UpdateSelectedSetting();
    }

    protected void UpdateSelectedSetting()
    {
        if (dataGridSettings.ActiveItem != null)
        {
                // Cast assumes every grid row is a PgSettings, so a row of another type throws
                // InvalidCastException.
                _vm.SelectedSetting = (PgSettings)dataGridSettings.ActiveItem;
        }
    }

    private void dataGridIo_KeyDown(object sender, KeyEventArgs e)
    {
        UpdateSelectedSetting();
    }

    private void dataGridSettings_ActiveCellChanged(object sender, EventArgs e)
    {
        UpdateSelectedSetting();
    }

    private void dataGridIo_MouseMove(object sender, MouseEventArgs e)
    {
        Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
    }

    private void dataGridIo_MouseLeave(object sender, MouseEventArgs e)
    {
        // Undoes any cursor set by MouseMove once the pointer leaves the grid.
        Cursor = Cursors.Arrow;
    }
    #endregion

    private void dataGridIo_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
    }

    private async void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is PgServerSettingsVmDt vm)
        {
            _vm = vm;
            // An already loaded view model is rebound without being queried again.
            if (!_vm.HasLoaded)
            {
                await Refresh();
            }
            else
            {
                dataGridSettings.ItemsSource = null;
                dataGridSettings.ItemsSource = _vm.SettingsCollection;
            }

        }
    }

    #region excel interface
    Visibility IExcelExportable.Visibility
    {
        get => Visibility; set => Visibility = value;
    }

    #endregion

}
