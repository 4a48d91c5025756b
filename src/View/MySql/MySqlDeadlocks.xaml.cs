/*
 * A WPF user control that lists MySQL deadlocks in a grid and shows the chosen deadlock's text in
 * a details box. When the control's DataContext changes, it keeps the view model in Vm and
 * refreshes it. After a refresh, the first grid row becomes active and selected. SelectDeadlock
 * then copies the active row into Vm.SelectedDeadlock and DeadlockDetails. Grid clicks and key
 * presses take the same SelectDeadlock path, and the grid's menu handlers copy or export rows
 * through UIHelper.
 */
using Infragistics.Controls.Grids;
using Infragistics.Controls.Menus;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.MySql;
using priteZaCommon.Model.Sql;
using quateRo.ViewModel.MySql;
using quateRo.ViewModel.Sql;
using NLog;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace quateRo.View.MySql;

/// <summary>
///     Interaction logic for MySqlDeadlocks.xaml
/// </summary>
public partial class MySqlDeadlocks : UserControl, IExcelExportable
{
    protected static Logger logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Assigned only in UserControl_DataContextChanged; RefreshDeadlocks and
    /// SetDefaultSelectedDeadlock read it without a null check.
    /// </summary>
    protected MySqlDeadlocksVmDt Vm;

    public MySqlDeadlocks()
    {
        InitializeComponent();
    }

    #region IExcelExportable Members

    Visibility IExcelExportable.Visibility
    {
        get { return Visibility; }

        set { Visibility = value; }
    }

    #endregion
    
    /// <summary>
    /// Walks the child controls, passing true, and unbinds each graph item source. It then detaches
    /// HandleSqlServerRefresh and finally clears DataContext.
    /// </summary>
    public void UnbindControls()
    {
        //prevents memory leaks
        foreach (var thisControl in UIHelper.GetChildren(this, true))
            UIHelper.UnbindGraphItemSource(thisControl);

        // The refresh handler is removed only when DataContext is a SqlServerDeadlocksVM whose
        // SqlServer is not null.
        if (DataContext != null && DataContext is SqlServerDeadlocksVM)
            if (((SqlServerDeadlocksVM) DataContext).SqlServer != null)
                ((SqlServerDeadlocksVM) DataContext).SqlServer.DataRefreshed -= HandleSqlServerRefresh;

        DataContext = null;
    }

    public void UpdateUi()
    {
        SetYAxis();
    }

    public async Task RefreshDeadlocks()
    {
        // The refresh is awaited first so the grid holds the new rows before the first one is
        // selected.
        await Vm.Refresh();
        SetDefaultSelectedDeadlock();
    }

    public void SetDefaultSelectedDeadlock()
    {
        // If DeadLocksCollection is null, the lifted comparison null > 0 is false, so nothing is
        // selected. An empty grid is skipped the same way.
        if (Vm.DeadLocksCollection?.Count > 0)
            if (DataGridDeadlocks?.Rows.Count > 0)
            {
                // ActiveItem is set before SelectDeadlock runs because SelectDeadlock reads the
                // deadlock from ActiveItem.
                DataGridDeadlocks.ActiveItem = DataGridDeadlocks.Rows[0].Data;
                DataGridDeadlocks.Rows[0].IsSelected = true;
                SelectDeadlock();
            }
    }

    public void ExportExcel()
    {
        var vm = DataContext as MySqlDeadlocksVmDt;
    }

    private void dataGridDeadLocks_KeyDown(object sender, KeyEventArgs e)
    {
        // Resets the copy mode so a later copy takes only the selected cells, even after an
        // earlier Select All.
        App.GridCopyType = GridClipboardCopyType.SelectedCells;
        SelectDeadlock();
    }

    private void SelectDeadlock()
    {
        App.AddFeatureUse("MySql Select Deadlock");

        // With no active row the cast yields null, so Vm.SelectedDeadlock becomes null and
        // DeadlockDetails keeps its previous text.
        var dl = (MySqlDeadlock) DataGridDeadlocks.ActiveItem;
        Vm.SelectedDeadlock = dl;

        if (dl != null) DeadlockDetails.Text = dl.DeadlockInfo;
       
           
    }

    private void UpdateDeadlockTextBox(TextBox sqlTb, DataGrid dg)
    {
        // Reads the standard DataGrid's CurrentItem and shows its Graph text; a null CurrentItem
        // leaves the box unchanged.
        var dl = (Deadlock) dg.CurrentItem;

        if (dl != null) sqlTb.Text = dl.Graph;
    }

    private void UserControl_LayoutUpdated(object sender, EventArgs e)
    {
    }

    private void DisplayNameText_MouseDown(object sender, MouseButtonEventArgs? e)
    {
    }

    /// <summary>
    ///     Event handler to refresh the data when the SqlServerClass issues
    ///     its event that says that its host data has been refreshed
    /// </summary>
    public void HandleSqlServerRefresh(object sender, EventArgs e)
    {
        // Hidden instances skip the update when the server data is refreshed.
        if (IsVisible) SetYAxis();
    }

    public void SetYAxis()
    {
    }

    private void ErrorLogPermissionLink_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        App.AddFeatureUse("DeadlockPermFixClick");
    }

    #region events

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // The refresh is started without being awaited, so the click handler returns before the
        // data reloads and the first row is reselected.
        RefreshDeadlocks();
    }

    #region Grd Events

    private void DataGrid_Copy_Click(object sender, EventArgs e)
    {
        UIHelper.CopyGridToClipboard(sender,
            GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
    }

    private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
    {
        UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
    }

    private void DataGrid_SelectAll_Click(object sender, EventArgs e)
    {
        // The copy type returned by GridSelectAll is stored in App.GridCopyType, so the next copy
        // action uses it.
        App.GridCopyType = UIHelper.GridSelectAll(sender);
    }

    private void DataGrid_CSV_Click(object sender, EventArgs e)
    {
        var name = "Locks";

        // Both export handlers pass "Locks" as the file name and differ only in the extension.
        UIHelper.CopyGridToCsvFile(sender, name, "csv");
    }

    private void DataGrid_Excel_Click(object sender, EventArgs e)
    {
        UIHelper.CopyGridToCsvFile(sender, "Locks", "xlsx");
    }

    private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
    {
        Helper.ViewExportFileFolder();
    }

    #endregion
    #endregion events

    private void dataGridDeadLocks_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        App.GridCopyType = GridClipboardCopyType.SelectedCells;
        SelectDeadlock();
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        Debug.Write("Deadlocks1 unloaded");
    }

    private void TimeViewSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    #region implementation
    private void DataGridDeadlocks_MouseMove(object sender, MouseEventArgs e)
    {
        // UIHelper decides the cursor from the element under the mouse, starting from the current
        // one.
        Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
    }

    /// <summary>
    ///     This fires when the cursor moves away from the XamDataGrid
    ///     Reset the cursor back to the arrow because we may have changed it
    /// </summary>
    private void DataGridDeadlocks_MouseLeave(object sender, MouseEventArgs e)
    {
        // Resets the cursor because DataGridDeadlocks_MouseMove may have switched it to a hand.
        Cursor = Cursors.Arrow;
    }

    private void SelectProcess()
    {
    }

    private void dataGridProcessess_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        SelectProcess();
    }

    private void dataGridProcesses_KeyDown(object sender, KeyEventArgs e)
    {
        SelectProcess();
    }

    #endregion

    private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // For any other DataContext type, Vm keeps its earlier value, but the refresh below still
        // runs.
        if (DataContext is MySqlDeadlocksVmDt)
        {
            Vm = (MySqlDeadlocksVmDt) DataContext;
        }

        RefreshDeadlocks();
    }

    private void DataGridDeadlocks_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // When the grid's own DataContext changes, the first row is selected again.
        SetDefaultSelectedDeadlock();
    }
}
