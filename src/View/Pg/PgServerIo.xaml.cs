/*
 * Code-behind whose Refresh, run directly or by the refresh button, reads the view model from
 * DataContext, syncs its model data into its collection and binds PgStatIos to FilesTreemap.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Windows.DataPresenter;
using quateRo.ViewModel.Pg;
using priteZaCommon;
using NLog;

namespace quateRo.View.Pg;

public partial class PgServerIo : IExcelExportable
{
    /// <summary>
    /// Re-read from DataContext on every Refresh, so it is null until the first call and whenever
    /// DataContext is not a PgServerIoVmDt.
    /// </summary>
    private PgServerIoVmDt _vm;

    public PgServerIo()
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

    /// <summary>
    /// Shows the server's latest I/O counters; later samples update the rows in place while the node is selected.
    /// </summary>
    public async Task Refresh()
    {
        _vm = DataContext as PgServerIoVmDt;
        // Cleared before the null check, so a missing or mismatched view model leaves the treemap
        // empty instead of showing the earlier collection.
        FilesTreemap.ItemsSource = null;
        if (_vm == null)
            return;
        // The sync runs before binding, so the treemap reads the collection only after it has been
        // synced.
        _vm.SyncModelDataToVmCollection();
        FilesTreemap.ItemsSource = _vm.PgStatIos;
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

    /// <summary>
    /// Explicit implementation forwarding to the control's own Visibility, so setting it through
    /// the interface shows or hides this view.
    /// </summary>
    Visibility IExcelExportable.Visibility

    {
        get => Visibility;
        set => Visibility = value;
    }

    private void dataGridIo_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
    }
}
