using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using Infragistics.Controls.Charts;
using Infragistics.Controls.Grids;
using Infragistics.Collections;
using priteZaCommon;
using priteZaCommon.Model.Sql;
using priteZaCommon.Model;
using System.Windows.Input;
using quateRo.Model.Sql;
using quateRo.ViewModel.Sql;
using quateRo.ViewModel;
using quateRo.Properties;
using NLog;
using System.Drawing;

namespace quateRo.View.Sql
{
	using Settings = quateRo.Properties.Settings;
	/// <summary>
	/// Interaction logic for SqlServerCpu.xaml
	/// </summary>
	public partial class SqlServerCpu : UserControl, IExcelExportable
	{
		private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

		System.Windows.Visibility IExcelExportable.Visibility
		{
			get { return base.Visibility; }
			set { base.Visibility = value; }
		}

		private BackgroundWorker _bw_buffers = new BackgroundWorker();
		private BackgroundWorker bgwRefresh = new BackgroundWorker();

		private List<priteZaCommon.DTO.ServerProcess> ListServerProcesses = new List<priteZaCommon.DTO.ServerProcess>();

		public SqlServerCpu()
		{
			InitializeComponent();

			bgwRefresh.DoWork += BgwRefresh_DoWork;
			bgwRefresh.RunWorkerCompleted += BgwRefresh_RunWorkerCompleted;

			testList.Add(new TestDataPoint() { Id = "0", PcProcessorTime = 20});
			testList.Add(new TestDataPoint() { Id = "1", PcProcessorTime = 90 });
			testList.Add(new TestDataPoint() { Id = "2", PcProcessorTime = 45 });

			if (App.IsAppWhiteLabel)
				WmiDocTextLink.Visibility = Visibility.Collapsed;
		}

		private bool _persistedLayoutLoaded;

		public void RefreshWmi()
		{
			if (bgwRefresh.IsBusy)
				return;

#if DEBUG
			System.Diagnostics.Debug.WriteLine("Open perfmon window using VM: " + this.DataContext.GetHashCode().ToString() + ", " + this.TabMain.GetHashCode().ToString());
#endif
			var ssCpu = (SqlServerCpuVM)this.DataContext;

			bgwRefresh.RunWorkerAsync(ssCpu);
		}

		public void UnbindControls()
		{
			var items = UIHelper.GetChildren(this, true);
			foreach (var infControl in items)
				UIHelper.UnbindGraphItemSource(infControl);

			dataGridProcesses.ItemsSource = null;

			if (null != this.DataContext)
			{
				var cpuModel = (SqlServerCpuVM)this.DataContext;
				if (cpuModel.SqlServerVM?.ServerModel != null)
					cpuModel.SqlServerVM.ServerModel.DataRefreshed -= this.HandleSqlServerRefresh;

				if (cpuModel.Processes != null)
					cpuModel.Processes.ExceptionEmitted -= App.HandleExceptionsEmitted;
			}
			this.DataContext = null;
		}

		private void BgwRefresh_DoWork(object sender, DoWorkEventArgs e)
		{
			var cpuModel = (SqlServerCpuVM)e.Argument;

			var isConnectedToMds = App.IsConnectedToPriteZaService;
			if (isConnectedToMds)
			{
				try
				{
					cpuModel.SqlServerVM.ServerModel.ListServerProcesses = App.PriteZaServerProxy.Service.RequestCpuProcesses(cpuModel.SqlServerVM.ServerModel.Name);
				}
				catch(Exception ex)
				{
					logger.Error(ex);
				}
			}
			else
			{
				cpuModel.Processes.SetIncludeCpuData(true);
				cpuModel.Processes.Refresh();
			}
		}

		private void BgwRefresh_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			UpdateYAxis();
		}

		public async void HandleSqlServerRefresh(object sender, EventArgs e)
		{
			if (this.IsVisible)
				UpdateYAxis();

			try
			{
				await this.Dispatcher.BeginInvoke(new Action(() =>
				{
					var cpuModel = (SqlServerCpuVM)this.DataContext;
					if (cpuModel == null)
						return;

					var server = cpuModel.SqlServerVM.ServerModel;

					if (server.ExecuteEveryMinuteQueries)
						SetExecuteProcessesRefresh();

					if (cpuModel.HasRefreshedExtraCpuMetrics)
					{
						BusyIndicatorGraphs.IsBusy = false;
					}


				}));
			}
			catch(Exception ex)
			{
				logger.Error(ex);
			}
		}

		public void SetProcessTabPermError(bool flag)
		{
			if (flag)
			{
				ProcessesPermError.Visibility = Visibility.Visible;
				BusyIndicatorProcesses.IsBusy = false;
			}
			else
				ProcessesPermError.Visibility = Visibility.Collapsed;
		}

		public async Task UpdateYAxis()
		{
			try
			{
#if DEBUG
				System.Diagnostics.Debug.WriteLine("cpu UpdateYAxis");
#endif
				await this.Dispatcher.BeginInvoke(new Action(ApplyYAxisRanges));
			}
			catch (Exception ex)
			{
				App.EnqueueException(ex, "CPU UpdateYAxis() outter");
				logger.Error(ex);
			}
		}

		/// <summary>
		/// Percentage charts run 0..100; the worker, task and IO totals get 10% headroom above
		/// their largest point, and at least 1.
		/// </summary>
		private void ApplyYAxisRanges()
		{
			XmYAxisCpu.MinimumValue = 0;
			XmYAxisCpu.MaximumValue = 100;
			XmYAxisRingBuffer.MinimumValue = 0;
			XmYAxisRingBuffer.MaximumValue = 100;
			XmYAxisCores.MinimumValue = 0;
			XmYAxisCores.MaximumValue = 100;

			var cpuModel = this.DataContext as SqlServerCpuVM;
			if (cpuModel == null)
				return;

			BindCharts(cpuModel);
			SetTotalsAxis(XmYAxisAllActiveWorkers, cpuModel.ListActiveWorkersTotal);
			SetTotalsAxis(XmYAxisAllRunnableTasks, cpuModel.ListRunnableTasksTotal);
			SetTotalsAxis(XmYAxisAllPendingIo, cpuModel.ListPendingIoTotal);
		}

		/// <summary>
		/// Gives the charts, the processes grid and the status bars what the view model and its
		/// server model hold. Lists that raise no change events go over as new copies, so the
		/// charts redraw.
		/// </summary>
		private void BindCharts(SqlServerCpuVM cpuModel)
		{
			var server = (SqlServerDt)cpuModel.SqlServerVM.ServerModel;
			server.ResetGridInitialized();
			server.InitGrids();
			SeriesCpuMs.ItemsSource = XmXAxisCpu.ItemsSource = Points(server.ListCpu);
			SeriesRingBuffer.ItemsSource = XmXAxisRingBuffer.ItemsSource = server.RingBufferSqlCpuPoints;
			CoresSeries.ItemsSource = XmXAxisCores.ItemsSource = cpuModel.ListCoresData;
			SchedulersSeries.ItemsSource = XmXAxisSchedulers.ItemsSource = cpuModel.ocSchedulersDataSeries;
			RunnableSeries.ItemsSource = XmXAxisRunnable.ItemsSource = cpuModel.ocSchedulersDataSeries;
			PendingIoSeries.ItemsSource = XmXAxisPendingIo.ItemsSource = cpuModel.ocSchedulersDataSeries;
			SeriesAllActiveWorkers.ItemsSource = XmXAxisAllActiveWorkers.ItemsSource = Points(cpuModel.ListActiveWorkersTotal);
			SeriesAllRunnableTasks.ItemsSource = XmXAxisAllRunnableTasks.ItemsSource = Points(cpuModel.ListRunnableTasksTotal);
			SeriesAllPendingIo.ItemsSource = XmXAxisAllPendingIo.ItemsSource = Points(cpuModel.ListPendingIoTotal);
			dataGridProcesses.ItemsSource = server.ListServerProcesses.ToList();

			ServerStatusText.Text = ServerStatusTextProcesses.Text = cpuModel.SqlServerVM.ServerStatus;
			UpdatePeriodValue.Text = UpdatePeriodValue1.Text = cpuModel.SqlServerVM.RefreshIntervalSecs + "s";
			PhysicalCpusValue.Text = PhysicalCpusValue1.Text = server.PhysicalCpus;
			LogicalCpusValue.Text = LogicalCpusValue1.Text = server.LogicalCpus;
			HTRatioValue.Text = HTRatioValue1.Text = server.HyperthreadRatio;
		}

		private static List<IgSeriesDataPoint> Points(IEnumerable<KeyValuePair<DateTime, double>> values)
		{
			return values?.Select(x => new IgSeriesDataPoint { X = x.Key, Y = x.Value }).ToList();
		}

		private static void SetTotalsAxis(NumericYAxis axis, List<KeyValuePair<DateTime, double>> values)
		{
			var largest = values == null || values.Count == 0 ? 0 : values.Max(x => x.Value);
			axis.MinimumValue = 0;
			axis.MaximumValue = Math.Max(1, largest * 1.1);
		}

		private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
		}

		public void ExportExcel()
		{
		}

		public void SetExecuteProcessesRefresh()
		{
			var vmCpu = (SqlServerCpuVM)this.DataContext;
			if(vmCpu != null && vmCpu.SqlServerVM != null && vmCpu.SqlServerVM.Name != null)
			{
				if (this.IsVisible)
				{
					var isConnectedToMds = App.IsConnectedToPriteZaService;
					if (isConnectedToMds)
						Task.Run(() =>
						{
							App.PriteZaServerProxy.Service.SetFlagIncludeCpuData(vmCpu.SqlServerVM.Name, true);
						});

					if (vmCpu.Processes != null)
						vmCpu.Processes.SetIncludeCpuData(true);

				}
				else
				{
					if (vmCpu.Processes != null)
						vmCpu.Processes.SetIncludeCpuData(false);
				}
			}
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
		}

		private void PerfmonErrorMessage_Click(object sender, RoutedEventArgs e)
		{
			App.ShowPerfmonConnectionAdvice();
		}

		private List<TestDataPoint> testList = new List<TestDataPoint>();

		private void DataGridProcesses_OnLoadingRow(object sender, DataGridRowEventArgs e)
		{
			BusyIndicatorProcesses.IsBusy = false;

			var rv = e.Row;

			string procName = string.Empty;

			var isConnectedToMds = App.IsConnectedToPriteZaService;
			if (isConnectedToMds)
			{
				var proc = rv.Item as priteZaCommon.DTO.ServerProcess;
				procName = proc.ProcessName;
			}
			else
			{
				var proc = rv.Item as priteZaCommon.DTO.ServerProcess;
				if (proc != null)
					procName = proc.ProcessName;
			}
			
			if (procName.Contains("sqlserv") || procName.Contains("msmdsrv"))
				e.Row.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 185));
			else
				e.Row.Background = new SolidColorBrush(System.Windows.Media.Colors.White);
		}

		private void SqlServerCpu_OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			Debug.WriteLine("sql server dash size change - width: " + this.ActualWidth + ", height: " + this.ActualHeight);

			var marginBase = new Thickness(0, 2, 2, 2);
			var paddingBase = new Thickness(10, 10, 2, 8);

		}

		private void ServerNameText_MouseDown(object sender, MouseButtonEventArgs e)
		{
			var vm = (SqlServerCpuVM)this.DataContext;
			if (vm != null)
			{
				var vmDt = vm.SqlServerVM;
				vmDt.IsSelected = true;
			}
		}

		private void DataGrid_Copy_Click(object sender, EventArgs e)
		{
			UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
		}

		private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
		{
			UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
		}

		private void DataGrid_SelectAll_Click(object sender, EventArgs e)
		{
			App.GridCopyType = UIHelper.GridSelectAll(sender);
		}

		private void DataGrid_CSV_Click(object sender, EventArgs e)
		{
			UIHelper.CopyGridToCsvFile(sender, "CPU", "csv");
		}

		private void DataGrid_Excel_Click(object sender, EventArgs e)
		{
			UIHelper.CopyGridToCsvFile(sender, "CPU", "xlsx");
		}

		private void dataGridProcesses_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			App.GridCopyType = GridClipboardCopyType.SelectedCells;
		}

		private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
		{
			Helper.ViewExportFileFolder();
		}

		private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
		{
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
			e.Handled = true;
		}

		public void LoadUi()
		{
			if (this._persistedLayoutLoaded || !Settings.Default.PersistGridUi)
			{
				return;
			}
			this._persistedLayoutLoaded = true;
			App.LoadDataGridSettings(this.dataGridProcesses, "cpu-processes");
		}

		internal void PersistUi()
		{
			App.SaveDataGridSettings(this.dataGridProcesses, "cpu-processes");
		}
	}


	public class TestDataPoint
	{

		public string Id { get; set; }

		public double PcProcessorTime { get; set; }
		public double RingBufferSchedulerMonitorKeyValueHits { get; set; }
	}
}
