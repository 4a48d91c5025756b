/*
 * Loads and saves two numeric logging limits and a log folder path. When there is a service
 * connection they go to and from the service's options, and otherwise to and from local user
 * settings. LoadOptions runs when the control becomes visible and fills the pickers and the folder
 * box. Save is called by picker value changes and by the save button, and does nothing until a
 * load has finished. The chosen folder is also copied into App.LogFolder on both paths.
 */
using Microsoft.ApplicationInsights.DataContracts;
using NLog;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;

namespace quateRo.View.Settings
{
	/// <summary>
	/// Interaction logic for PerfDataLogging.xaml
	/// </summary>
	public partial class PerfDataLogging : UserControl
	{
		/// <summary>
		/// This field is static, so every instance shares it. Once any instance finishes a load it
		/// becomes false, and nothing here sets it back to true.
		/// </summary>
		static bool _loadingControls = true;
		bool _isLoadingOptions = false;
		private static Logger logger = LogManager.GetCurrentClassLogger();
		public PerfDataLogging()
		{
			InitializeComponent();
		}

		public async Task LoadOptions()
		{
			// Stops loads from overlapping, for example when visibility changes again while server
			// options are still being awaited. The second call returns at once instead of waiting.
			if (_isLoadingOptions) return;
			_isLoadingOptions = true;
			try
			{
				if (App.IsConnectedToPriteZaService)
				{
					await App.Mw.GetServerOptions();
					if (App.ServiceOptionsData != null)
					{
						exePlanQuerySecondsPicker.Value = App.ServiceOptionsData.LogExePlanThresholdSeconds;
						maxTotalLogsMbPicker.Value = App.ServiceOptionsData.TotalLogsMaxSizeMb;
						App.LogFolder = App.ServiceOptionsData.LogFolder;
						LogFolder.Text = App.ServiceOptionsData.LogFolder;
						if (string.IsNullOrEmpty(App.LogFolder))
						{
							logger.Error($"ServiceOptionsData is NOT null but App.LogFolder is empty");
						}
					}
					else
					{
						logger.Error("ServiceOptionsData is null");
					}
				}
				else
				{
					exePlanQuerySecondsPicker.Value = Properties.Settings.Default.LogExePlanThresholdSeconds;
					LogFolder.Text = App.LogFolder;
					maxTotalLogsMbPicker.Value = Properties.Settings.Default.TotalLogsMaxSizeMb;
				}
				// This line is also reached when connected but the options data is null, so Save
				// becomes enabled; Save then returns early because the data is null.
				_loadingControls = false;
			}
			catch (Exception ex)
			{
				logger.Error(ex);
			}
			_isLoadingOptions = false;
		}

		void Save()
		{
			if (_loadingControls) return;
			// Saving is skipped while either picker is empty.
			if (!exePlanQuerySecondsPicker.Value.HasValue || !maxTotalLogsMbPicker.Value.HasValue) return;
			App.AddFeatureUse("SlackSetngsSve");
			if (App.IsConnectedToPriteZaService)
			{
				var data = App.ServiceOptionsData;
				if (data == null) return;
				data.LogExePlanThresholdSeconds = exePlanQuerySecondsPicker.Value.Value;
				data.TotalLogsMaxSizeMb = maxTotalLogsMbPicker.Value.Value;
				data.LogFolder = LogFolder.Text;
				App.PriteZaServerProxy.Service.SaveServiceOptions(App.ServiceOptionsData);
			}
			else
			{
				Properties.Settings.Default.LogExePlanThresholdSeconds = exePlanQuerySecondsPicker.Value.Value;
				Properties.Settings.Default.TotalLogsMaxSizeMb = maxTotalLogsMbPicker.Value.Value;
				Properties.Settings.Default.LogFolder = LogFolder.Text;
				Properties.Settings.Default.Save();
			}
			App.LogFolder = LogFolder.Text;
			App.Mw.SettingsContainer1.ShowSaveUi();
		}

		private void maxTotalLogsMbPicker_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			Save();
		}

		private void exePlanQuerySecondsPicker_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			Save();
		}

		private void SaveButton_Click(object sender, RoutedEventArgs e)
		{
			Save();
		}

		private async void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (this.Visibility == Visibility.Visible)
			{
				await LoadOptions();
			}
		}
	}
}
