/*
 * Opens the connectivity log for whatever item is selected in the database explorer tree, and
 * declares the shared routed commands and chart-label converters used by the window's markup. The
 * click handler derives a log name from the selected view model. When the service is connected, it
 * asks the service for the log text and shows it in a single reused reader window; otherwise it
 * opens a log file from the local app-data folder. The commands are static RoutedUICommand
 * instances, so every binding and menu item refers to the same objects. The three converters are
 * one-way, and each decides per axis item whether its label is shown.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Infragistics.Controls.Charts;
using priteZaCommon;
using quateRo.ViewModel;
using quateRo.ViewModel.Azure;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using Task = System.Threading.Tasks.Task;

#endregion

namespace quateRo.View
{
	/// <summary>
	///     Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : MahApps.Metro.Controls.MetroWindow, INotifyPropertyChanged
	{
		/// <summary>
		/// Any failure in here ends in the catch and is handed to App.EnqueueException instead of
		/// leaving the handler. That includes an empty selection, where SelectedItems[0] throws,
		/// and a selected item that is neither view-model type.
		/// </summary>
		private async Task LauncConnectivityLog_OnClick(object sender, RoutedEventArgs e)
		{
			try
			{
				var selectedName = "";
				// Azure databases are keyed by their fully qualified name. Every other node is
				// cast to IControllableServerObjectVm and its Name is passed through
				// MapServerNameToFileName. The result is used both for the service request and for
				// the local log path.
				if (TreeViewDbExplorer.SelectedItems[0] is DesktopAzureDbVM)
				{
					var dbVm = (DesktopAzureDbVM) TreeViewDbExplorer.SelectedItems[0];
					selectedName = dbVm.FullyQualifiedDbName;
				}
				else
				{
					var dbVm = (IControllableServerObjectVm) TreeViewDbExplorer.SelectedItems[0];
					selectedName = priteZaCommon.Helper.MapServerNameToFileName(dbVm.Name);
				}

				if (App.IsConnectedToPriteZaService)
				{
					// The log text is kept in _serverLogContent. The reader window is created once
					// and reused, so later clicks overwrite its text rather than opening a second
					// window.
					_serverLogContent = await App.PriteZaServerProxy.Service.RequestConnectivityLog(selectedName);
					if (_logWindow == null)
						_logWindow = new ServiceLogReader();
					_logWindow.SetText($"{selectedName} Connectivity", _serverLogContent, LogReaderType.Connectivity);


					// ShowDialog is only called when the window is not already showing, because
					// WPF throws if ShowDialog is called on a visible window. Being modal, it
					// holds this handler until the reader is closed.
					if (_logWindow.IsVisible == false)
						_logWindow.ShowDialog();
				}
				else
				{
					//read the connectivity log from the local appdata folder
					var logPath = priteZaCommon.Helper.ConnectivityLogFile(App.LocalAppDataFolder, selectedName);
					// When the file is absent, the user gets an informational message and nothing
					// is opened.
					if (System.IO.File.Exists(logPath) == false)
					{
						MessageBox.Show("No connectivity log file found", "Info", MessageBoxButton.OK);
						return;
					}

					//open the log file with its associated application
					Process.Start(logPath);
				}
			}
			catch (Exception exception)
			{
				App.EnqueueException(exception);
			}
		}
	}

	/// <summary>
	/// Each command is built with one string as both its Text and Name and with this class as
	/// owner. A few also carry a default keyboard gesture, which fires them wherever a matching
	/// CommandBinding is in scope.
	/// </summary>
	public static class CustomCommands
	{
		public static readonly RoutedUICommand EmailSettings =
			new RoutedUICommand("EmailSettings", "EmailSettings", typeof(CustomCommands));

		public static readonly RoutedUICommand SlackSettings =
			new RoutedUICommand("SlackSettings", "SlackSettings", typeof(CustomCommands));

		public static readonly RoutedUICommand WebHookSettings =
			new RoutedUICommand("WebHookSettings", "WebHookSettings", typeof(CustomCommands));


		public static readonly RoutedUICommand ServiceOptions =
			new RoutedUICommand("ServiceOptions", "ServiceOptions", typeof(CustomCommands));

		public static readonly RoutedUICommand ServiceReconnect =
			new RoutedUICommand("ServiceReconnect", "ServiceReconnect", typeof(CustomCommands));

		public static readonly RoutedUICommand ServiceStatus =
			new RoutedUICommand("ServiceStatus", "ServiceStatus", typeof(CustomCommands));

		public static readonly RoutedUICommand ServiceInfoLog =
			new RoutedUICommand("ServiceInfoLog", "ServiceInfoLog", typeof(CustomCommands));

		public static readonly RoutedUICommand ServiceErrorLog =
			new RoutedUICommand("ServiceErrorLog", "ServiceErrorLog", typeof(CustomCommands));


		public static readonly RoutedUICommand SqlServerPermissions = new RoutedUICommand("SqlServerPermissions",
			"SqlServerPermissions",
			typeof(CustomCommands));

		public static readonly RoutedUICommand SqlServerMetricsHub = new RoutedUICommand("SqlServerMetricsHub",
			"SqlServerMetricsHub",
			typeof(CustomCommands));

		public static readonly RoutedUICommand SqlServerSettings =
			new RoutedUICommand("SqlServerSettings", "SqlServerSettings", typeof(CustomCommands));

		public static readonly RoutedUICommand DisconnectSqlServer =
			new RoutedUICommand("DisconnectSqlServer", "DisconnectSqlServer", typeof(CustomCommands));

		public static readonly RoutedUICommand StartStopSqlServer =
			new RoutedUICommand("StartStopSqlServer", "StartStopSqlServer", typeof(CustomCommands));

		/// <summary>
		/// Text and Name here are "Connectivity", not the field name, so anything looking the
		/// command up by Name must use that string.
		/// </summary>
		public static readonly RoutedUICommand SqlServerConnectivity =
			new RoutedUICommand("Connectivity", "Connectivity", typeof(CustomCommands));


		//GenerateSnapshot
		public static readonly RoutedUICommand GenerateSnapshot =
			new RoutedUICommand("GenerateSnapshot", "GenerateSnapshot", typeof(CustomCommands));

		/// <summary>
		/// Alt+F4 is attached as an input gesture so the keyboard shortcut is routed through this
		/// command's binding.
		/// </summary>
		public static readonly RoutedUICommand Exit =
			new RoutedUICommand("Exit", "Exit", typeof(CustomCommands),
				inputGestures: new InputGestureCollection
				{
					new KeyGesture(Key.F4, ModifierKeys.Alt)
				});

		public static readonly RoutedUICommand ConnectDb =
			new RoutedUICommand("ConnectDb", "ConnectDb", typeof(CustomCommands));

		public static readonly RoutedUICommand StartAll =
			new RoutedUICommand("StartAll", "StartAll", typeof(CustomCommands));

		public static readonly RoutedUICommand StopAll =
			new RoutedUICommand("StopAll", "StopAll", typeof(CustomCommands));

		//ConnectService
		public static readonly RoutedUICommand ConnectService =
			new RoutedUICommand("ConnectService", "ConnectService", typeof(CustomCommands));

		public static readonly RoutedUICommand DisAndConnectService =
			new RoutedUICommand("DisAndConnectService", "DisAndConnectService", typeof(CustomCommands));

		public static readonly RoutedUICommand DisConnectService =
			new RoutedUICommand("DisConnectService", "DisConnectService", typeof(CustomCommands));


		public static readonly RoutedUICommand CurrentServerAlerts =
			new RoutedUICommand("CurrentServerAlerts", "CurrentServerAlerts", typeof(CustomCommands));

		/// <summary>
		/// Ctrl+H here, and Ctrl+R, Ctrl+L, Ctrl+S and Ctrl+E below, are declared the same way. A
		/// gesture only acts when the element tree around focus has a CommandBinding for that
		/// command.
		/// </summary>
		public static readonly RoutedUICommand History =
			new RoutedUICommand("History", "History", typeof(CustomCommands),
				inputGestures: new InputGestureCollection
				{
					new KeyGesture(Key.H, ModifierKeys.Control)
				});

		public static readonly RoutedUICommand IndexMaintenance =
			new RoutedUICommand("IndexMaintenance", "IndexMaintenance", typeof(CustomCommands));

		public static readonly RoutedUICommand PerformanceTune =
			new RoutedUICommand("PerformanceTune", "PerformanceTune", typeof(CustomCommands));

		public static readonly RoutedUICommand AzureCosts =
			new RoutedUICommand("AzureCosts", "AzureCosts", typeof(CustomCommands));

		public static readonly RoutedUICommand Reports =
			new RoutedUICommand("Reports", "Reports", typeof(CustomCommands),
				inputGestures: new InputGestureCollection
				{
					new KeyGesture(Key.R, ModifierKeys.Control)
				});


		public static readonly RoutedUICommand LiveView =
			new RoutedUICommand("LiveView", "LiveView", typeof(CustomCommands),
				inputGestures: new InputGestureCollection
				{
					new KeyGesture(Key.L, ModifierKeys.Control)
				});

		public static readonly RoutedUICommand HealthCheck =
			new RoutedUICommand("HealthCheck", "HealthCheck", typeof(CustomCommands));

		public static readonly RoutedUICommand SlowestSql =
			new RoutedUICommand("SlowestSql", "SlowestSql", typeof(CustomCommands),
				inputGestures: new InputGestureCollection
				{
					new KeyGesture(Key.S, ModifierKeys.Control)
				});

		public static readonly RoutedUICommand Alerts =
			new RoutedUICommand("Alerts", "Alerts", typeof(CustomCommands));


		public static readonly RoutedUICommand ExportExcel = new RoutedUICommand("ExportExcel", "ExportExcel",
			typeof(CustomCommands), inputGestures: new InputGestureCollection
			{
				new KeyGesture(Key.E, ModifierKeys.Control)
			});

		public static readonly RoutedUICommand Options =
			new RoutedUICommand("Options", "Options", typeof(CustomCommands));

		public static readonly RoutedUICommand Help =
			new RoutedUICommand("Options", "Options", typeof(CustomCommands));

		public static readonly RoutedUICommand DeactivateLicense =
			new RoutedUICommand("Options", "Options", typeof(CustomCommands));

		public static readonly RoutedUICommand AzureDbPermissions =
			new RoutedUICommand("AzureDbPermissions", "AzureDbPermissions", typeof(CustomCommands));

		public static readonly RoutedUICommand PgServerPermissions = new RoutedUICommand("PgServerPermissions",
			"PgServerPermissions", typeof(CustomCommands));
	} //classend

	/// <summary>
	///     This Visibility Converter is  used to bind the visibility of the Axis Labels in the XamDataChart
	/// </summary>
	public class VisibilityConverter : IValueConverter
	{
		/// <summary>
		/// Counts calls over the converter instance's lifetime and starts at -1, so the first call
		/// brings it to 0 and shows a label. Because this is instance state, the result depends on
		/// call order and on how often the chart asks, not on the item itself.
		/// </summary>
		private int count = -1;

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var axisItem = (AxisItemDataContext) value;
			var currentItem = (DateTime) axisItem.Item;
			// Worked example: calls 1 to 6 give count 0 to 5, so calls 1 and 4 return Visible and
			// the rest Collapsed, which shows every third label. The casts above throw if the
			// value is not an AxisItemDataContext holding a DateTime.
			count++;
			if (count % 3 == 0)
				return Visibility.Visible;
			return Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// These converters are one-way; a binding that tries to write a value back gets this
			// exception.
			throw new NotImplementedException();
		}
	}

	/// <summary>
	///     This Visibility Converter is  used to bind the visibility of the Axis Labels in the XamDataChart in the RealTimeGraph
	///     window
	/// </summary>
	public class RealTimeGraphLabelConverter : IValueConverter
	{
		/// <summary>
		/// Shows a label only for points on the whole hour: a key of 14:00 is Visible and 14:05 is
		/// Collapsed. Seconds are not checked, so 14:00:30 also shows.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var axisItem = (AxisItemDataContext) value;
			var currentPoint = (KeyValuePair<DateTime, double>) axisItem.Item;
			if (currentPoint.Key.Minute == 0) return Visibility.Visible;
			return Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	///     This Visibility Converter is  used to bind the visibility of the Axis Labels in the XamDataChart in the Alert History
	///     Graph
	/// </summary>
	public class AlertsHistoryGraphLabelConverter : IValueConverter
	{
		/// <summary>
		/// Only items whose Hour value is midnight in hours and minutes get a label, giving one
		/// label per day in an hourly series; 03:00 stays Collapsed.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var axisItem = (AxisItemDataContext) value;
			var currentPoint = ((HourlyAlertCount) axisItem.Item).Hour;
			if (currentPoint.Minute == 0 && currentPoint.Hour == 0)
				return Visibility.Visible;
			return Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
