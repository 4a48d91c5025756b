/*
 * Code-behind for a WPF control that lists database indexes, runs manual fragmentation analysis
 * and defragmentation through the view model, and edits scheduled index jobs. Results from
 * App.IndexManager arrive through events subscribed in the constructor, and those handlers update
 * Vm's counters and lists. BindTreeNode starts the schema load for a selected database. One
 * BackgroundWorker both loads and saves jobs, switched by a mode string, and a second one loads
 * the selected job's history. BindJob copies the active job into the controls under a guard flag;
 * most control handlers then call UpdateJobFromProps, which copies the values back and queues a
 * save.
 */
using Infragistics.Controls.Grids;
using Infragistics.Controls.Menus;
using Microsoft.ApplicationInsights;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Vm;
using quateRo.ViewModel;
using MessageBox = System.Windows.MessageBox;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using priteZaCommon.Model;
using Xceed.Wpf.Toolkit;

namespace quateRo.View.Sql
{
	public partial class IndexMaintenanceDash : UserControl
	{
		/// <summary>
		/// Shared NLog logger. The catch blocks below log exceptions here and do not rethrow, so
		/// failures show only in the log.
		/// </summary>
		private static Logger _logger = NLog.LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Public view model that becomes the DataContext. The grids bind directly to its lists,
		/// and the job handlers treat its CurrentJob as the job being edited.
		/// </summary>
		public IndexMaintenanceVM Vm = new IndexMaintenanceVM();
		/// <summary>
		/// Runs either Vm.LoadJobs or a save of Vm.CurrentJob, chosen by _bgwJobsMode.
		/// SaveCurrentJob skips a save while this worker is busy.
		/// </summary>
		private readonly BackgroundWorker _bwJobs = new BackgroundWorker();
		/// <summary>
		/// Loads the history of Vm.CurrentJob. BindJob starts it only when it is idle.
		/// </summary>
		private readonly BackgroundWorker _bwJobHistory = new BackgroundWorker();

		/// <summary>
		/// Set when the jobs grid context menu opens and read by the delete, run and cancel menu
		/// items. Both are null when the menu opened away from a cell.
		/// </summary>
		private Infragistics.Controls.Grids.CellControl _clickedCellControl;
		private IndexJob _clickedIndexJob;

		/// <summary>
		/// The field is static, so every instance of this control shares one defrag flag.
		/// </summary>
		private static bool _isDefragging;

		/// <summary>
		/// Each assignment calls UpdateUiStatus, which changes WPF controls, so this must be set on
		/// the UI thread.
		/// </summary>
		public bool IsDefragging
		{
			get => _isDefragging;
			set
			{
				_isDefragging = value;
				UpdateUiStatus();
			}
		}

		/// <summary>
		/// Static like _isDefragging, so the analysis flag is shared by every instance.
		/// </summary>
		private static bool _isDoingAnal;

		/// <summary>
		/// Each assignment refreshes the scan and defrag buttons and the busy indicator through
		/// UpdateUiStatus.
		/// </summary>
		public bool IsDoingAnal
		{
			get => _isDoingAnal;
			set
			{
				_isDoingAnal = value;
				UpdateUiStatus();
			}
		}

		/// <summary>
		/// Re-entry guard for RefreshSchemas. It is set before the await and cleared after it.
		/// </summary>
		private static bool _isRefreshingSchemas;

		/// <summary>
		/// Holds "Load" or "Save". DoWork and RunWorkerCompleted both read it when they run, not
		/// when the worker was started.
		/// </summary>
		private string _bgwJobsMode;

		/// <summary>
		/// Snapshots of the manual checkboxes and of the chosen grid rows, taken when a manual
		/// analysis or defrag starts. The lists are cleared when the run returns.
		/// </summary>
		private static bool _manualSortInTempdbCheck;
		private static bool _manualOnlineRebuildCheck;
		private static bool _manualAnalyzeAfterDefragCheck;
		private static List<FragmentIndex> _currentManualSelectedDefragIndexes = new List<FragmentIndex>();
		private static List<FragmentIndex> _currentManualSelectedAnalyzeIndexes = new List<FragmentIndex>();

		public IndexMaintenanceDash()
		{
			InitializeComponent();
			// The grids bind to the view model's lists from the start. BindTreeNode reassigns
			// these sources after each schema load.
			dataGridPendingIndexes.ItemsSource = Vm.CurrentDetailsList;
			dataGridPgTables.ItemsSource = Vm.CurrentPgDetailsList;
			_bwJobs.DoWork += _bwJobs_DoWork;
			_bwJobs.RunWorkerCompleted += _bwJobs_RunWorkerCompleted;
			_bwJobHistory.DoWork += _bwJobHistory_DoWork;
			_bwJobHistory.RunWorkerCompleted += _bwJobHistory_RunWorkerCompleted;
			// Subscriptions to the shared App.IndexManager. The handlers below turn its analysis,
			// defrag, history and schema events into view model updates.
			App.IndexManager.OnAnalyzedIndexIndex += IndexManager_OnAnalyzedIndexIndex;
			App.IndexManager.OnTotalIndexesCountUpdated += IndexManager_OnTotalIndexesCountUpdated;
			App.IndexManager.OnIndexProcessingStatusChange += IndexManager_OnIndexProcessingStatusChange;
			App.IndexManager.OnLoadedJobHistory += IndexManager_OnLoadedJobHistory;
			App.IndexManager.OnGotDbSchema += IndexManager_OnGotDbSchema;
			App.IndexManager.OnGotPgDbSchema += IndexManager_OnGotPgDbSchema;
			DataContext = Vm;
			// Not awaited. The constructor returns while the jobs load on the background worker.
			ReloadUi();
		}

		public async Task ReloadUi()
		{
			// Job status changes are subscribed here rather than in the constructor.
			App.IndexManager.OnJobStatusChange += IndexManager_OnJobStatusChange;
			_bgwJobsMode = "Load";
			// Sets the mode before the busy check. If the worker is already running, no load
			// starts, but its completed handler will then take the Load branch.
			if (!_bwJobs.IsBusy) _bwJobs.RunWorkerAsync();

			// Only a connection to the service with the reader role shows JobsGridReader. Every
			// other case shows the editable JobsGrid.
			if (App.IsConnectedToPriteZaService)
			{
				if (App.ServiceRoleIsReader)
				{
					JobsGridReader.Visibility = Visibility.Visible;
					JobsGrid.Visibility = Visibility.Collapsed;
				}
				else
				{
					JobsGridReader.Visibility = Visibility.Collapsed;
					JobsGrid.Visibility = Visibility.Visible;
				}
			}
			else
			{
				JobsGridReader.Visibility = Visibility.Collapsed;
				JobsGrid.Visibility = Visibility.Visible;
			}
		}

		private void _bwJobHistory_DoWork(object sender, DoWorkEventArgs e)
		{
			// In service mode the history comes back on a copy of the job.
			var job = Vm.CurrentJob;
			// When LoadJobHistory returns null, the job keeps its previous HistoricExecutions.
			var loaded = App.IndexManager.LoadJobHistory(job);
			if (loaded != null) job.HistoricExecutions = loaded.HistoricExecutions;
		}

		private void _bwJobHistory_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// Clearing ItemsSource first makes the grid rebuild its rows even when the new source
			// is the same collection instance.
			dataGridJobHistory.ItemsSource = null;
			dataGridJobHistory.ItemsSource = Vm.CurrentJob.HistoricExecutions;
		}

		/// <summary>
		/// Enables or disables the defrag and scan buttons, and shows or hides the option panels
		/// and the jobs tab. BindTreeNode passes true for SQL Server and Azure SQL, and false for
		/// MySQL and PostgreSQL.
		/// </summary>
		private void ToggleSqlDefragControls(bool enable)
		{
			StartDefragButton.IsEnabled = enable;
			StopDefragButton.IsEnabled = enable;
			StartFragScanButton.IsEnabled = enable;
			if (enable)
			{
				SqlDefragOptionsPanel.Visibility = Visibility.Visible;
				FragControlPanel.Visibility = Visibility.Visible;
				tabJobs.Visibility = Visibility.Visible;
			}
			else
			{
				SqlDefragOptionsPanel.Visibility = Visibility.Collapsed;
				FragControlPanel.Visibility = Visibility.Collapsed;
				tabJobs.Visibility = Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Makes the node current and resets the grids to the index grid. For a database node it
		/// also sets the columns for its engine and awaits the schema fetch, whose results arrive
		/// through OnGotDbSchema or OnGotPgDbSchema. Finally it rebinds the grids, the performance
		/// texts and the job.
		/// </summary>
		public async Task BindTreeNode(TreeViewItemVM selectedNode)
		{
			Vm.SetCurrentTreeNode(selectedNode);
			dataGridPendingIndexes.Visibility = Visibility.Visible;
			dataGridPgTables.Visibility = Visibility.Collapsed;
			// A null node stops here, after the grid reset, so the performance and job bindings
			// are left unchanged.
			if (selectedNode == null) return;
			// Non-database nodes skip the schema fetch but still reach the rebinding at the end.
			if (selectedNode is IndexDatabaseVM indexDatabaseVm)
			{
				PendingColStatus.Visibility = Visibility.Visible;
				PendingIndexFragPcColumn.Visibility = Visibility.Visible;
				PendingColDefragAction.Visibility = Visibility.Visible;
				PendingColDefragSeconds.Visibility = Visibility.Visible;
				PendingColSchema.Visibility = Visibility.Visible;
				PendingColPartition.Visibility = Visibility.Visible;
				PendingColSize.Visibility = Visibility.Visible;
				PendingColPK.Visibility = Visibility.Visible;
				PendingColDisabled.Visibility = Visibility.Visible;
				// The SQL Server layout shows the index detail columns and hides the columns list.
				// The MySQL and PostgreSQL branches reverse this.
				PendingColColumns.Visibility = Visibility.Collapsed;

				// Checked in order: SQL Server, Azure DB, MySQL, PostgreSQL. The first selection
				// that is not null wins; if none is set, nothing is fetched and the SQL layout
				// stays.
				if (Vm.SelectedSqlServer != null)
				{
					ToggleSqlDefragControls(true);
					await App.IndexManager.GetSqlServerDbSchema(Vm.SelectedSqlServer.ServerModel.ConnectionString,
						 indexDatabaseVm.Name, indexDatabaseVm.Server, InstanceType.SqlServer);
				}
				else if (Vm.SelectedAzureDb != null)
				{
					ToggleSqlDefragControls(true);
					// For Azure the name and server come from the selected Azure database, not
					// from the tree node.
					await App.IndexManager.GetSqlServerDbSchema(Vm.SelectedAzureDb.AzureDb.ConnectionString,
						 Vm.SelectedAzureDb.AzureDb.Name, Vm.SelectedAzureDb.AzureDb.ServerName, InstanceType.AzureSql);
				}
				else if (Vm.SelectedMySqlServer != null)
				{
					ToggleSqlDefragControls(false);
					PendingColStatus.Visibility = Visibility.Collapsed;
					PendingIndexFragPcColumn.Visibility = Visibility.Collapsed;
					PendingColDefragAction.Visibility = Visibility.Collapsed;
					PendingColDefragSeconds.Visibility = Visibility.Collapsed;
					PendingColSchema.Visibility = Visibility.Collapsed;
					PendingColPartition.Visibility = Visibility.Collapsed;
					PendingColSize.Visibility = Visibility.Collapsed;
					PendingColPK.Visibility = Visibility.Collapsed;
					PendingColDisabled.Visibility = Visibility.Collapsed;
					PendingColColumns.Visibility = Visibility.Visible;
					await App.IndexManager.GetMySqlDbSchema(Vm.SelectedMySqlServer.ServerModel.ConnectionString,
						 indexDatabaseVm.Name, indexDatabaseVm.Server);
				}
				else if (Vm.SelectedPgServer != null)
				{
					// PostgreSQL results go to their own grid, bound to CurrentPgDetailsList, so
					// the index grid is hidden.
					dataGridPgTables.Visibility = Visibility.Visible;
					dataGridPendingIndexes.Visibility = Visibility.Collapsed;
					ToggleSqlDefragControls(false);
					PendingColStatus.Visibility = Visibility.Collapsed;
					PendingIndexFragPcColumn.Visibility = Visibility.Collapsed;
					PendingColDefragAction.Visibility = Visibility.Collapsed;
					PendingColDefragSeconds.Visibility = Visibility.Collapsed;
					PendingColSchema.Visibility = Visibility.Collapsed;
					PendingColPartition.Visibility = Visibility.Collapsed;
					PendingColSize.Visibility = Visibility.Collapsed;
					PendingColPK.Visibility = Visibility.Collapsed;
					PendingColDisabled.Visibility = Visibility.Collapsed;
					PendingColColumns.Visibility = Visibility.Visible;
					await App.IndexManager.GetPgDbSchema(Vm.SelectedPgServer.ServerModel.ConnectionString,
						 indexDatabaseVm.Name, indexDatabaseVm.Server);
				}
			}

			// Repeated after the awaits, and the ItemsSource values reassigned, so the grids point
			// at whatever lists Vm holds once loading finished.
			Vm.SetCurrentTreeNode(selectedNode);
			dataGridPendingIndexes.ItemsSource = Vm.CurrentDetailsList;
			dataGridPgTables.ItemsSource = Vm.CurrentPgDetailsList;
			BindSqlPerfControls();
			BindJob();
		}

		public void BindSqlPerfControls()
		{
			// Returns unless a SQL Server, Azure server or MySQL server is selected. A MySQL
			// selection passes this check but matches neither branch below, so only the panel
			// collapse applies.
			if (Vm.SelectedSqlServer == null && Vm.SelectedAzureServer == null && Vm.SelectedMySqlServer == null)
				return;

			SqlServerPerfStatusPanel.Visibility = Visibility.Collapsed;
			AzureDbPerfStatusPanel.Visibility = Visibility.Collapsed;
			if (Vm.SelectedSqlServer != null)
			{
				AzureDbPerfStatusPanel.Visibility = Visibility.Collapsed;
				SelectedSqlServerNameText.Text = Vm.SelectedSqlServer.ServerModel.DisplayName + " Current Performance - ";
				ServerCpuLabelText.Text = "CPU %";
				ServerIoDTULabelText.Visibility = Visibility.Collapsed;
				SelectedAzDbIoDtuText.Visibility = Visibility.Collapsed;
				Debug.WriteLine("a: " + Vm.SelectedSqlServer.TempDbLogSizeMb + ", b: " + Vm.SelectedSqlServer.TempDbLogUsePc);
				// A Binding with an explicit Source, so the text reads the property from the
				// server view model rather than from the control's DataContext.
				Binding bindSizeToTxtBx = new Binding("TempDbLogSizeMb") { Source = Vm.SelectedSqlServer };
				SelectedSqlServerLogSizeText.SetBinding(TextBlock.TextProperty, bindSizeToTxtBx);
				Binding bindLogPcTextBlock = new Binding("TempDbLogUsePc") { Source = Vm.SelectedSqlServer };
				SelectedSqlServerLogPcText.SetBinding(TextBlock.TextProperty, bindLogPcTextBlock);


				// Binding to Count shows how many items the Requests collection holds.
				Binding bindRequests = new Binding("Count") { Source = Vm.SelectedSqlServer.ServerModel.Requests };
				SelectedSqlServerRequestsText.SetBinding(TextBlock.TextProperty, bindRequests);

				Binding bindCpuTextBlock = new Binding("RingBufferCurrentSqlCpuPc")
				{
					 Source = Vm.SelectedSqlServer.ServerModel
				};
				SelectedSqlServerCpuText.SetBinding(TextBlock.TextProperty, bindCpuTextBlock);

			}
			else if (Vm.SelectedAzureServer != null && Vm.SelectedAzureDb != null)
			{
				SqlServerPerfStatusPanel.Visibility = Visibility.Collapsed;
				SelectedAzureDbNameText.Text = Vm.SelectedAzureDb.AzureDb.DisplayName + " Status: ";
				var bindTranLogSizeTextBlock = new Binding("LogFilesSizeMb");

				var bindRequests = new Binding("Count") { Source = Vm.SelectedAzureDb.AzureDb.Requests };
				SelectedSqlServerRequestsText.SetBinding(TextBlock.TextProperty, bindRequests);

				var bindCpuTextBlock = new Binding("DbAvgCpuPc")
				{
					 Source = Vm.SelectedAzureDb.AzureDb
				};
				SelectedSqlServerCpuText.SetBinding(TextBlock.TextProperty, bindCpuTextBlock);

				var bindIoDtuTextBlock = new Binding("DbAvgDataIoPc")
				{
					 Source = Vm.SelectedAzureDb.AzureDb
				};
				SelectedAzDbIoDtuText.SetBinding(TextBlock.TextProperty, bindIoDtuTextBlock);

				var bindDataFileSizeTextBlock = new Binding("TempDbSizeMb")
				{
					 Source = Vm.SelectedAzureDb.AzureDb
				};
				SelectedSqlServerLogSizeText.SetBinding(TextBlock.TextProperty, bindDataFileSizeTextBlock);

				var bindDataFilePcUsedTextBlock = new Binding("TempDbLogFileUsedPc")
				{
					 Source = Vm.SelectedAzureDb.AzureDb
				};
				SelectedSqlServerLogPcText.SetBinding(TextBlock.TextProperty, bindDataFilePcUsedTextBlock);
			}
		}

		/// <summary>
		/// Matches the event's job to the list entry by Id and ignores jobs not in the list. Only
		/// the grid rebind is marshalled to the dispatcher; the property assignments run on the
		/// thread that raised the event.
		/// </summary>
		public async void IndexManager_OnJobStatusChange(object sender, IndexJobArgs e)
		{
			Debug.WriteLine("JobStatusChange: " + e.Job.Status.ToString());
			var job = e.Job;
			var jobVm = Vm.JobList.FirstOrDefault(x => x.Id == job.Id);
			if (jobVm == null) return;

			jobVm.Status = job.Status;
			// Complete, Cancelled and Stopped end a run. They copy the history and clear
			// IsRunning, which lets StartJob start the job again.
			if (job.Status == IndexJobStatus.Complete || job.Status == IndexJobStatus.Cancelled || job.Status == IndexJobStatus.Stopped)
			{
				jobVm.HistoricExecutions = job.HistoricExecutions;
				jobVm.HistoricExecutionsCount = job.HistoricExecutionsCount;
				jobVm.IsRunning = false;
				await Dispatcher.InvokeAsync(() =>
				{
					dataGridJobHistory.ItemsSource = null;
					// The grid shows Vm.CurrentJob's history, which may belong to a different job
					// than the one that changed; it is refreshed either way.
					dataGridJobHistory.ItemsSource = Vm.CurrentJob.HistoricExecutions;
				});
			}
		}

		private async void IndexManager_OnLoadedJobHistory(object sender, IndexJobArgs e)
		{
			// The whole update runs on the dispatcher. A null CurrentJob leaves the history grid
			// with a null source.
			await Dispatcher.InvokeAsync(() =>
			{
				var jobVm = Vm.JobList.FirstOrDefault(x => x.Id == e.Job.Id);
				if (jobVm != null)
				{
					jobVm.HistoricExecutions = e.Job.HistoricExecutions;
					dataGridJobHistory.ItemsSource = null;
					dataGridJobHistory.ItemsSource = Vm?.CurrentJob?.HistoricExecutions;
				}
			});
		}

		private void IndexManager_OnGotDbSchema(object sender, GotDbSchemaArgs e)
		{
			Debug.WriteLine("GotDbSchema: " + e.Indexes.Count.ToString());
			// Indexes from each schema event are handed to the view model, which fills
			// CurrentDetailsList.
			Vm.AddDbSchemas(e.Indexes);
		}

		private void IndexManager_OnGotPgDbSchema(object sender, GotPgDbSchemaArgs e)
		{
			Debug.WriteLine("GotPgDbSchema: " + e.Indexes.Count.ToString());
			Vm.AddPgDbSchemas(e.Indexes);
		}

		/// <summary>
		/// Rebuilds the current job's database selection from the tree's checkboxes and queues a
		/// save. For server SRV1 with databases Sales and HR checked, the string is
		/// "ss:SRV1:dbSales;ss:SRV1:dbHR;" and the count is 2.
		/// </summary>
		public void UpdateCurrentIndexJobSelectionFromTree()
		{
			var job = Vm.CurrentJob;
			var databases = "";
			int count = 0;
			foreach (var serverVm in Vm.ServersVmsList)
			{
				foreach (var dbTreeItemVm in serverVm.Children)
				{
					// Every child of a server must be an IndexDatabaseVM, or this cast throws.
					var dbVm = (IndexDatabaseVM)dbTreeItemVm;
					if (dbVm.IsSelectedForJob)
					{
						count++;
						databases += "ss:" + dbVm.Server + ":db" + dbVm.Name + ";";
					}
				}
			}
			job.SelectedDatabases = databases;
			job.DatabaseCount = count;
			JobSelectedDbsText.Text = GetJobDatabasesText(job);
			// The save is skipped when the jobs worker is busy.
			SaveCurrentJob();
		}

		public void UpdateIndexJobSelectionsFromCurrentJob()
		{
			var job = Vm.CurrentJob;
			// Blanks the job's selection only; it does not save and does not update
			// JobSelectedDbsText.
			job.SelectedDatabases = "";
		}

		private void _bwJobs_DoWork(object sender, DoWorkEventArgs e)
		{
			// Runs on the worker thread, so LoadJobs and SaveJob must not touch controls.
			if (_bgwJobsMode == "Load") Vm.LoadJobs();
			if (_bgwJobsMode == "Save")
			{
				Debug.WriteLine("SaveCurrentJob, monthlyday: " + Vm.CurrentJob.MonthlyDay);
				App.IndexManager.SaveJob(Vm.CurrentJob);
			}
		}

		private void _bwJobs_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (_bgwJobsMode == "Load")
			{
				// With an empty job list the grid is bound but no job is activated or bound to the
				// controls.
				dataGridJobs.ItemsSource = Vm.JobList;
				if (Vm.JobList.Count > 0)
				{
					dataGridJobs.ActiveItem = Vm.JobList[0];
					BindJob();
				}
			}
		}

		public async Task RefreshSchemasIfEmpty()
		{
			if (Vm.ServersVmsList.Count == 0)
				await RefreshSchemas();

		}

		/// <summary>
		/// Reloads the server tree and expands the first server. The loading panel is hidden and
		/// the guard cleared after the catch, so both happen on success and on a logged failure.
		/// </summary>
		public async Task RefreshSchemas()
		{
			if (_isRefreshingSchemas) return;
			_isRefreshingSchemas = true;
			try
			{
			App.Mw.IndexTreeViewLoadingPanel.Visibility = Visibility.Visible;
				App.Mw.SyncSqlServersToIndexManager();
				// Clearing the tree source before the await leaves the tree empty while
				// PopulateSchemaTreeData runs.
				App.Mw.TreeViewIndexMaintenance.ItemsSource = null;
				await Vm.PopulateSchemaTreeData();
				App.Mw.TreeViewIndexMaintenance.ItemsSource = null;
				// ToList gives the tree a snapshot, so later changes to ServersVmsList are not
				// shown until the next refresh.
				App.Mw.TreeViewIndexMaintenance.ItemsSource = Vm.ServersVmsList.ToList();
				if (Vm.ServersVmsList.Count > 0)
				{
					Vm.ServersVmsList[0].IsExpanded = true;
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex);
			}
			App.Mw.IndexTreeViewLoadingPanel.Visibility = Visibility.Collapsed;
			_isRefreshingSchemas = false;
		}



		/// <summary>
		/// Analyzes either every row or only the selected rows of the index grid. When the chosen
		/// list is empty, it syncs servers and analyzes the whole CurrentDetailsList instead. For
		/// example, with three rows, one selected, and analAll false, only that one index is
		/// analyzed.
		/// </summary>
		public async Task ExecuteAnal (bool analAll)
		{
			// The IsDoingAnal guard drops the call while an analysis is running. Setting the flag
			// also switches the buttons to their scanning state.
			if (IsDoingAnal) return;
			IsDoingAnal = true;
			try
			{
				if (analAll)
				{
					// Every row's Data must be a FragmentIndex for these casts.
					_currentManualSelectedAnalyzeIndexes = dataGridPendingIndexes.Rows.Select(r => (FragmentIndex)r.Data).ToList();
				}
				else
				{
					_currentManualSelectedAnalyzeIndexes = dataGridPendingIndexes.Rows.Where(r => r.IsSelected).Select(r => (FragmentIndex)r.Data).ToList();
				}
				if (_currentManualSelectedAnalyzeIndexes.Count > 0)
				{
					await Vm.AnalManuallySelectedAnalList(_currentManualSelectedAnalyzeIndexes);
				}
				else
				{
					App.Mw.SyncSqlServersToIndexManager();
					await Vm.AnalCurrentDetailsList();
				}
				_currentManualSelectedAnalyzeIndexes.Clear();

				//reset sorting...to biggest first
				dataGridPendingIndexes.SortingSettings.FirstSortDirection = SortDirection.Descending;
				// Clearing first leaves the fragmentation column as the only sort key.
				dataGridPendingIndexes.SortingSettings.SortedColumns.Clear();
				dataGridPendingIndexes.SortingSettings.SortedColumns.Add(PendingIndexFragPcColumn);

				BusyIndicatorPending.DataContext = Vm;
			}
			catch (Exception e)
			{
				_logger.Error(e);
			}

			// Reached after success or a logged failure, so the buttons always leave the scanning
			// state here.
			IsDoingAnal = false;
		}

		private void IndexManager_OnTotalIndexesCountUpdated(object sender, TotalIndexesArgs e)
		{
			Debug.WriteLine("total ind " + e.TotalIndexes);
			// The counter adds up across events. Nothing in this control resets it.
			Vm.TotalIndexFoundCount += e.TotalIndexes;
		}

		private void IndexManager_OnAnalyzedIndexIndex(object sender, FragmentIndexArgs e)
		{
			Vm.UpdateAnalyzedIndex(e.Index);
		}

		private void IndexManager_OnFoundFraggedIndex(object sender, FragmentIndexArgs e)
		{
			Vm.IndexFoundCount++;
		}

		/// <summary>
		/// Status strings are compared exactly and any other value is ignored. For example, two
		/// "Defragging" events then one "Complete" leave ActiveTasksCount 1, IndexStartedCount 2
		/// and IndexCompleteCount 1, and reduce IndexFoundCount by one.
		/// </summary>
		private void IndexManager_OnIndexProcessingStatusChange(object sender, FragmentIndexArgs e)
		{
			if (e.Index.TaskStatus == "Defragging")
			{
				Vm.ActiveTasksCount++;
				Vm.IndexStartedCount++;
			}

			if (e.Index.TaskStatus == "Complete")
			{
				Vm.IndexCompleteCount++;
				Vm.ActiveTasksCount--;
				Vm.IndexFoundCount--;
				Vm.UpdateCompleteIndex(e.Index);
			}
		}

		public void SetUi()
		{
		}

		/// <summary>
		/// Hides all six job property grids and then shows the requested one, so only one is
		/// visible at a time. Hidden keeps their layout space, unlike Collapsed.
		/// </summary>
		private void ShowJobPropertyGrid(System.Windows.Controls.Grid grid)
		{
			GridIndexPropsSchedules.Visibility = Visibility.Hidden;
			GridIndexPropsSchemaTree.Visibility = Visibility.Hidden;
			GridIndexIgnoreConditions.Visibility = Visibility.Hidden;
			GridIndexPropsConditions.Visibility = Visibility.Hidden;
			GridIndexDefragAction.Visibility = Visibility.Hidden;
			GridIndexJobHistory.Visibility = Visibility.Hidden;
			grid.Visibility = Visibility.Visible;
		}

		private void DefragStopUi()
		{
			StopDefragButton.Visibility = Visibility.Collapsed;
			StartDefragButton.Visibility = Visibility.Visible;
			StartFragScanButton.IsEnabled = true;
		}

		private void ShowSchedulePropertyTimeGrid(string grid)
		{
			// Named elements can still be null while the XAML loads, when the Checked handlers may
			// already fire. "daily" leaves both panels collapsed.
			if (ScheduleWeeklyProps == null) return;
			ScheduleWeeklyProps.Visibility = Visibility.Collapsed;
			ScheduleMonthlyProps.Visibility = Visibility.Collapsed;
			if (grid == "weekly") ScheduleWeeklyProps.Visibility = Visibility.Visible;
			if (grid == "monthly") ScheduleMonthlyProps.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Builds the schedule text and also stores it in CurrentJob.ObjectsDesc. Later branches
		/// overwrite earlier ones, so Monthly wins over Weekly and Weekly over Daily. A daily job
		/// at 02:30 gives "Daily @ 02:30:00".
		/// </summary>
		private string GetJobScheduleDescription()
		{
			if (Vm.CurrentJob == null) return "";
			// A null panel means the XAML is still loading, so the method returns an empty text.
			if (MonthlyDaySchedulePanel == null) return "";
			string desc = "";
			if (RBDaily.IsChecked.Value) desc = "Daily";
			if (RBWeekly != null)
				if (RBWeekly.IsChecked.Value)
				{
					desc = "Weekly, on ";
					desc += WeeklyStartDayCombo.SelectedValue;
				}

			if (RBMonthly != null)
				if (RBMonthly.IsChecked.Value)
				{
					desc = "Monthly, ";
					if (RbFirstDay.IsChecked.Value)
					{
						ComboBoxItem selectedItem = (ComboBoxItem)MonthlyStartDayCombo.SelectedItem;
						desc += "on the " + selectedItem.Content;
					}
					else
					{
						ComboBoxItem selectedItem = (ComboBoxItem)MonthlyStartDateCombo.SelectedItem;
						desc += "on the first " + selectedItem.Content;
					}
				}

			if (JobStartTime?.Value != null) desc += " @ " + JobStartTime.Value.Value.TimeOfDay.ToString();
			Vm.CurrentJob.ObjectsDesc = desc;
			return desc;
		}

		private string GetJobIndexesDesc()
		{
			string desc = "";
			return desc;
		}

		private string GetJobIgnoresDesc()
		{
			var desc = "";
			var job = Vm.CurrentJob;
			return desc;
		}

		private void UpdateJobScheduleDesc()
		{
			JobScheduleDesc.Text = GetJobScheduleDescription();
		}

		private void UpdateJobStopConditionsDesc()
		{
		}

		private static bool _currentlyBindingJobToControls;

		/// <summary>
		/// Copies the job controls (enabled, schedule, pause limits, defrag action) into the current
		/// job, refreshes the hint texts and queues a save. Zero sizes, zero minutes and zero duration show the "no limit" hints.
		/// </summary>
		private void UpdateJobFromProps()
		{
			// While BindJob pushes a job into the controls, their change events land here and must
			// not write half-bound values back or save.
			if (_currentlyBindingJobToControls) return;
			UpdateJobScheduleDesc();
			// The schedule text is refreshed first. Nothing is copied without a current job and a
			// start time value.
			if (JobStartTime == null || Vm.CurrentJob == null || JobStartTime.Value == null) return;
			var date = JobStartTime.Value.Value;
			Vm.CurrentJob.StartHour = date.Hour;
			Vm.CurrentJob.StartMinute = date.Minute;
			Vm.CurrentJob.StartDateTime = date;
			// Each combo needs a selected ComboBoxItem; the stored value is that item's Content as
			// a string.
			Vm.CurrentJob.WeeklyDay = ((ComboBoxItem)WeeklyStartDayCombo.SelectedItem).Content.ToString();
			Vm.CurrentJob.MonthlyDate = ((ComboBoxItem)MonthlyStartDateCombo.SelectedItem).Content.ToString();
			Vm.CurrentJob.MonthlyDay = ((ComboBoxItem)MonthlyStartDayCombo.SelectedItem).Content.ToString();
			Vm.CurrentJob.MonthlyUseDate = RbMonthDate.IsChecked.Value;
			// Weekly takes precedence over Monthly, and anything else is stored as Daily.
			Vm.CurrentJob.ScheduleType = RBWeekly.IsChecked == true ? IndexJobScheduleEnum.Weekly
				: RBMonthly.IsChecked == true ? IndexJobScheduleEnum.Monthly : IndexJobScheduleEnum.Daily;
			Vm.CurrentJob.Enabled = JobEnabledCheck.IsChecked == true;
			// An empty numeric box is stored as 0.
			Vm.CurrentJob.StopInstanceCpuOverPc = JobIndexCpuPc.Value ?? 0;
			Vm.CurrentJob.StopInstanceCpuOverMinutes = JobIndexCpuMinutes.Value ?? 0;
			Vm.CurrentJob.StopServerCpuOverPc = JobIndexTotalCpuPc.Value ?? 0;
			Vm.CurrentJob.StopServerCpuOverMinutes = JobIndexTotalCpuMinutes.Value ?? 0;
			Vm.CurrentJob.StopActiveRequests = JobRequestsCount.Value ?? 0;
			Vm.CurrentJob.StopConnectedSessions = JobSessionsCount.Value ?? 0;
			Vm.CurrentJob.StopActiveTransactions = JobTransactionsCount.Value ?? 0;
			Vm.CurrentJob.StopTranLogFillPc = JobTranLogPc.Value ?? 0;
			Vm.CurrentJob.PausePeriodMinutes = PausePeriodMinutes.Value ?? 0;
			Vm.CurrentJob.ReorganizeThreshold = ReorganizeThreshold.Value ?? 0;
			Vm.CurrentJob.RebuildThreshold = RebuildThreshold.Value ?? 0;
			Vm.CurrentJob.SortInTempDb = SortInTempDB.IsChecked == true;
			Vm.CurrentJob.OnlineRebuild = OnlineRebuild.IsChecked == true;
			Vm.CurrentJob.IgnoreNoUserOperations = IndexIgnoreNoUserOpsCheck.IsChecked == true;
			Vm.CurrentJob.UpdateDescFields();

			if (IndexIgnoreNoUserOpsCheck.IsChecked == false)
				JobNoUserOpsText.Visibility = Visibility.Hidden;
			else
			{
				JobNoUserOpsText.Visibility = Visibility.Visible;
			}

			// IgnoreModifyOpWithinMins, IgnoreMinMb and IgnoreMaxMb are read from the job, not
			// from the controls, so these hints follow the values the job already holds.
			if (Vm.CurrentJob.IgnoreModifyOpWithinMins == 0)
				JobNoUserUpdatesText.Visibility = Visibility.Visible;
			else
			{
				JobNoUserUpdatesText.Visibility = Visibility.Hidden;
			}

			if (Vm.CurrentJob.IgnoreMinMb == 0) { JobMinOverText.Visibility = Visibility.Visible; }
			else JobMinOverText.Visibility = Visibility.Hidden;

			if (Vm.CurrentJob.IgnoreMaxMb == 0) { JobMaxUnderText.Visibility = Visibility.Visible; }
			else JobMaxUnderText.Visibility = Visibility.Hidden;

			SaveCurrentJob();
		}

		/// <summary>
		/// Saves Vm.CurrentJob as it stands when the worker runs. A request made while the worker
		/// is busy is skipped and not retried.
		/// </summary>
		private void SaveCurrentJob()
		{
			if (_bwJobs.IsBusy) return;
			_bgwJobsMode = "Save";
			_bwJobs.RunWorkerAsync();
		}

		/// <summary>
		/// Turns the stored selection into one line per database. For
		/// "ss:SRV1:dbSales;ss:SRV2:dbHR;" the split gives two entries and an empty one, which is
		/// skipped, and the result is "SRV1.Sales\nSRV2.HR\n". SelectedDatabases must not be null.
		/// </summary>
		private string GetJobDatabasesText(IndexJob job)
		{
			var strDbs = job.SelectedDatabases.Split(';');
			string desc = "";
			foreach (var sdb in strDbs)
			{
				if (!string.IsNullOrEmpty(sdb))
					desc += sdb.Replace("ss:", "").Replace(":db", ".").Replace(";", "") + "\n";
			}
			return desc;
		}

		public void BindJob()
		{
			// The flag makes UpdateJobFromProps ignore the change events raised below, including
			// the Checked handlers of the schedule radio buttons.
			_currentlyBindingJobToControls = true;
			try
			{
				if (dataGridJobs.ActiveItem == null) return;
				Vm.CurrentJob = (IndexJob)dataGridJobs.ActiveItem;
				var job = Vm.CurrentJob;
				// Loads the history of the newly current job, unless a history load is still
				// running.
				if (!_bwJobHistory.IsBusy) _bwJobHistory.RunWorkerAsync();
				if (job.SelectedDatabases != null)
				{
					var strDbs = job.SelectedDatabases.Split(';');
					JobSelectedDbsText.Text = GetJobDatabasesText(job);
					foreach (var serverVm in Vm.ServersVmsList)
					{
						serverVm.IsSelectedForJob = false;
						var dbSelectCount = 0;
						foreach (var dbTreeItemVm in serverVm.Children)
						{
							var dbVm = (IndexDatabaseVM)dbTreeItemVm;
							dbVm.IsSelectedForJob = false;
							// Matches whole entries of the split selection, so a database is
							// checked only when its exact "ss:server:dbname" token is present.
							if (strDbs.Contains("ss:" + dbVm.Server + ":db" + dbVm.Name))
							{
								dbVm.IsSelectedForJob = true;
								dbSelectCount++;
							}
						}
						// A server is checked only when all its databases are checked. A server
						// with no databases counts as fully selected, because 0 equals 0.
						if (dbSelectCount == serverVm.Children.Count)
							serverVm.IsSelectedForJob = true;
					}
				}

				var time = new DateTime(1, 1, 1, job.StartHour, job.StartMinute, 0);
				JobMaxDurationMinutes.Value = job.MaxDurationMinutes;
				// A zero maximum duration shows the unlimited hint.
				if (job.MaxDurationMinutes == 0) { JobMaxDurationMinutesUnlimitedText.Visibility = Visibility.Visible; }
				else { JobMaxDurationMinutesUnlimitedText.Visibility = Visibility.Hidden; }
				JobStartTime.Value = job.StartDateTime;
				JobEnabledCheck.IsChecked = job.Enabled;
				JobIndexCpuPc.Value = job.StopInstanceCpuOverPc;
				JobIndexCpuMinutes.Value = job.StopInstanceCpuOverMinutes;
				JobIndexTotalCpuPc.Value = job.StopServerCpuOverPc;
				JobIndexTotalCpuMinutes.Value = job.StopServerCpuOverMinutes;
				JobRequestsCount.Value = job.StopActiveRequests;
				JobSessionsCount.Value = job.StopConnectedSessions;
				JobTransactionsCount.Value = job.StopActiveTransactions;
				JobTranLogPc.Value = job.StopTranLogFillPc;
				PausePeriodMinutes.Value = job.PausePeriodMinutes;
				ReorganizeThreshold.Value = job.ReorganizeThreshold;
				RebuildThreshold.Value = job.RebuildThreshold;
				SortInTempDB.IsChecked = job.SortInTempDb;
				OnlineRebuild.IsChecked = job.OnlineRebuild;
				IndexIgnoreNoUserOpsCheck.IsChecked = job.IgnoreNoUserOperations;
				if (job.ScheduleType == IndexJobScheduleEnum.Daily)
				{
					RBDaily.IsChecked = true;
				}
				else if (job.ScheduleType == IndexJobScheduleEnum.Weekly)
				{
					RBWeekly.IsChecked = true;
					foreach (var obj in (WeeklyStartDayCombo.Items))
					{
						var comboBoxItem = (ComboBoxItem)obj;
						// The matching combo item is found by its text. When no item matches, the
						// previous selection stays.
						if (comboBoxItem.Content.ToString() == job.WeeklyDay)
							comboBoxItem.IsSelected = true;
					}
				}
				else
				{
					RBMonthly.IsChecked = true;
					if (job.MonthlyUseDate)
					{
						Debug.WriteLine("Binding monthly DATE, " + job.MonthlyDate);
						RbMonthDate.IsChecked = true;
						foreach (var obj in (MonthlyStartDateCombo.Items))
						{
							var comboBoxItem = (ComboBoxItem)obj;
							if (comboBoxItem.Content.ToString() == job.MonthlyDate)
								comboBoxItem.IsSelected = true;
						}
					}
					else
					{
						Debug.WriteLine("Binding monthly DAY, " + job.MonthlyDay);
						RbFirstDay.IsChecked = true;
						foreach (var obj in (MonthlyStartDayCombo.Items))
						{
							var comboBoxItem = (ComboBoxItem)obj;
							if (comboBoxItem.Content.ToString() == job.MonthlyDay)
								comboBoxItem.IsSelected = true;
						}
					}
				}
			}
			catch (Exception e)
			{
				_logger.Error(e);
			}
			_currentlyBindingJobToControls = false;
			// After the guard is cleared, the bound values are copied back into the job and a save
			// is queued, so each bind also saves the job.
			UpdateJobFromProps();

			UpdateJobButtonVisibility();
		}

		private void Refresh_Click(object sender, RoutedEventArgs e)
		{
		}

		private void dataGridIndexes_MouseLeave(object sender, MouseEventArgs e)
		{
			Cursor = Cursors.Arrow;
		}

		private void dataGridIndexes_MouseMove(object sender, MouseEventArgs e)
		{
			// UIHelper picks the hand cursor when the pointer is over a grid cell, and keeps the
			// current cursor otherwise.
			Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
		}

		private void DataGrid_Copy_Click(object sender, EventArgs e)
		{
			UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.ExcludeHeaders, GridClipboardCopyType.SelectedRows);
		}

		private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
		{
			App.GridCopyType = GridClipboardCopyType.SelectedRows;
			UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, GridClipboardCopyType.SelectedRows);
		}

		private void DataGrid_SelectAll_Click(object sender, EventArgs e)
		{
			// Records the copy type returned by the select-all helper, for later copy and export
			// actions.
			App.GridCopyType = UIHelper.GridSelectAll(sender);
		}

		private void DataGrid_CSV_Click(object sender, EventArgs e)
		{
			App.GridCopyType = GridClipboardCopyType.SelectedRows;
			// Exports the grid with the base file name "Indexes". The Excel handler differs only
			// in the "xlsx" extension.
			UIHelper.CopyGridToCsvFile(sender, "Indexes", "csv");
		}

		private void DataGrid_Excel_Click(object sender, EventArgs e)
		{
			App.GridCopyType = GridClipboardCopyType.SelectedRows;
			UIHelper.CopyGridToCsvFile(sender, "Indexes", "xlsx");
		}

		private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
		{
			Helper.ViewExportFileFolder();
		}


		private void dataGridActive_KeyUp(object sender, KeyEventArgs e)
		{
		}

		private void dataGridActive_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{

		}

		private void dataGridActive_MouseMove(object sender, MouseEventArgs e)
		{
		}

		private void dataGridActive_MouseLeave(object sender, MouseEventArgs e)
		{
		}


		private void JobSchemaObjectsText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Each text click below shows one job property grid through ShowJobPropertyGrid. The
			// stop condition texts both open the conditions grid.
			ShowJobPropertyGrid(GridIndexPropsSchemaTree);
		}

		private void TreeViewIndexSchemaInclude_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{

		}

		private void JobScheduleOptions_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{

		}

		private void IndexServerVmTreeGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{

		}

		/// <summary>
		/// The schedule, limit and option handlers from here on go through UpdateJobFromProps,
		/// which ignores changes made by BindJob and otherwise copies the controls into the job and
		/// saves.
		/// </summary>
		private void WeeklyStartDayCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UpdateJobFromProps();
		}

		private void JobStartTime_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			UpdateJobFromProps();
		}

		private void JobIndexMinMb_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			UpdateJobFromProps();
		}

		private void JobIndexUpdateIgnoreMinutes_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			UpdateJobFromProps();
		}

		private void JobIndexMaxMb_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			UpdateJobFromProps();
		}

		private void JobIndexCpuPc_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			UpdateJobFromProps();
		}

		private void JobIndexCpuMinutes_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			UpdateJobFromProps();
		}

		private void JobRequestsCount_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			UpdateJobFromProps();
		}

		private void JobTranLogPc_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			UpdateJobFromProps();
		}

		private void JobTransactionsCount_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			UpdateJobFromProps();
		}

		private void JobSessionsCount_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			UpdateJobFromProps();
		}

		private void dataGridJobs_MouseMove(object sender, MouseEventArgs e)
		{
			Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
		}

		private void dataGridJobs_MouseLeave(object sender, MouseEventArgs e)
		{
			Cursor = Cursors.Arrow;
		}

		private void dataGridJobs_MouseEnter(object sender, MouseEventArgs e)
		{
			Cursor = Cursors.Hand;
		}

		private void dataGridJobs_KeyUp(object sender, KeyEventArgs e)
		{
			BindJob();
		}

		private void dataGridJobs_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			BindJob();
		}

		private void JobScheduleStackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			ShowJobPropertyGrid(GridIndexPropsSchedules);
		}

		private void IndexStopConditionsText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			ShowJobPropertyGrid(GridIndexPropsConditions);
		}

		private void JobIgnoreText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			ShowJobPropertyGrid(GridIndexIgnoreConditions);
		}

		private void JobStopConditionsText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			ShowJobPropertyGrid(GridIndexPropsConditions);
		}

		private void JobDefaultActionText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			ShowJobPropertyGrid(GridIndexDefragAction);
		}

		private void JobHistoryText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			ShowJobPropertyGrid(GridIndexJobHistory);
		}





		private void DailyMaxDuration_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			UpdateJobFromProps();
		}

		private void DailyRadioButton_Checked(object sender, RoutedEventArgs e)
		{
			// Shows the matching schedule panel before the job is updated, so the panel and the
			// stored schedule type change together.
			ShowSchedulePropertyTimeGrid("daily");
			UpdateJobFromProps();
		}

		private void WeeklyRadioButton_Checked_1(object sender, RoutedEventArgs e)
		{
			ShowSchedulePropertyTimeGrid("weekly");
			UpdateJobFromProps();
		}

		private void MonthlyRadioButton_Checked_2(object sender, RoutedEventArgs e)
		{
			ShowSchedulePropertyTimeGrid("monthly");
			UpdateJobFromProps();
		}



		private void MonthlyStartTime_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			UpdateJobFromProps();
		}

		private void MonthlyStartDayCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UpdateJobFromProps();
		}

		private void MonthlyStartDateCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UpdateJobFromProps();
		}

		private void WeeklyStartTime_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			UpdateJobFromProps();
		}

		private void JobMaxDurationHours_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			UpdateJobFromProps();
		}

		private void FirstDayRadioButton_Checked(object sender, RoutedEventArgs e)
		{
			// Guards against Checked firing during XAML loading. The day panel and the date panel
			// are kept mutually exclusive.
			if (MonthlyDaySchedulePanel == null) return;
			MonthlyDaySchedulePanel.Visibility = Visibility.Visible;
			MonthlyDateSchedulePanel.Visibility = Visibility.Collapsed;
			UpdateJobFromProps();
		}

		private void DateRadioButton_Checked(object sender, RoutedEventArgs e)
		{
			if (MonthlyDaySchedulePanel == null) return;
			MonthlyDaySchedulePanel.Visibility = Visibility.Collapsed;
			MonthlyDateSchedulePanel.Visibility = Visibility.Visible;
			UpdateJobFromProps();
		}

		/// <summary>
		/// Enables every button and then restricts them by state. During analysis, stop-scan is
		/// shown and start-defrag is visible but disabled. During defrag, start-scan is disabled
		/// and stop-defrag is shown. When both flags are set, the analysis branch wins; the busy
		/// indicator is on whenever either flag is set.
		/// </summary>
		private void UpdateUiStatus()
		{
			StartDefragButton.IsEnabled = true;
			StopDefragButton.IsEnabled = true;
			StartFragScanButton.IsEnabled = true;
			StopFragScanButton.IsEnabled = true;
			BusyIndicatorPending.IsBusy = false;
			if (IsDoingAnal || IsDefragging)
			{
				BusyIndicatorPending.IsBusy = true;
			}

			if (IsDoingAnal)
			{
				StartFragScanButton.Visibility = Visibility.Collapsed;
				StopFragScanButton.Visibility = Visibility.Visible;
				StartDefragButton.Visibility = Visibility.Visible;
				StartDefragButton.IsEnabled = false;
				StopDefragButton.Visibility = Visibility.Collapsed;
			}
			else if (IsDefragging)
			{
				StartFragScanButton.Visibility = Visibility.Visible;
				StartFragScanButton.IsEnabled = false;
				StopFragScanButton.Visibility = Visibility.Collapsed;
				StartDefragButton.Visibility = Visibility.Collapsed;
				StopDefragButton.IsEnabled = true;
				StopDefragButton.Visibility = Visibility.Visible;
			}
			else
			{
				StartFragScanButton.Visibility = Visibility.Visible;
				StopFragScanButton.Visibility = Visibility.Collapsed;
				StartDefragButton.Visibility = Visibility.Visible;
				StopDefragButton.Visibility = Visibility.Collapsed;
			}
		}

		private void StartFragScan_Click(object sender, RoutedEventArgs e)
		{
			App.AddFeatureUse("StartFragAnal");
			// Not awaited; ExecuteAnal logs its own exceptions. The scan button always analyzes
			// every row.
			ExecuteAnal(true);
		}

		private void StopFragScan_Click(object sender, RoutedEventArgs e)
		{
			App.AddFeatureUse("StopFragAnal");
			StopAnal();
		}

		/// <summary>
		/// Stops both an analysis and a defrag from the pending list.
		/// </summary>
		private void PendingCancel_Click(object sender, RoutedEventArgs e)
		{
			App.AddFeatureUse("StopFragAnal");
			StopAnal();
			StopDefragging();
		}

		/// <summary>
		/// Asks the view model to stop and clears the flag right away, before the running
		/// ExecuteAnal returns.
		/// </summary>
		private void StopAnal()
		{
			App.AddFeatureUse("IndexStopAnal");
			Vm.StopAnal();
			IsDoingAnal = false;
		}


		private async void StartDefrag_Click(object sender, RoutedEventArgs e)
		{
			App.AddFeatureUse("StartDefragBtn");
			// The toolbar button always uses the automatic action on every row.
			StartDefragProcess(DefragActionType.Auto, true);
		}

		/// <summary>
		/// Guarded by IsDefragging. Resets the active and complete counters, snapshots the manual
		/// checkboxes, and defrags either the chosen rows or, when none are chosen, the whole
		/// fragmented list on a thread-pool thread. The fallback call receives the checkbox values
		/// but not defragActionType.
		/// </summary>
		private async Task StartDefragProcess(DefragActionType defragActionType, bool defragAll)
		{
			if (IsDefragging) return;
			IsDefragging = true;
			try
			{
				Vm.ActiveTasksCount = 0;
				Vm.IndexCompleteCount = 0;
				// Reading .Value requires each checkbox to be checked or unchecked, not null.
				_manualSortInTempdbCheck = ManualSortInTempdbCheck.IsChecked.Value;
				_manualOnlineRebuildCheck = ManualOnlineRebuildCheck.IsChecked.Value;
				_manualAnalyzeAfterDefragCheck = ManualAnalyzeAfterDefragCheck.IsChecked.Value;
				if (defragAll)
				{
					_currentManualSelectedDefragIndexes = dataGridPendingIndexes.Rows.Select(r => (FragmentIndex)r.Data).ToList();
				}
				else
				{
					_currentManualSelectedDefragIndexes = dataGridPendingIndexes.Rows.Where(r => r.IsSelected).Select(r => (FragmentIndex)r.Data).ToList();
				}
				if (_currentManualSelectedDefragIndexes.Count > 0)
				{
					await Vm.DefragManualSelectedIndexesAsync(_manualAnalyzeAfterDefragCheck, _manualSortInTempdbCheck, _manualOnlineRebuildCheck, _currentManualSelectedDefragIndexes, defragActionType);
				}
				else
				{
					App.Mw.SyncSqlServersToIndexManager();
					await Task.Run(() => Vm.DefragCurrentFragmentedListAsync(_manualAnalyzeAfterDefragCheck, _manualSortInTempdbCheck, _manualOnlineRebuildCheck));
				}
				_currentManualSelectedDefragIndexes.Clear();
			}
			catch (Exception e)
			{
				_logger.Error(e);
			}
			// Runs after success or a logged failure. The last line switches the busy indicator
			// off even when an analysis is still running.
			DefragStopUi();
			IsDefragging = false;
			BusyIndicatorPending.IsBusy = false;
		}

		private void StopDefrag_Click(object sender, RoutedEventArgs e)
		{
			StopDefragging();
		}

		/// <summary>
		/// Requests a stop and clears the flag only when a defrag is running. The buttons are reset
		/// in every case.
		/// </summary>
		private void StopDefragging()
		{
			if (IsDefragging)
			{
				App.AddFeatureUse("IndexStopDefrag");
				Vm.RequestStopDefrag();
				IsDefragging = false;
			}
			DefragStopUi();
		}

		private void IndexIgnoreNoUserOpsCheck_Checked(object sender, RoutedEventArgs e)
		{
			App.AddFeatureUse("IndexIgnoreNoUserOpsCheck_Ch");
			UpdateJobFromProps();
		}

		private void IndexIgnoreNoUserOpsCheck_Unchecked(object sender, RoutedEventArgs e)
		{
			App.AddFeatureUse("IndexIgnoreNoUserOpsCheck_Un");
			UpdateJobFromProps();
		}

		private void PausePeriodMinutes_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			UpdateJobFromProps();
		}

		private void ReorganizeThreshold_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			UpdateJobFromProps();
		}

		private void JobEnabledCheck_Changed(object sender, RoutedEventArgs e)
		{
			UpdateJobFromProps();
		}

		private void RebuildThreshold_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			UpdateJobFromProps();
		}

		private void SortInTempDB_Unchecked(object sender, RoutedEventArgs e)
		{
			App.AddFeatureUse("IndexSortInTempDB_Un");
			UpdateJobFromProps();
		}

		private void SortInTempDB_Checked(object sender, RoutedEventArgs e)
		{
			App.AddFeatureUse("IndexSortInTempDB_Ch");
			UpdateJobFromProps();
		}

		private void OnlineRebuild_Unchecked(object sender, RoutedEventArgs e)
		{
			App.AddFeatureUse("IndexOnlineRebuild_Un");
			UpdateJobFromProps();
		}

		private void OnlineRebuild_Checked(object sender, RoutedEventArgs e)
		{
			App.AddFeatureUse("IndexOnlineRebuild_Ch");
			UpdateJobFromProps();
		}

		/// <summary>
		/// Tree checkboxes for job selection are shown only while the jobs tab is selected. Every
		/// tree item and descendant must be an IndexVM.
		/// </summary>
		private void TabControlIndexMaintenance_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			App.AddFeatureUse("IndexTabChange");
			var visibility = Visibility.Collapsed;
			if (tabJobs.IsSelected) visibility = Visibility.Visible;
			foreach (IndexVM vm in App.Mw.TreeViewIndexMaintenance.Items)
			{
				vm.CheckboxVisibility = visibility;
				UpdateChildVms(vm.Children, visibility);
			}
		}

		/// <summary>
		/// Sets the visibility on each child and then recurses into its children, depth first.
		/// </summary>
		private void UpdateChildVms(ObservableCollection<TreeViewItemVM> col, Visibility vis)
		{
			foreach (var child in col)
			{
				var childVm = (IndexVM)child;
				childVm.CheckboxVisibility = vis;
				UpdateChildVms(childVm.Children, vis);
			}
		}

		private void RunPostDefragAnalysis_Unchecked(object sender, RoutedEventArgs e)
		{
			UpdateJobFromProps();
		}

		private void RunPostDefragAnalysis_Checked(object sender, RoutedEventArgs e)
		{
			UpdateJobFromProps();
		}

		/// <summary>
		/// The new job gets a Guid id and is enabled, with analysis after defrag turned on. It is not
		/// saved here; BindJob writes it from the controls and queues the save.
		/// </summary>
		private void NewJobButton_Click(object sender, RoutedEventArgs e)
		{
			App.AddFeatureUse("IndexNewJob");
			var job = new IndexJob(Guid.NewGuid().ToString()) { Name = "New Job", Enabled = true, RunPostDefragAnalysis = true };
			job.UpdateDescFields();

			Vm.JobList.Add(job);
			dataGridJobs.ActiveCell = null;
			// BindJob reads dataGridJobs.ActiveItem, so the new job must be active before it runs.
			dataGridJobs.ActiveItem = job;
			Vm.CurrentJob = job;
			BindJob();
		}

		private void GridIndexJobsMenu_Opening(object sender, OpeningEventArgs e)
		{
			// When the menu opens off a cell, both fields become null and the menu actions below
			// do nothing.
			_clickedCellControl = e.GetClickedElements<CellControl>().FirstOrDefault();
			_clickedIndexJob = (IndexJob)_clickedCellControl?.DataContext;
		}

		private void DeleteJob_Click(object sender, EventArgs e)
		{
			if (_clickedIndexJob == null) return;
			App.AddFeatureUse("IndexDeleteJob");
			var dlgResult = MessageBox.Show("Are you sure you want to delete job: "
				 + _clickedIndexJob.Name + " ?", "Delete Warning", MessageBoxButton.YesNo, MessageBoxImage.Question);
			// Only an explicit Yes continues. The job is removed from the list and from the
			// manager, and the first remaining job becomes active.
			if (dlgResult == MessageBoxResult.No) return;

			Vm.JobList.Remove(_clickedIndexJob);
			App.IndexManager.DeleteJob(_clickedIndexJob);
			if (Vm.JobList.Count > 0)
				dataGridJobs.ActiveItem = Vm.JobList[0];
		}

		private void RunJobMenuItem_Click(object sender, EventArgs e)
		{
			var job = _clickedIndexJob;
			StartJob(job);
		}

		private void StartJob(IndexJob job)
		{
			// A job with no selected databases, whether its string is null or empty, is not run.
			if (job == null || job.SelectedDatabases == null || job.SelectedDatabases.Count() == 0) return;

			App.AddFeatureUse("IndexRunJob");
			if (job != null && !job.IsRunning)
			{
				// IsRunning is set before the worker starts, so repeated clicks start one run. It
				// is cleared when OnJobStatusChange sees Complete, Cancelled or Stopped.
				job.IsRunning = true;
				var bw = new BackgroundWorker();
				bw.DoWork += delegate (object s, DoWorkEventArgs args) { App.IndexManager.RunJob(job); };
				bw.RunWorkerAsync();
			}
			UpdateJobButtonVisibility();
		}

		private void dataGridJobHistory_KeyUp(object sender, KeyEventArgs e)
		{
			LaunchLogTxtFile();
		}

		private void dataGridJobHistory_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			LaunchLogTxtFile();
		}

		/// <summary>
		/// Opens the log of the clicked history entry. With the service, the text is fetched on a
		/// separate thread, written under LocalAppDataFolder\Index Jobs\Server\ and opened. Without
		/// it, the local file JobsFolder + job id + "\logs\" + file name is opened directly.
		/// </summary>
		private void LaunchLogTxtFile()
		{
			App.AddFeatureUse("IndexLaunchLogFile");
			try
			{
				if (dataGridJobHistory.ActiveItem == null) return;
				var jobExe = (IndexJobExecution)dataGridJobHistory.ActiveItem;
				if (App.IsConnectedToPriteZaService)
				{
					var t = new Thread(() =>
					{
						// This try is needed because exceptions on the new thread are not caught
						// by the outer try.
						try
						{
							var text = App.IndexManager.GetJobExecutionLogContent(Vm.CurrentJob.Id, jobExe.FileName);
							Debug.WriteLine(text);
							Directory.CreateDirectory(App.LocalAppDataFolder + "\\Index Jobs\\Server\\");
							// GetFileName drops any directory part of the stored name, so the file
							// is written inside the local folder; an empty name stops the thread
							// here.
							var fileName = Path.GetFileName(jobExe.FileName);
							if (string.IsNullOrEmpty(fileName)) return;
							var path = App.LocalAppDataFolder + "\\Index Jobs\\Server\\" + fileName;
							File.WriteAllText(path, text);
							Process.Start(path);
						}
						catch (Exception exc)
						{
							_logger.Error(exc);
						}
					});
					t.Start();
				}
				else
				{
					var filePath = App.IndexManager.JobsFolder + Vm.CurrentJob.Id
						+ "\\logs\\" + jobExe.FileName;
					System.Diagnostics.Process.Start(filePath);
				}
			}
			catch (Exception e)
			{
				_logger.Error(e);
			}
		}

		private void dataGridJobHistory_MouseMove(object sender, MouseEventArgs e)
		{
			Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
		}

		private void dataGridJobHistory_MouseLeave(object sender, MouseEventArgs e)
		{
			Cursor = Cursors.Arrow;
		}

		private void dataGridJobHistory_MouseEnter(object sender, MouseEventArgs e)
		{
			Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
		}

		private void GridIndexJobHistoryMenu_Opening(object sender, OpeningEventArgs e)
		{
		}

		private void ShowHistoryLogMenuItem_Click(object sender, EventArgs e)
		{
		}

		private void StartDefragJobButton_Click(object sender, RoutedEventArgs e)
		{
			// Starts the current job only when it is not already running.
			if (!Vm.CurrentJob.IsRunning)
			{
				StartJob(Vm.CurrentJob);
			}
		}

		private void UpdateJobButtonVisibility()
		{
		}

		private void StopDefragJobButton_Click(object sender, RoutedEventArgs e)
		{
			App.AddFeatureUse("IndexStopDefragJob");
			// Cancels the current job through the view model. IsRunning is cleared later by the
			// status event.
			Vm.CancelJob(Vm.CurrentJob);
		}

		private void CancelJobMenuItem_Click(object sender, EventArgs e)
		{
			if (_clickedIndexJob == null) return;
			App.AddFeatureUse("IndexCancelJob");
			Vm.CancelJob(_clickedIndexJob);
		}

		private void ManualRebuildThreshold_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			// An empty box counts as 0. The fragmented list is then resynced against the new
			// thresholds.
			Vm.ManualRebuildthreshold = ManualRebuildThreshold1.Value ?? 0;
			SyncFragThresholdsToList();
		}

		private void ManualReorganizeThreshold_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			Vm.ManualReorganizethreshold = ManualReorganizeThreshold1.Value ?? 0;
			SyncFragThresholdsToList();
		}

		private void SyncFragThresholdsToList()
		{
			Vm.SyncAnalIndexesToFragmentedList();
		}

		private void JobNameText_LostFocus(object sender, RoutedEventArgs e)
		{
			// Saves on focus loss and on Enter, with the same busy-worker skip as any other save.
			SaveCurrentJob();
		}

		private void JobNameText_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				SaveCurrentJob();
			}
		}

		private void DataGrid_Analyze_Click(object sender, EventArgs e)
		{
			// Analyzes only the selected rows. With none selected, ExecuteAnal falls back to the
			// whole list.
			ExecuteAnal(false);
		}

		private async void DataGrid_Reorganize_Click(object sender, EventArgs e)
		{
			// These grid menu actions defrag the selected rows with the given action. With none
			// selected, the whole fragmented list is used without the action type.
			await StartDefragProcess(DefragActionType.Reorganize, false);
		}

		private async void DataGrid_Rebuild_Click(object sender, EventArgs e)
		{
			await StartDefragProcess(DefragActionType.Rebuild, false);
		}

		private async void DataGrid_Defrag_Click(object sender, EventArgs e)
		{
			await StartDefragProcess(DefragActionType.Auto, false);
		}
	}
}
