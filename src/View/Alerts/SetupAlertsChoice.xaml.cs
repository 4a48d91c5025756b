/*
 * A window shown for a SQL Server that offers next steps: copy alert settings from a preset or
 * another server, open alert setup, go to live metrics or tuning, or skip. The combo holds two
 * presets plus every other SqlServerVMDt in the master list, with the first preset selected by
 * default. OK runs a BackgroundWorker that calls CopyConfigFromServer on each DesktopAlerterVM
 * child of the server with the chosen name. When the worker finishes, the selection grid is
 * replaced by the connection-choice grid. Each navigation button records a feature use before
 * closing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using MahApps.Metro.Controls;
using priteZaCommon;
using priteZaCommon.Vm;
using quateRo.ViewModel;
using quateRo.ViewModel.Sql;

// ReSharper disable InconsistentNaming

namespace quateRo.View.Alerts;

/// <summary>
///     Interaction logic for SetupAlertsChoice.xaml
/// </summary>
public partial class SetupAlertsChoice
{
    private readonly SqlServerVMDt _vm;

    /// <summary>
    /// Static, so it is shared by every instance; it is set on the UI thread before the worker
    /// starts and read in DoWork.
    /// </summary>
    private static string _comboValue;

    private readonly BackgroundWorker _bgw = new BackgroundWorker();

    public SetupAlertsChoice(SqlServerVMDt vm)
    {
        InitializeComponent();

        _vm = vm;
        Owner = App.Mw;
        _bgw.DoWork += _bgw_DoWork;
        _bgw.RunWorkerCompleted += _bgw_RunWorkerCompleted;

        var sluglist = new System.Collections.ObjectModel.ObservableCollection<string>
        {
            "PRESET-Production",
            "PRESET-Development"
        };
        foreach (var item in App.Mw.EnvVm.ServerVmsMasterList)
            if (item is SqlServerVMDt server)
                if (_vm.Name != server.Name)
                    sluglist.Add(server.Name);

        AlertCopyInstances.ItemsSource = sluglist;
        AlertCopyInstances.SelectedIndex = 0;
    }

    /// <summary>
    /// The argument is the child view model passed by OKButton_Click. Exceptions only go to debug
    /// output, so the completion handler still advances the UI.
    /// </summary>
    private void _bgw_DoWork(object sender, DoWorkEventArgs e)
    {
        try
        {
            var dal = (DesktopAlerterVM)e.Argument;
            dal.CopyConfigFromServer(_comboValue);
        }
        catch (Exception exc)
        {
            Debug.WriteLine(exc.ToString());
        }
    }

    /// <summary>
    /// Raised on the thread that started the worker, here the UI thread, so it may change controls.
    /// </summary>
    private void _bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        GridConnectionChoice.Visibility = Visibility.Visible;
        GridSelection.Visibility = Visibility.Collapsed;
        GotoLiveButton.Focus();
    }

    /// <summary>
    /// Unlike SetupAlerts_Click, this neither sets LoadHasSetUiElement nor catches exceptions.
    /// </summary>
    private void Setup_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        App.AddFeatureUse("NewSqlServerSetupAlerts");

        App.Mw.ShowSqlAlerts();
        App.Mw.Alerts1.TabConfigureAlerts.IsSelected = true;
        App.Mw.Alerts1.BindTriggersGrid();

        Close();
    }

    private void OKButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        foreach (var server in _vm.Children)
            if (server is DesktopAlerterVM child)
            {
                // SelectedIndex is set to 0 in the constructor, so a value is normally selected.
                _comboValue = AlertCopyInstances.SelectedValue.ToString();
                // The copy button stays disabled and the spinner visible; the completion handler
                // does not restore them.
                CopyButton.IsEnabled = false;
                BusySpinner.Visibility = Visibility.Visible;

                _bgw.RunWorkerAsync(child);
            }
    }


    private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }

    private void Skip_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        App.AddFeatureUse("NewSqlServerSkipAlerts");
        Close();
    }

    private void LiveMetrics_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        App.AddFeatureUse("NewSqlServerGotoLive");
        // The main window flag is set by the live, tune and setup-alerts choices, not by skip or
        // cancel.
        App.Mw.LoadHasSetUiElement = true;
        Close();
    }

    private void Tune_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        App.AddFeatureUse("NewSqlServerGotoTune");
        App.Mw.ShowPerfTuningDashboard(true, _vm);
        App.Mw.LoadHasSetUiElement = true;
        Close();
    }

    private void SetupAlerts_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        App.AddFeatureUse("NewSqlServerSetupAlerts");
        // A failure while opening the alerts view is only written to debug output, and the window
        // still closes.
        try
        {
            App.Mw.ShowSqlAlerts();
            App.Mw.Alerts1.TabConfigureAlerts.IsSelected = true;
            App.Mw.Alerts1.BindTriggersGrid();
            App.Mw.LoadHasSetUiElement = true;
        }
        catch (Exception exc)
        {
            Debug.WriteLine(exc.ToString());
        }

        Close();
    }
}
