using Infragistics.Controls.Charts;
using Infragistics.Windows.Controls;
using priteZaCommon.Vm;
using quateRo.ViewModel;
using NLog;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;

namespace quateRo.View.Pg
{
	/// <summary>
	/// Interaction logic for PgDb.xaml
	/// </summary>
	public partial class PgDb : UserControl
	{
		private bool hasEverHadGraphsBound = false;
		static NLog.Logger _logger;

		/// <summary>
		/// Database Node VM
		/// </summary>
		public ViewModel.Pg.PgDbVmDt Vm;

		/// <summary>
		/// Gets or sets if the Database selector is currently databinding
		/// </summary>
		public bool DataBinding { get; set; }

		private double outlineBrightness = 0.4;

		/// <summary>
		/// Initializes a new instance of the <see cref="PgDb" /> class.
		/// </summary>
		public PgDb()
		{
			this.InitializeComponent();
			_logger = NLog.LogManager.GetCurrentClassLogger();
		}

		public void UnbindGraphs()
		{
			// Unbind all irregular bound graphs.
			var controls = UIHelper.GetChildren(this, true);
			foreach (var control in controls)
			{
				UIHelper.UnbindGraphItemSource(control);
			}
		}

		/// <summary>
		/// Called before refreshes on this page.
		/// </summary>
		public void UnbindControls()
		{
			this.UnbindGraphs();
			// Clearing DataContext raises DataContextChanged, but a null context fails the type
			// check there, so Vm keeps the last database and alert menus still target it.
			this.DataContext = null;
		}

		/// <summary>
		/// Updates y-axis properties for all graphs that use ymax and refresh the graphs if the range changes
		/// </summary>
		/// <param name="forceRedraw"> if set all graphs that are using y-axis will be force to redraw </param>
		public void UpdateYAxis(bool forceRedraw = false)
		{
			Dispatcher.BeginInvoke((Action)(() => {
				if (this.Vm == null)
					return;
				// The chart gets a copy, so the sampling thread can keep adding to the list.
				System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<DateTime, double>> copy;
				lock (this.Vm.Connections)
					copy = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<DateTime, double>>(this.Vm.Connections);
				XmXAxisConnections.ItemsSource = copy;
				SeriesConnections.ItemsSource = copy;
			}));
		}

		public void SetYAxisProperties(NumericYAxis axis, double min, double max, int minInterval)
		{
			axis.MaximumValue = max;
			axis.MinimumValue = min;
		}

		public void HandleDbRefresh(Object sender, EventArgs e)
		{
			// Raised on the sampling thread; refreshes are ignored while the page is hidden.
			Dispatcher.BeginInvoke((Action)(() =>
			{
				if (this.IsVisible)
					UpdateYAxis(); // dont need to force because rebind will trigger bleed if we are going to need it
			}));
		}

		/// <summary>
		/// Handles the RequestNavigate event of the Hyperlink control and opens a browser with the given url.
		/// </summary>
		/// <param name="sender"> The source of the event. </param>
		/// <param name="e"> The arguments for the navigation request. </param>
		private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
		{
			// Opens the link in the system's default handler; marking it handled stops the
			// Hyperlink navigating itself.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
			e.Handled = true;
		}

		private void Expander_MouseEnter(object sender, MouseEventArgs e)
		{
			// A wait cursor is left alone so hovering does not hide the busy state.
			if (this.Cursor != Cursors.Wait)
				this.Cursor = Cursors.Hand;
		}

		private void Expander_MouseLeave(object sender, MouseEventArgs e)
		{
			// Setting null, unless busy, lets the cursor fall back to the inherited one.
			if (this.Cursor != Cursors.Wait)
				this.Cursor = null;
		}

		private void ChartConnections_MouseDown(object sender, MouseButtonEventArgs e)
		{
		}

		/// <summary>
		/// Databindings the specified sender.
		/// </summary>
		/// <param name="sender"> The sender. </param>
		/// <param name="e"> The <see cref="DependencyPropertyChangedEventArgs" /> instance containing the event data. </param>
		private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Only a PgDbVmDt replaces Vm; a null or other context leaves the previous Vm in
			// place.
			if (this.DataContext is ViewModel.Pg.PgDbVmDt)
			{
				this.Vm = (ViewModel.Pg.PgDbVmDt)this.DataContext;
				this.UpdateYAxis();
			}
		}

		private void ChartConnections_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true; // disable right-click panning
		}

		private void ChartConnections_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true; // intercept press to remove crosshairs and disable pan
		}


		private void MenuItemSessions_Click(object sender, EventArgs e)
		{
		}

		private void MenuItemSessionsHour_Click(Object sender, EventArgs e)
		{
			// The hard cast throws if DataContext does not implement IHistoryLogger; a null
			// DataContext is passed on as null.
			App.Mw.ShowLastHour((IHistoryLogger)this.DataContext, HistoryTab.Queries);
		}

		private void MenuItemSessions12_Click(Object sender, EventArgs e)
		{
			App.Mw.ShowLast12Hours((IHistoryLogger)this.DataContext, HistoryTab.Queries);
		}

		private void MenuItemSessionsDay_Click(Object sender, EventArgs e)
		{
			App.Mw.ShowLastDay((IHistoryLogger)this.DataContext, HistoryTab.Queries);
		}

		private void MenuItemSessionsWeek_Click(Object sender, EventArgs e)
		{
			App.Mw.ShowLastWeek((IHistoryLogger)this.DataContext, HistoryTab.Queries);
		}

		private void MenuItemMaxSessionConfig_Click(object sender, EventArgs e)
		{
			ShowAlertConfig("Availability", "Maximum Connections");
		}

		private void MenuItemMaxSessionHistory_Click(object sender, EventArgs e)
		{
			ShowAlertHistory("Maximum Connections");
		}

		private void MenuItemLongRunningConfig_Click(object sender, EventArgs e)
		{
			ShowAlertConfig("Query", "Long Running Queries");
		}

		private void MenuItemLongRunningHistory_Click(object sender, EventArgs e)
		{
			ShowAlertHistory("Long Running Queries");
		}

		private void MenuItemBlockingConfig_Click(object sender, EventArgs e)
		{
			ShowAlertConfig("Query", "Blocking Processes");
		}

		private void MenuItemBlockingHistory_Click(object sender, EventArgs e)
		{
			ShowAlertHistory("Blocking Processes");
		}

		private void TimeViewSelection_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// Only warns; the click is not marked handled, so it still reaches the control.
			if (!Helper.HasEnterpriseFeatures(App.EngineVersion))
				App.Mw.ShowEnterpriseLicenseWarning();
		}

		private void ShowAlertConfig(string category, string name)
		{
			// When the warning is shown, nothing in the alerts view changes.
			if (App.Mw.WarnEnterpriseNotEnabled()) return;

			// The database node is selected first so that the tab and trigger selection that
			// follow apply to this database's alerts.
			ShowAlerts();
			App.Mw.Alerts1.TabConfigureAlerts.IsSelected = true;
			App.Mw.Alerts1.SelectTrigger(category, name);
		}

		private void ShowAlerts()
		{
			// With no Vm yet, no alert node is selected, but callers still switch the alerts tab
			// and apply the filter.
			if (this.Vm != null) App.Mw.SelectAlertNode(this.Vm);
		}

		private void ShowAlertHistory(string alertName)
		{
			if (App.Mw.WarnEnterpriseNotEnabled()) return;

			ShowAlerts();
			App.Mw.Alerts1.TabHistory.IsSelected = true;
			App.Mw.Alerts1.FilterHistory(alertName);
		}

		private void PermissionsLabel_Click(object sender, RoutedEventArgs e)
		{
			App.AddFeatureUse("PostgresPermsHypalnk", null);
		}
	}
}
