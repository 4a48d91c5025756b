#define PGLOG

#nullable disable

#region using

using Infragistics.Controls.Grids;
using priteZaCommon.Model.Pg;
using priteZaCommon.Model.Pg.PgServer;
using quateRo.ViewModel.Pg;
using NLog;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

#endregion

namespace quateRo.View.Pg;

/// <summary>
/// Interaction logic for PgServerLog.xaml
/// </summary>
public partial class PgServerLog : UserControl, IExcelExportable
{
    #region privates

    private static Logger _logger = LogManager.GetCurrentClassLogger();

    #endregion

    #region constructor
    public PgServerLog()
    {
        InitializeComponent();
    }

    private void ShowActiveLogEntryDetailText()
    {
        if (dataGridIo.ActiveItem != null)
        {
            var row = (PgServer.LogEntry) dataGridIo.ActiveItem;
            LogEntryDetailsTextBox.Text = $"{row.message} " + "\r\n" + "\r\n" + $"{row.detail}" + "\r\n" + "\r\n" + $"{row.query}";
        }
    }
    #endregion
    #region members
    private PgServerLogVmDt _vm;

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
        await _vm.Refresh();
        UpdateUi();
    }

    #endregion

    #region datagrid stuff
    private void dataGridIo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ShowActiveLogEntryDetailText();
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
    #endregion

    private void dataGridIo_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
    }

    private async void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is PgServerLogVmDt vm)
        {
            _vm = vm;
            if (!_vm.HasLoadedLog)
            {
                await _vm.Refresh();
            }
            UpdateUi();
        }
    }

    private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateUi();
    }

    private void SideTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    public void UpdateUi()
    {
        if (_vm == null)
        {
            return;
        }
#if PGLOG
        App.PermissionPageLoads++;
        App.AddFeatureUse("UpdatePgLogPermsUi");

        int pass = 0;
        int total = 4;

        try
        {
            if (_vm.ServerLogModel.Settings.LoggingCollectorEnabled.IsEnabled)
            {
                pass++;
                TabHeaderLoggingCollector.Text = "Logging Collector - OK";
                TabHeaderLoggingCollector.Foreground =
                    new SolidColorBrush(Colors.Green);
            }
            else
            {
                TabHeaderLoggingCollector.Text = "Logging Collector - NO";
                TabHeaderLoggingCollector.Foreground =
                    new SolidColorBrush(Colors.Red);
            }

            if (_vm.ServerLogModel.Settings.LoggingDestinationIncludesCsv.IsEnabled)
            {
                pass++;
                TabHeaderCSVDestination.Text = "CSV Destination - OK";
                TabHeaderCSVDestination.Foreground =
                    new SolidColorBrush(Colors.Green);
            }
            else
            {
                TabHeaderCSVDestination.Text = "CSV Destination - NO";
                TabHeaderCSVDestination.Foreground =
                    new SolidColorBrush(Colors.Red);
            }

            if (_vm.ServerLogModel.Settings.FileFdwExtensionEnabled.IsEnabled)
            {
                pass++;
                TabHeaderFDWExtension.Text = "FDW Extension - OK";
                TabHeaderFDWExtension.Foreground =
                    new SolidColorBrush(Colors.Green);
            }
            else
            {
                TabHeaderFDWExtension.Text = "FDW Extension - NO";
                TabHeaderFDWExtension.Foreground =
                    new SolidColorBrush(Colors.Red);
            }

            if (_vm.ServerLogModel.Settings.FileServerCreated.IsEnabled)
            {
                pass++;
                TabHeaderFileServer.Text = "File Server - OK";
                TabHeaderFileServer.Foreground =
                    new SolidColorBrush(Colors.Green);
            }
            else
            {
                TabHeaderFileServer.Text = "File Server - NO";
                TabHeaderFileServer.Foreground =
                    new SolidColorBrush(Colors.Red);
            }

        }
        catch (Exception e)
        {
            _logger.Error(e);
        }


        App.AddFeatureUse($"PgLogPerms:({pass}/{total})");


        var okNotOk = pass == total ? "OK" : "NOT OK";
        TabLogSetup.Header = $"Log Setup ({pass}/{total} {okNotOk})";
#endif
    }

    private void dataGridIo_ActiveCellChanged(object sender, EventArgs e)
    {
        ShowActiveLogEntryDetailText();
    }

    #region excel interface
    Visibility IExcelExportable.Visibility
    {
        get => Visibility; set => Visibility = value;
    }

    #endregion

}
