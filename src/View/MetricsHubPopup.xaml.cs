/*
 * Popup window that submits SQL usage statistics on a background worker as soon as it is given a
 * server identifier. When its hyperlink is clicked, it opens a browser page for that identifier
 * and then hides itself. SetGuid must be called before the link is used, because the link reads
 * the stored identifier.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using MahApps.Metro.Controls;
using System.Threading;
using System.ComponentModel;

namespace quateRo.View
{
	/// <summary>
	/// Interaction logic for MetricsHubPopup.xaml
	/// </summary>
	public partial class MetricsHubPopup : MetroWindow
	{
		private string serverGuid;
		private BackgroundWorker _bgwSubmit;

		public MetricsHubPopup()
		{
			_bgwSubmit = new BackgroundWorker();

			InitializeComponent();

			Owner = App.Mw;  

			_bgwSubmit.DoWork += _bgwSubmit_DoWork;

		}

		private void _bgwSubmit_DoWork(object sender, DoWorkEventArgs e)
		{
			App.SubmitSqlUsageStats();
		}

		public void SetGuid(string guid)
		{
			serverGuid = guid;
			// RunWorkerAsync throws if the worker is already running, so a repeat call during a
			// submit only updates the identifier.
			if (!_bgwSubmit.IsBusy) 
				_bgwSubmit.RunWorkerAsync();
		}


		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			Cursor = Cursors.Wait;
			// Waits one fixed two-second pause on the UI thread; it does not wait for the
			// submission to finish.
			if (_bgwSubmit.IsBusy)
				Thread.Sleep(2000);
			var sqlMonGuid = serverGuid;

			var sUrl = $"https://metricshub.example/SqlMetricsHub/compare?guid={sqlMonGuid}";
			
			var psi = new ProcessStartInfo(sUrl);

			Process.Start(psi);
			e.Handled = true;

            App.AddFeatureUse("OpenMetricsHub");
			bool existUsage = App.HasExistingSqlUsageStats();

			// When no usage data exists, the window is hidden first so that the modal alert shows
			// on its own.
			if (!existUsage)
			{
				Hide();
				new AlertWindow { Owner = App.Mw, TxtMessage = { Text = "No usage data could be found to populate the Sql Metrics Hub.  " + "\n \n" }, MessageIcon ={ Source = new DrawingImage( (DrawingGroup)FindResource("appbar_warning"))} , OkButton = { Visibility = Visibility.Visible }, Topmost = true }.ShowDialog();
			}

			Hide();
			
		}
	}
}
