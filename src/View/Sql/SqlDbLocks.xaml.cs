/*
 * Code-behind for a control that shows SQL lock rows in a grid. Refresh asks the view model held
 * in DataContext to reload, then binds its ListLocks to the grid. Grid clicks and key presses
 * reset the shared App.GridCopyType to selected cells, and the context-menu copy handlers pass
 * that value on, while select-all replaces it. LoadUi restores a saved grid layout once, when the
 * setting allows, and PersistUi saves it under the same key.
 */
using Infragistics.Controls.Grids;
using quateRo.ViewModel;
using quateRo.ViewModel.Sql;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace quateRo.View.Sql
{
  public partial class SqlDbLocks : UserControl, IExcelExportable
  {
    public SqlDbLocks()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Set by LoadUi so a stored layout is applied at most once per control instance, even if
    /// LoadUi is called again.
    /// </summary>
    private bool _persistedLayoutLoaded;

    public void ExportExcel()
    {
      var dbLocksVM = (SqlDbLocksVM)DataContext;
    }

    public async System.Threading.Tasks.Task Refresh()
    {
      // With no view model, reading IsRefreshing below would throw, so the refresh is skipped.
      if (DataContext == null) return;

      var vm = (SqlDbLocksVM)DataContext;

      // Prevents overlapping loads, for example a second button click while the first refresh is
      // still awaiting.
      if (vm.IsRefreshing) return;

      await vm.Refresh();
      // When LocksDt stays null, the grid keeps whatever rows it showed before.
      if (vm.LocksDt != null)
      {
        dataGridLocks.ItemsSource = vm.ListLocks;
      }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
      await Refresh();
    }

    private void dataGridLocks_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      // set the clipboard copy option
      App.GridCopyType = GridClipboardCopyType.SelectedCells;
    }

    private void dataGridLocks_KeyDown(object sender, KeyEventArgs e)
    {
      // set the clipboard copy option
      App.GridCopyType = GridClipboardCopyType.SelectedCells;
    }

    // context menu COPY command
    private void DataGrid_Copy_Click(object sender, EventArgs e)
    {
      UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
    }

    // context menu COPY WITH HEADERS command
    private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
    {
      UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
    }

    // context menu SELECT ALL command
    private void DataGrid_SelectAll_Click(object sender, EventArgs e)
    {
      // The next copy command uses the copy type that GridSelectAll returns, until a click or key
      // press resets it.
      App.GridCopyType = UIHelper.GridSelectAll(sender);
    }

    // context menu CSV command
    private void DataGrid_CSV_Click(object sender, EventArgs e)
    {
      UIHelper.CopyGridToCsvFile(sender, "Locks", "csv");
    }

    // context menu EXCEL command
    private void DataGrid_Excel_Click(object sender, EventArgs e)
    {
      // Uses the same helper as the CSV command; only the "xlsx" extension differs.
      UIHelper.CopyGridToCsvFile(sender, "Locks", "xlsx");
    }

    // context menu show EXPORT FOLDER command
    private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
    {
      Helper.ViewExportFileFolder();
    }

    public void LoadUi()
    {
      // Persistence is controlled by the PersistGridUi user setting; when it is off, the grid
      // keeps its default layout.
      if (_persistedLayoutLoaded || !quateRo.Properties.Settings.Default.PersistGridUi)
      {
        return;
      }

      _persistedLayoutLoaded = true;
      App.LoadDataGridSettings(dataGridLocks, "locks-locks");
    }

    internal void PersistUi()
    {
      // Uses the same "locks-locks" key that LoadUi reads, so the two must change together.
      App.SaveDataGridSettings(dataGridLocks, "locks-locks");
    }
  }
}
