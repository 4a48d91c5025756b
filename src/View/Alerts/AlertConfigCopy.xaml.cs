/*
 * A dialog that copies alert configuration, either into the current server from another source or
 * out to other servers of the same instance type. The constructor walks the main window's server
 * master list and fills two lists with matching server names, or with each child database for
 * Azure SQL. One is the source combo, which starts with two preset entries; the other is a
 * checkable copy-to grid. The target server is then removed from both. On OK, the selected tab
 * picks the direction, and the owning Alerts window performs the copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Controls.Grids;
using Microsoft.Win32;
using priteZaCommon;
using priteZaCommon.Model.Azure;
using priteZaCommon.Vm.Azure;
using MahApps.Metro.Controls;
using priteZaCommon.Vm;
using quateRo.ViewModel.Sql;
using NLog;

namespace quateRo.View.Alerts;

/// <summary>
///     Interaction logic for AlertConfigCopy.xaml
/// </summary>
public partial class AlertConfigCopy
{
    /// <summary>
    /// Errors from building the lists and from loading a trigger file are only logged here, not
    /// shown to the user.
    /// </summary>
    private static Logger _logger = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// The window that performs the copy; this dialog only collects the user's choices and passes
    /// them to it.
    /// </summary>
    private readonly Alerts _alertsWindow;

    /// <summary>
    /// Set only once a trigger file has been opened; with the file option chosen, OK refuses to
    /// continue while this is null.
    /// </summary>
    private TriggerDbFileLite _triggerDb;
    private readonly InstanceType _logInstanceType;

    /// <summary>
    /// Backs the copy-to grid; on OK, the rows whose IsChecked is true become the destinations.
    /// </summary>
    private ObservableCollection<SelectableServer> _listCopyToServers =
        new ObservableCollection<SelectableServer>();

    public AlertConfigCopy(InstanceType logInstanceType, string targetServerName, Alerts alertsWindow)
    {
        InitializeComponent();
        Owner = App.Mw;
        _logInstanceType = logInstanceType;
        _alertsWindow = alertsWindow;
        _logInstanceType = logInstanceType;
        // These two preset names are always offered as sources, ahead of any server names.
        var instanceList = new ObservableCollection<string>
        {
            "PRESET-Production",
            "PRESET-Development"
        };
        // If an exception is thrown, it is logged and the dialog keeps whatever entries were added
        // before it.
        try
        {
            foreach (TreeViewItemVM item in App.Mw.EnvVm.ServerVmsMasterList)
            {
                if (item is IControllableServerObjectVm)
                {
                    // Azure servers are tested first. Only when the type is Azure SQL are their
                    // child databases listed; otherwise an Azure server adds nothing.
                    if (item is AzureServerVM)
                    {
                        if (logInstanceType == InstanceType.AzureSql)
                        {
                            var vm = ((AzureServerVM)item);
                            // A database's alerts are kept under its unique name ("server/db").
                            foreach (AzureDb azureServerEtlLiteCurrentDb in vm.AzureServer.ChildAzureDbs)
                            {
                                instanceList.Add(azureServerEtlLiteCurrentDb.InstanceName);
                                _listCopyToServers.Add(new SelectableServer
                                {
                                    ServerName = azureServerEtlLiteCurrentDb.InstanceName,
                                    ServerGroup = vm.ServerGroupName,
                                    IsChecked = false
                                });
                            }
                        }
                    }
                    else
                    {
                        var server = (IControllableServerObjectVm)item;
                        // Only servers whose instance type equals the dialog's type are listed.
                        if (server.InstanceType == logInstanceType)
                        {
                            instanceList.Add(server.Name);
                            _listCopyToServers.Add(new SelectableServer
                                { ServerName = server.Name, ServerGroup = server.ServerGroupName, IsChecked = false });
                        }
                    }
                }

                // The target is removed so it is neither a source nor a destination; removing an
                // absent name changes nothing.
                instanceList.Remove(targetServerName);
                _listCopyToServers.Remove(_listCopyToServers.FirstOrDefault(x => x.ServerName == targetServerName));
                AlertCopyInstances.ItemsSource = instanceList;
                dataGridCopyTo.ItemsSource = _listCopyToServers;
            }
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
    }

    /// <summary>
    /// OK has two steps: while the selection grid is visible, the first click swaps it for the
    /// warning grid and returns, and the next click performs the copy.
    /// </summary>
    private async void ButtonOk_Click(object sender, RoutedEventArgs e)
    {
        if (TabDashboard.IsSelected)
        {
            // A source must be selected, and with the file option a trigger file must already be
            // open.
            if (AlertCopyInstances.SelectedValue == null || (RBFile.IsChecked.GetValueOrDefault() && _triggerDb == null))
            {
                //error
                ErrorGrid.Visibility = Visibility.Visible;
                return;
            }

            if (GridSelection.IsVisible)
            {
                GridSelection.Visibility = Visibility.Hidden;
                GridWarning.Visibility = Visibility.Visible;
                return;
            }

            App.AlertConfigCopys += 1;
            if (RBFile.IsChecked.GetValueOrDefault())
            {
                // Triggers are read from the file for the selected instance name, filtered by this
                // dialog's instance type, then handed to the Alerts window.
                var triggers = await _triggerDb.GetTriggers(AlertCopyInstances.SelectedValue.ToString(), _logInstanceType);
                Task<List<priteZaCommon.DTO.Recipient>> recipients = _triggerDb.GetRecipients();
                Task<List<priteZaCommon.DTO.RecipientGroup>> recipientgroups = _triggerDb.GetRecipientGroups();
                await _alertsWindow.CopyConfigFromTriggers(triggers.ToList());
            }
            else
            {
                // Without a file, the selected name is passed on so the Alerts window copies from
                // that server directly.
                await _alertsWindow.CopyConfigFromServer(AlertCopyInstances.SelectedValue.ToString());
            }
        }

        // This is tested separately from the dashboard tab; only the names of checked rows are
        // sent.
        if (TabCopyTo.IsSelected)
        {
            var serverstoList = _listCopyToServers.Where(x => x.IsChecked).ToList();
            if (serverstoList != null)
            {
                await _alertsWindow.CopyConfigToServers(serverstoList.Select(x => x.ServerName).ToList());
            }
        }

        // The dialog closes only after the awaited copy calls have returned.
        Close();
    }

    private void ButtonCancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Choosing a file replaces the combo's items with the instance names read from that file, so
    /// the presets and server names are no longer offered.
    /// </summary>
    private async void OpenTriggerFileButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var openFileDialog = new OpenFileDialog();
            openFileDialog.FileName = "trig"; // Default file name
            openFileDialog.DefaultExt = ".db"; // Default file extension
            openFileDialog.Filter = "Sqlite (.db)|*.db"; // Filter files by extension
            if (openFileDialog.ShowDialog().GetValueOrDefault())
            {
                TriggerDbFilePathText.Text = openFileDialog.FileName;
                TriggerDbFilePathText.ToolTip = openFileDialog.FileName;
                // If GetInstances then throws, _triggerDb already points at the new file while the
                // combo keeps its earlier list.
                _triggerDb = new TriggerDbFileLite(openFileDialog.FileName);
                List<string> vms = await _triggerDb.GetInstances(_logInstanceType);
                AlertCopyInstances.ItemsSource = vms;
            }
        }
        catch (Exception exc)
        {
            _logger.Error(exc);
        }
    }

    private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    private void SqlServerSelected_Click(object sender, RoutedEventArgs e)
    {
    }
}

/// <summary>
/// A row model for the copy-to grid.
/// </summary>
public class SelectableServer
{
    public string ServerName { get; set; }
    public string ServerGroup { get; set; }
    public bool IsChecked { get; set; }
}
