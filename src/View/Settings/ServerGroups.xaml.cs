/*
 * Code-behind for managing server groups. It forwards UI events to a ServerGroupSettingsVM, which
 * is also the control's DataContext. The handlers that act on a group (selecting, renaming,
 * deleting) read the groups grid's ActiveItem and cast it to ServerGroupSetting. When the grid
 * loads it selects the first group and passes it to the view model. Checkbox clicks in the server
 * and user grids pass that row's SelectableObject to the matching view model update method. The
 * membership checkbox saves the service options in both states.
 */
using Infragistics.Controls.Interactions;
using Infragistics.Controls.Menus;
using Infragistics.Controls.Primitives;
using Infragistics.Windows.DataPresenter.Events;
using priteZaCommon.DTO;
using quateRo.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CheckBox = System.Windows.Controls.CheckBox;

namespace quateRo.View.Settings;

/// <summary>
/// Interaction logic for ServerGroups.xaml
/// </summary>
public partial class ServerGroups : UserControl
{
    /// <summary>
    /// DataContext is set to this instance once, in the constructor, so assigning a new Vm later
    /// does not change what the XAML binds to.
    /// </summary>
    public ServerGroupSettingsVM Vm { get; set; } = new ServerGroupSettingsVM();
    static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

    public ServerGroups()
    {
        
        InitializeComponent();
        this.DataContext = Vm;
    }
    private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
       
    }

    private void AddServerGroup_Click(object sender, RoutedEventArgs e)
    {
        Vm.AddServerGroup(this.ServerGroupName.Text);
        // The name box is cleared once the view model has been called.
        this.ServerGroupName.Text = "";
    }

    private async void AddServerGroupUser_Click(object sender, RoutedEventArgs e)
    {
        // An empty user name is ignored.
        if (this.ServerGroupUserName.Text.Length == 0)
            return;

        await Vm.AddServerGroupUser(this.ServerGroupUserName.Text);
        // The box is cleared only after the awaited update completes.
        this.ServerGroupUserName.Text = "";
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        this.Vm.LoadServerGroups();
    }

    private void ServerGroupsGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        BindServerGroup();
    }

    /// <summary>
    /// Does nothing when no row is active. It assumes the grid's items are ServerGroupSetting; any
    /// exception, including a failed cast, is logged rather than rethrown.
    /// </summary>
    private void BindServerGroup()
    {
        try
        {
            if (ServerGroupsGrid.ActiveItem == null)
                return;
            ServerGroupSetting selectedServerGroup = (ServerGroupSetting)ServerGroupsGrid.ActiveItem;
            Vm.SetSelectedServerGroup(selectedServerGroup);
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    private void ServerGroupsGrid_Rename_Click(object sender, EventArgs e)
    {
        try
        {
            if (ServerGroupsGrid.ActiveItem == null)
                return;

            ServerGroupSetting selectedServerGroup = (ServerGroupSetting)ServerGroupsGrid.ActiveItem;
            RenameServerGroup dlgRename = new RenameServerGroup(selectedServerGroup);
            // The dialog is modal, so the reload runs only after it closes, and it runs whether or
            // not the name changed.
            dlgRename.ShowDialog();
            Vm.LoadServerGroups();
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    private void ServerGroupsGrid_Delete_Click(object sender, EventArgs e)
    {
        try
        {
            if (ServerGroupsGrid.ActiveItem == null)
                return;
            ServerGroupSetting selectedServerGroup = (ServerGroupSetting)ServerGroupsGrid.ActiveItem;
            Vm.DeleteServerGroup(selectedServerGroup);

        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }


    }

    private void CheckBoxColumn_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
    }

    private void ServerSelected_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        {
            System.Diagnostics.Debug.WriteLine("ServerSelected_PropertyChanged");
        }
    }

    private void ServerDataGrid_CellClicked(object sender, Infragistics.Controls.Grids.CellClickedEventArgs e)
    {
        // Only clicks in the IsSelected column save, and they call SaveServerGroup with a null
        // argument.
        if (e.Cell.Column.Key == "IsSelected")
        {
            System.Diagnostics.Debug.WriteLine($"ServerDataGrid_CellClicked value: {e.Cell.Value?.ToString()}");
            Vm.SaveServerGroup(null);
        }
        System.Diagnostics.Debug.WriteLine("ServerDataGrid_CellClicked");
    }

    private void ServersGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var grid = (Infragistics.Controls.Grids.XamGrid)e.Source;
    }

    private async void ServerDataGridEnabled_Click(object sender, RoutedEventArgs e)
    {
        // The event source is the checkbox inside the row template; its DataContext is the row's
        // SelectableObject.
        CheckBox chk = e.Source as CheckBox;
        SelectableObject selResult = chk.DataContext as SelectableObject;

        await Vm.UpdateServerGroupServer(selResult);
        System.Diagnostics.Debug.WriteLine("ServerDataGridEnabled_Click");

    }

    private async void UserDataGridEnabled_Click(object sender, RoutedEventArgs e)
    {
        CheckBox chk = e.Source as CheckBox;
        SelectableObject selResult = chk.DataContext as SelectableObject;

        await Vm.UpdateServerGroupUser(selResult);
        System.Diagnostics.Debug.WriteLine("ServerDataGridEnabled_Click");
    }

    private void DataGrid_MouseMove(object sender, MouseEventArgs e)
    {
        // The cursor becomes whatever UIHelper returns for the element under the mouse; MouseLeave
        // restores the arrow.
        this.Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, this.Cursor);
    }


    private void DataGrid_MouseLeave(object sender, MouseEventArgs e)
    {
        this.Cursor = Cursors.Arrow;
    }

    private void ServerGroupsGrid_Loaded(object sender, RoutedEventArgs e)
    {
        // If Vm or its list is null, the lifted comparison is false and nothing is selected.
        if (Vm?.ServerGroups?.Count > 0)
        {
            ServerGroupSetting sett = Vm.ServerGroups[0];
            this.ServerGroupsGrid.ActiveItem = sett;
            // The loop selects only the first row and then breaks.
            foreach (var row in ServerGroupsGrid.Rows)
            {
                row.IsSelected = true;
                break;
            }

            // The view model is given the first group directly, so its selection matches the grid
            // before any click.
            this.Vm.SetSelectedServerGroup(sett);

        }
    }

    private void RequireExplicitGroupMembership_Checked(object sender, RoutedEventArgs e)
    {
        // Checking and unchecking both persist the service options.
        Vm.SaveServiceOptions();
    }

    private void RequireExplicitGroupMembership_Unchecked(object sender, RoutedEventArgs e)
    {
        this.Vm.SaveServiceOptions();
    }
}
