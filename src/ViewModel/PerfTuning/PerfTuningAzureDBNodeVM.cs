using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Azure;
using quateRo.ViewModel.Azure;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace quateRo.ViewModel.PerfTuning
{
	public class PerfTuningAzureDBNodeVM : PerfTuningNodeVM
	{
		public DesktopAzureDbVM AzureDbVM;
		public AzureDb AzureDb;
		public string Server;
		private AzureServer AzureServer;
		public AzureDbIndexesVMDt AzDbIndexesVM;
		private ServerHistoryVM SqlServerHistoryVM { get; set; }

		public AsyncObservableCollection<QueryStoreQuery> QueryStoreQueries {
			get; set;
		} = new AsyncObservableCollection<QueryStoreQuery>();

		public AsyncObservableCollection<IndexMissing> MissingIndexes {
			get; set;
		} = new AsyncObservableCollection<IndexMissing>();

		public AsyncObservableCollection<IndexUnused> UnusedIndexes {
			get; set;
		} = new AsyncObservableCollection<IndexUnused>();
		protected string _currentFragJobId;

		private IndexJob _currentDefragJob;
		private bool _requestStopDefrag;
		private PerfTuningAzureServerNodeVM _parentServerNodeVm;
		private new readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

		public PerfTuningAzureDBNodeVM(DesktopAzureDbVM azDbVM, PerfTuningAzureServerNodeVM parentServerNode)
		{
			this.AzureDbVM = azDbVM;
			this.Name = azDbVM.DbName;
			this.Server = azDbVM.ParentAzureServerVM.Name;
			this.AzureDb = this.AzureDbVM.AzureDb;
			this.AzureServer = this.AzureDb.ParentAzureServer;
			this.SchemaObject = azDbVM;
			this._parentServerNodeVm = parentServerNode;
			this.SqlServerHistoryVM = new ServerHistoryVM();
			// we want our own vm copies (just our instance and database)
			this.AzureDbVM.AddHealthcheckVmIfRequired();
			this.AzureDbVM.AddSqlDbIndexesVMIfRequired();
			this.AzureDbVM.AddSqlDbQueryStoreVMIfRequired();
			this.AzDbIndexesVM = this.AzureDbVM.AzureDbIndexesVM;
			this.QueryStoreVm = this.AzureDbVM.AzureDbQueryStoreVM;
			this.ShowFragUI = true;
			this.ShowServerLevelUI = false;
		}

		protected override void ClearUi()
		{
			base.ClearUi();
			this.QueryStoreQueries.Clear();
			this.MissingIndexes.Clear();
			this.UnusedIndexes.Clear();
		}
		public override void CancelRefresh()
		{
			base.CancelRefresh();
		}
		public override void CancelFrag()
		{
			this._requestStopDefrag = true;
			this.IsBusyFrag = false;
			App.IndexManager.CancelQueries(); // for now, going to cancel all server queries
		}
		public override async Task RefreshFrag()
		{
			if (this.IsBusyFrag)
			{
				return;
			}
			this.IsBusyFrag = true;
			int thresholdAvgFragPc = 10;
			int thresholdSizeMb = 10;
			int fragQueryTimeoutSec = 10;
#if DEBUG
			thresholdAvgFragPc = 1;
			thresholdSizeMb = 1;
			fragQueryTimeoutSec = 30;
#endif
			Stopwatch sw = Stopwatch.StartNew();
			this._currentFragJobId = Guid.NewGuid().ToString();
			try
			{
				List<FragmentIndex> indexParts = await App.IndexManager.GetSqlServerIndexPartitionsListAsync(AzureServer.Name, AzureDb.Name, this.AzDbIndexesVM.Indexes, InstanceType.AzureSql);
				this.FragmentedIndexes.Clear();
				foreach (FragmentIndex i in indexParts)
				{
					// set what we don't have access to because it's not returned from the sp
					i.Database = AzureDb.Name;
					i.Server = AzureServer.Name;
					this.FragmentedIndexes.Add(i);
				}
				await Task.Run(() =>
				{
					System.Threading.Tasks.Parallel.ForEach(this.FragmentedIndexes
						.AsParallel()
						.WithDegreeOfParallelism(6),
						(i, state) =>
						{
							FragmentIndex analRes = App.IndexManager.AnalSqlServerIndex(i, this._currentFragJobId).Result;

							if (analRes != null)
							{
								double possFragAmt = analRes.AvgFragPc;
								i.AvgFragPc = analRes.AvgFragPc;
								i.AvgFragPcDecimal = analRes.AvgFragPcDecimal;
								i.SizeMb = analRes.SizeMb;
								i.TaskStatus = "Analyzed";
								this.TabHeaderNumberFragmentedIndexes = string.Format("({0})", this.FragmentedIndexes.Count);
							}
							else
							{
								Debug.WriteLine("No frag returned for index");
							}
						});
				});
				this.TopFragmentedIndexes = this.FragmentedIndexes.Where(x => x.AvgFragPc >= thresholdAvgFragPc
					&& x.SizeMb >= thresholdSizeMb).OrderByDescending(x => x.AvgFragPc).Take(30).ToList();
				this.TabHeaderNumberFragmentedIndexes = string.Format("({0})", this.TopFragmentedIndexes.Count);

			}
			catch (Exception ex)
			{
				this._logger.Error(ex);
			}
			this.IsBusyFrag = false;
			Debug.WriteLine($"Perf Frag complete in {sw.Elapsed.Seconds}");
		}
		public override async Task RefreshData()
		{
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				await RefreshSlowQueries();
				await RefreshHealthChecks();
				await RefreshMissingIndexes();
				await RefreshUnusedIndexes();
				await RefreshIndexTotalUsage();
				await RefreshHistory();
				RefreshOpenQueryStoreTasks();
			}
			catch (Exception ex)
			{
				Debug.WriteLine("ERROR: During PerCenter.RefreshDataFromDMVs");
				Debug.WriteLine(ex);
				_logger.Error(ex);
			}
			Debug.WriteLine($"Perf DB complete in {sw.Elapsed.Seconds}");

		}
		/// <summary>
		/// The database's Query Store view, once it has shown its top resources, reloads them so it
		/// agrees with the scan. Not awaited: the view fills in when the query returns.
		/// </summary>
		private void RefreshOpenQueryStoreTasks()
		{
			if (this.QueryStoreVm is AzureDbQueryStoreVM qsVm && qsVm.HasTopResourceQueriesRefreshed)
			{
				_ = qsVm.RefreshTopResources();
			}
		}
		public async Task<SqlServerHistory> GetSqlServerHistory()
		{
			DateTime tempDate = this._lastHistoryLoadTime;
			if (tempDate > DateTime.Now.AddMinutes(this._historyCurrentMinutes))
			{
				return this.SqlServerHistoryVM.SqlHistoryData;
			}
			List<int> historyDateIntList = new List<int>();
			historyDateIntList.Add(int.Parse(DateTime.Now.AddDays(-2).ToString("yyyyMMdd")));
			historyDateIntList.Add(int.Parse(DateTime.Now.AddDays(-1).ToString("yyyyMMdd")));
			historyDateIntList.Add(int.Parse(DateTime.Now.ToString("yyyyMMdd")));
			if (App.IsConnectedToPriteZaService)
			{
				await this.SqlServerHistoryVM.GetHistoryFromService(AzureServer.Name + "." + this.Name, InstanceType.AzureSql, historyDateIntList);
			}
			else
			{
				await this.SqlServerHistoryVM.GetHistoryFromLocal(AzureServer.Name + "." + this.Name, InstanceType.AzureSql, historyDateIntList);
			}
			this._lastHistoryLoadTime = DateTime.Now; // don't auto refresh
			return this.SqlServerHistoryVM.SqlHistoryData;
		}
		public override async Task ProcessIndexes(List<FragmentIndex> indexList, DefragActionType defragType, bool postDefragAnal = true)
		{
			if (this.IsBusyFrag)
			{
				return;
			}
			this.IsBusyFrag = true;
			try
			{
				Debug.WriteLine("DefragManualSelectedIndexesAsync");
				App.AddFeatureUse("ProcessIndexes");
				this.IndexAnalysisProgressHeader = defragType.ToString() + "ing indexes...";
				this._requestStopDefrag = false;

				// make a copy so user don't mess up list
				List<FragmentIndex> tempList = new List<FragmentIndex>();
				tempList.AddRange(indexList);

				// first step - create a job object
				this._currentDefragJob = new IndexJob();
				this._currentDefragJob.Id = Guid.NewGuid().ToString();
				this._currentDefragJob.DefragType = defragType;
				IndexJobState state = new IndexJobState(this._currentDefragJob);
				int completeCount = 0;
				foreach (FragmentIndex i in tempList)
				{
					i.IsAzureServer = true;
					if (this._requestStopDefrag == false)
					{
						if ((int)defragType != (int)DefragActionType.Analyze)
						{
							Debug.WriteLine($"defragging {i.IndexName} from {i.AvgFragPc}%");
							i.TaskStatus = "defragging...";
							this.IndexAnalysisProgressMessage = i.IndexName + "...";
							FragmentIndex frag = await App.IndexManager.DefragmentSqlServerIndex(i, defragType);
							completeCount++;
							if (this._requestStopDefrag)
							{
								i.TaskStatus = "Cancelled";
							}
							if (frag == null)
							{
								this.IsBusyFrag = false;
								return;
							}
							i.TaskStatus = "Defragged";
						}
						if (defragType == DefragActionType.Analyze || postDefragAnal == true)
						{
							i.TaskStatus = "Analyzing Fragmentation...";
							int originalPc = i.AvgFragPc;
							FragmentIndex fiPost = await App.IndexManager.AnalSqlServerIndex(i, state.Job.Id);
							if (this._requestStopDefrag)
							{
								i.TaskStatus = "Cancelled";
							}
							if (fiPost == null)
							{
								this.IsBusyFrag = false;
								return;
							}
							i.PostDefragFragPc = fiPost.AvgFragPc;
							i.PostDefragFragPcDesc = fiPost.AvgFragPc.ToString();
							i.AvgFragPc = fiPost.AvgFragPc;
							Debug.WriteLine($"analyzed {i.IndexName} from {originalPc}% to {i.PostDefragFragPc}%");
						}

						if ((int)defragType == (int)DefragActionType.Analyze)
						{
							i.TaskStatus = "Analyzed";
						}
						else
						{
							i.TaskStatus = "Defragged";
						}
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex);
			}
			this.IsBusyFrag = false;
		}


		private async Task RefreshSlowQueries()
		{
			if (this.IsBusySlowQueries)
			{
				return;
			}
			this._logger.Info("Perf starting AzDbQS...");
			Stopwatch sw = Stopwatch.StartNew();
			this.IsBusySlowQueries = true;
			try
			{
				this.AzureDb.CreateQueryStore();
				List<QueryStoreQuery> temp = await App.QueryStoreManager.RefreshTopResources(this.AzureServer.Name, this.AzureDb.Name, AzureDb.QueryStore, DateTime.Now.AddDays(-3), DateTime.Now);
				temp = temp.Where(x => x.TotalDuration > this.SlowQueryTotalMsThreshold).OrderByDescending(a => a.TotalDuration).Take(this.SlowQueryTopCount).ToList();
				foreach (QueryStoreQuery i in temp)
				{
					this.QueryStoreQueries.Add(i);
				}

				foreach (QueryStoreQuery i in this.QueryStoreQueries)
				{
					this.TuningSuggestions.Add(new TuningSuggestion()
					{
						Type = "Query",
						Priority = 2,
						SchemaObject = "",
						Description = i.SqlText,
						Database = i.DbName
					});
				}

				// hack for UI update
				Application.Current.Dispatcher.Invoke((Action)(() =>
				{
					this.OnAddedSummaryRow();
					this.TabHeaderNumberSlowQueries = "(" + this.QueryStoreQueries.Count.ToString() + ")";
					this.TabHeaderNumberSummary = "(" + this.TuningSuggestions.Count.ToString() + ")";
				}));
			}
			catch (Exception ex)
			{
				this._logger.Error(ex);
			}
			this.IsBusySlowQueries = false;
			Debug.WriteLine($"PerfQS complete in {sw.Elapsed.Seconds}");
		}
		private async Task RefreshHealthChecks()
		{
			if (this.IsBusyHealthChecks)
			{
				return;
			}
			Stopwatch sw = Stopwatch.StartNew();
			this._logger.Info("Perf starting AzDbHC...");
			this.IsBusyHealthChecks = true;
			try
			{
				AzureDbHealthCheckVMDt hcVm = AzureDbVM.AzureDbHealthCheckVM;
				await hcVm.RefreshHealthChecks();
				foreach (HealthCheck check in hcVm.ListDbHealthChecks)
				{
					if (check.Result == "Warning"
						&& !(check.Name.Contains("ExecSql") // causes test errs em4017 + esp1006 set as warning since still running 
							|| check.Name.Contains("Log Larger") // doesn't work for az
							|| check.Name.Contains("Compatability") // doesn't work for az
							|| check.Name.Contains("Unused Indexes") // covered by specialized method
							|| check.Name.Contains("Sql Agent") // no access for az yet
						))
					{
						this.HealthChecks.Add(check);
						TuningSuggestion t = new TuningSuggestion()
						{
							Type = "Health Check",
							Priority = 3,
							SchemaObject = "",
							Description = check.Description,
							Database = this.AzureDb.Name

						};
						if (string.IsNullOrEmpty(t.Description))
						{
							t.Description = check.Comment;
						}
						this.TuningSuggestions.Add(t);
					}
				}
				// hack for UI update
				Application.Current.Dispatcher.Invoke((Action)(() =>
				{
					this.OnAddedSummaryRow();
					this.TabHeaderGeneralWarnings = "(" + this.HealthChecks.Count.ToString() + ")";
					this.TabHeaderNumberSummary = "(" + this.TuningSuggestions.Count.ToString() + ")";
				}));
			}
			catch (Exception ex)
			{
				this._logger.Error(ex);
			}

			this.IsBusyHealthChecks = false;
			Debug.WriteLine($"Perf Healthchecks complete in {sw.Elapsed.Seconds}");
		}

		private async Task RefreshMissingIndexes()
		{
			if (this.IsBusyMissingIndexes)
			{
				return;
			}
			this._logger.Info("Perf starting AzDbMissingIndexes...");
			Stopwatch sw = Stopwatch.StartNew();
			this.IsBusyMissingIndexes = true;
			try
			{
				List<IndexMissing> temp = await App.IndexManager.GetSqlServerIndexMissingAsync(this.AzureServer.Name, this.AzureDb.Name, this.AzDbIndexesVM.Indexes, InstanceType.AzureSql);
				this.MissingIndexes.Clear();
				foreach (IndexMissing i in temp)
				{
					this.MissingIndexes.Add(i);
					this.TuningSuggestions.Add(new TuningSuggestion()
					{
						Type = "Missing Index",
						Priority = 2,
						SchemaObject = "",
						Description = "T-SQL: " + i.CreateStatement + "",
						Database = this.AzureDb.Name
					});
				}
				// hack for UI update
				Application.Current.Dispatcher.Invoke((Action)(() =>
				{
					this.OnAddedSummaryRow();
					this.TabHeaderNumberMissingIndexes = "(" + this.MissingIndexes.Count.ToString() + ")";
					this.TabHeaderNumberSummary = "(" + this.TuningSuggestions.Count.ToString() + ")";
				}));
			}
			catch (Exception ex)
			{
				this._logger.Error(ex);
			}

			this.IsBusyMissingIndexes = false;
			Debug.WriteLine($"Perf Missing Indexes complete in {sw.Elapsed.Seconds}");
		}
		private async Task RefreshUnusedIndexes()
		{
			if (this.IsBusyUnusedIndexes)
			{
				return;
			}
			Stopwatch sw = Stopwatch.StartNew();
			this._logger.Info("Perf starting AzDbUnusedIndexes...");
			this.IsBusyUnusedIndexes = true;
			try
			{
				List<IndexUnused> temp = await App.IndexManager.GetSqlServerIndexUnusedAsync(this.AzureServer.Name, this.AzureDb.Name, this.AzDbIndexesVM.Indexes, InstanceType.AzureSql);
				temp = temp.Where(x => x.UserScans == 0 && x.UserSeeks == 0 && x.UserLookups == 0).ToList();
				this.UnusedIndexes.Clear();
				foreach (IndexUnused i in temp)
				{
					this.UnusedIndexes.Add(i);
					this.TuningSuggestions.Add(new TuningSuggestion()
					{
						Type = "Unused Index",
						Priority = 5,
						SchemaObject = "",
						Description = "Index: " + i.Schema + "." + i.Index + ", T-SQL: " + i.DropStatement,
						Database = this.AzureDb.Name
					});
				}
				// hack for UI update
				Application.Current.Dispatcher.Invoke((Action)(() =>
				{
					this.OnAddedSummaryRow();
					this.TabHeaderNumberUnusedIndexes = "(" + this.UnusedIndexes.Count.ToString() + ")";
					this.TabHeaderNumberSummary = "(" + this.TuningSuggestions.Count.ToString() + ")";
				}));
			}
			catch (Exception ex)
			{
				this._logger.Error(ex);
			}
			this.IsBusyUnusedIndexes = false;
			Debug.WriteLine($"Perf Unused Indexes complete in {sw.Elapsed.Seconds}");
		}
		private async Task RefreshIndexTotalUsage()
		{
			this._logger.Info("Perf starting AzDbIndexTotalUsage...");
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				this.IndexUsageStats = await App.IndexManager.GetSqlServerIndexTotalUsageAsync(this.AzureServer.Name, this.AzureDb.Name, this.AzDbIndexesVM.Indexes, InstanceType.AzureSql);
			}
			catch (Exception ex)
			{
				this._logger.Error(ex);
			}
			this._logger.Info($"AzDbIndexTotalUsage complete in {sw.Elapsed.Seconds}");
		}
		private async Task RefreshHistory()
		{
			if (this.IsBusyHistory)
			{
				return;
			}
			this._logger.Info("Perf starting AzDbHistory...");
			Stopwatch sw = Stopwatch.StartNew();
			this.IsBusyHistory = true;
			SqlServerHistory historyData = null;
			try
			{
				historyData = await this.GetSqlServerHistory();
			}
			catch (Exception ex)
			{
				this._logger.Error(ex);
			}
			this.IsBusyHistory = false;
			if (historyData == null)
			{
				this._logger.Error(new Exception(), "Server returned null HistoryData for perf tuning");
				return;
			}

			foreach (Deadlock i in this.AzureDb.Deadlocks.ExistingDeadlocks.OrderByDescending(x => x.Time).Take(10))
			{
				this.Deadlocks.Add(i);
				this.TuningSuggestions.Add(new TuningSuggestion()
				{
					Type = "Deadlock",
					Priority = 4,
					SchemaObject = "",
					Description = "Deadlocked objects: " + i.ResourceObjects,
					Database = i.Database
				});
			}
			this.Blockers = historyData.BlockingQueriesList
				.Where(x => x.DbName == this.AzureDb.Name).GroupBy(x => x.Sql)
				.Select(bs => new BlockerSummary()
				{
					Sql = bs.First().Sql,
					EstPlan = bs.First().EstimatedPlan,
					Database = bs.First().DbName,
					Count = bs.Count(),
					TotalCpuMs = bs.Sum(c => c.CpuMs),
					TotalMemKb = bs.Sum(c => c.MemUsage),
					TotalIo = bs.Sum(c => c.PhysicalIo),
					TotalWaitMs = bs.Sum(c => c.WaitTime),
				})
				.OrderByDescending(x => x.TotalWaitMs)
				.Take(10)
				.ToList();
			foreach (BlockerSummary j in this.Blockers)
			{
				this.TuningSuggestions.Add(new TuningSuggestion()
				{
					Type = "Blocking Query",
					Priority = 3,
					SchemaObject = "",
					Description = "Query: " + j.Sql,
					Database = j.Database
				});
			}

			// hack for UI update
			Application.Current.Dispatcher.Invoke((Action)(() =>
			{
				this.OnAddedSummaryRow();
				this.TabHeaderNumberBlockers = "(" + this.Blockers.Count.ToString() + ")";
				this.TabHeaderNumberDeadlocks = "(" + this.Deadlocks.Count.ToString() + ")";
				this.TabHeaderNumberSummary = "(" + this.TuningSuggestions.Count.ToString() + ")";
			}));
		}
	}
}
