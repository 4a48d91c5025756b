/*
 * Tree node summarising the databases of one Azure server. CallLoadChildren gets the database
 * list, from the service proxy when connected or from the server model otherwise, and rebuilds
 * Children as DesktopAzureDbVM nodes under a lock. Each DataRefreshed event of the server model is
 * posted to the dispatcher captured in the constructor, where UpdateCollections copies
 * per-database figures into DbMetaDataList, matched by name. AzureDataBases hands out a snapshot
 * of the child nodes.
 */
using priteZaCommon.Model;
using System;
using System.Collections.ObjectModel;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;
using System.Threading.Tasks;
using priteZaCommon;
using System.Windows;
using System.Windows.Input;
using NLog;
using LogManager = NLog.LogManager;
using System.Windows.Threading;
using priteZaCommon.Model.Sql;
using priteZaCommon.Model.Azure;
using System.Collections.Generic;
using System.Linq;
using Task = System.Threading.Tasks.Task;

namespace quateRo.ViewModel.Azure
{
	public class AzureDbSummaryVM : TreeViewItemVM
	{
		/// <summary>
		/// Re-entry guard for CallLoadChildren: a call made while a load is running returns at
		/// once.
		/// </summary>
		protected        bool                _isPopulatingChildren;
		private static   Logger              logger = LogManager.GetCurrentClassLogger();
		public           List<AzureDbMetaData> DbMetaDataList;
		private          bool                _showSysDbs;
		private          string              _myServerPerms;
		private          string              _hasViewServerState;
		private          DesktopAzureServerVM _azureServerVM;
		private readonly Dispatcher          _dispatcher;

		public AzureServer AzureServer { get; set; }

		public AzureDbSummaryVM() : base(null, true)
        {
        }

		/// <summary>
		/// One leaf under the server node, beside its databases. The server node holds the database
		/// nodes already, so this one loads none of its own: they would refresh the same models a
		/// second time.
		/// </summary>
		public AzureDbSummaryVM(DesktopAzureServerVM azureServerVM) : base(null, false)
		{
			// Captures the creating thread's dispatcher; the refresh handler and the cursor
			// changes are posted to it.
			_dispatcher        = Dispatcher.CurrentDispatcher;
			_enabledIconPath   = @"Images\folder_database_blue.png";
			_disabledIconPath  = @"Images\Greyed\folder_database_grey.png";

			if (App.EngineVersion == App.EngineVersionEnum.Lite)
				DisableIcon();

			AzureServer    = azureServerVM.AzureServer;
			_azureServerVM = azureServerVM;

			ShowSysDbs        = true;
			ShowSysDbsText    = "Hide Sys DBs";
			DbMetaDataList    = new List<AzureDbMetaData>();

			if (App.EngineVersion == App.EngineVersionEnum.Lite || App.EngineVersion == App.EngineVersionEnum.Developer)
				IsExpanded = true;

			_azureServerVM.AzureServer.DataRefreshed += AzureServerDataRefreshed;
		}

		private void AzureServerDataRefreshed(object sender, EventArgs e)
		{
			// The metadata update is queued at Background priority on the captured dispatcher
			// rather than run on the thread that raised the event.
			_dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)this.UpdateCollections);
		}
		public void UpdateCollections()
		{
			if (AzureServer == null)
				return;
			// As Azure DBs are dynamically managed, we need to match up our summaries to the Dbs in Child

			foreach (AzureDb db in AzureServer.ChildAzureDbs)
			{
				// Names are the key: an existing entry is updated in place, otherwise a new one is
				// added, and entries whose database is no longer in ChildAzureDbs are kept.
				AzureDbMetaData meta = DbMetaDataList.Find(x => x.Name == db.Name);
				if (meta == null)
				{
					// Create new one and add it to the collection
					meta           = new AzureDbMetaData();
					meta.Name      = db.Name;
					meta.Sessions  = db.AllSessionsCount;
					meta.SizeMb    = db.StorageSize;
					// Kilobytes to megabytes as a float, e.g. 3072 KB gives 3.0.
					meta.LogMb     = (float)db.LogFilesSizeKb / 1024.0f;
					meta.LogUsedPc = db.PercentLogUsed;
					// IOChange is reads plus writes and IndexChange is the sum of lookups, scans,
					// seeks and updates, e.g. 10 reads and 5 writes give 15.
					meta.IOChange  = db.FileReads + db.FileWrites;
					meta.IndexChange   = db.IndexLookups + db.IndexScans + db.IndexSeeks + db.IndexUpdates;
					meta.State = db.PropStateDesc;
					DbMetaDataList.Add(meta);
				}
				else
				{
					meta.Sessions  = db.AllSessionsCount;
					meta.SizeMb    = db.StorageSize;
					meta.LogMb     = (float)db.LogFilesSizeKb / 1024.0f;
					meta.LogUsedPc = db.PercentLogUsed;
					meta.IOChange  = db.FileReads + db.FileWrites;
					meta.IndexChange   = db.IndexLookups + db.IndexScans + db.IndexSeeks + db.IndexUpdates;
					meta.State         = db.PropStateDesc;
				}
			}
		}

		public string Name { get { return this.AzureServer.Name + " Databases"; } }

		public string MyServerPerms
		{
			get => _myServerPerms;
			set
			{
				if (_myServerPerms == value)
					return;
				_myServerPerms = value;
				OnPropertyChanged("MyServerPerms");
			}
		}

		
		public string HasViewServerState
		{
			get => _hasViewServerState;
			set
			{
				if (_hasViewServerState == value)
					return;
				_hasViewServerState = value;
				OnPropertyChanged("HasViewServerState");
			}
		}
		
		/// <summary>
		/// Expose collection as read-only
		/// </summary>
		public ReadOnlyCollection<DesktopAzureDbVM> AzureDataBases
		{
			get
			{
				// Locking Children while copying it gives callers a fixed snapshot that
				// CallLoadChildren, which rebuilds under the same lock, cannot change mid-copy.
				lock (Children)
				{
					return new ReadOnlyCollection<DesktopAzureDbVM>(Children.OfType<DesktopAzureDbVM>().ToList());
				}
			}
		}


		public void RefreshData() {
			AzureServer.RefreshData();
		}
		
		public void SwitchShowSysDbs()
		{
			// Toggles the flag and the label together, then notifies only ShowSysDbsText, since
			// ShowSysDbs itself raises no change.
			if(_showSysDbs)
			{
				_showSysDbs    = false;
				ShowSysDbsText = "Show System DBs";
			}
			else
			{
				_showSysDbs    = true;
				ShowSysDbsText = "Hide System DBs";
			}
			OnPropertyChanged("ShowSysDbsText");
		}
		public bool ShowSysDbs
		{
			get => _showSysDbs;
			set => _showSysDbs = value;
		}

		public string ShowSysDbsText { get; set; }
		
		public override async Task CallLoadChildren()
		{
			if (_azureServerVM.AzureServer == null)
				return;
			if (_isPopulatingChildren)
				return;

			_isPopulatingChildren = true;

			try
			{
				_dispatcher.BeginInvoke(new Action(() => { Mouse.OverrideCursor = Cursors.Wait; }));

				if (App.IsConnectedToPriteZaService)
				{
					// With the service connected, the names come from GetAzureDbs on a worker
					// thread and SyncDbNames applies them; otherwise the server model queries its
					// databases itself.
					List<string> dbs = await Task.Run(async () =>
                    {
	                    var res = await App.PriteZaServerProxy.Service.GetAzureDbs(AzureServer.Name);
                        return res;
                    });
					_azureServerVM.AzureServer.SyncDbNames(dbs);
				}
				else
				{
					await _azureServerVM.AzureServer.GetChildDbs();
				}

				lock (Children)
				{
					// Children is cleared and refilled from ChildAzureDbs while both collections
					// are locked, so readers of AzureDataBases never see a half-built list.
					Children.Clear();
					try
					{
						lock (_azureServerVM.AzureServer.ChildAzureDbs)
						{
							int count = _azureServerVM.AzureServer.ChildAzureDbs.Count;
							for (int i = 0; i < count; i++)
							{
								// Each database gets its own try, so one that fails to build a
								// node is logged and queued to the app while the rest are still
								// added.
								try
								{
									Children.Add(new DesktopAzureDbVM(_azureServerVM.AzureServer.ChildAzureDbs[i], _azureServerVM));
								}
								catch (Exception e)
								{
									string msg = "Adding azure child db error" + e.Message;
									logger.Error(msg);
									App.EnqueueException(e, msg);
								}
							}
						}
					}
					catch(Exception ex)
					{
						logger.Error(ex);
					}
				}
			}
			catch(Exception ex)
			{
				logger.Error(ex);
			}
			finally
			{
				// Runs on success and failure alike, so the cursor is restored and later loads are
				// not blocked by the guard flag.
				_dispatcher.BeginInvoke(new Action(() => { Mouse.OverrideCursor = null; }));
				_isPopulatingChildren = false;
			}
		}
	}
}
