/*
 * Keeps a growing, capped list of deadlocks for one server in a tree view item. Refresh first
 * checks the server's log settings and shows a UI error for each prerequisite that fails. When all
 * of them pass, it asks the parent server's log view model for deadlocks. It then adds only those
 * whose log time is not already listed and keeps at most 200 entries, dropping the oldest first.
 */
using priteZaCommon;
using priteZaCommon.Model;
using priteZaCommon.Model.Pg;
using priteZaCommon.Vm;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace quateRo.ViewModel.Pg
{
    public class PgServerDeadlocksVmDt : TreeViewItemVM
    {
        public PgServerVmDt ParentServerVm;
        public priteZaCommon.Model.Pg.PgServer.PgServerLog ServerLogModel;
        public PgDeadlock SelectedDeadlock { get; set; }
        public ObservableCollection<PgDeadlock> DeadLocksCollection { get; set; } = new ObservableCollection<PgDeadlock>();
        private bool hasRefreshed;
        private bool _isRefreshing;

        #region CTor

        public PgServerDeadlocksVmDt()
        { }

        /// <summary>
        /// The base gets a null parent view model, so the owning server is held in ParentServerVm
        /// instead. In lite mode, the greyed icon replaces the one EnableIcon just set.
        /// </summary>
        public PgServerDeadlocksVmDt(PgServerVmDt parentServer, bool lazyLoadChildren) : base(parentVm: null, lazyLoadChildren: lazyLoadChildren, enabledIconPath: "Images\\deadlock.png", disabledIconPath: "Images\\Greyed\\deadlock_grey.png", isLiteModeOpen: App.IsLiteModeEnabled)
        {
            ParentServerVm = parentServer;
            ServerLogModel = ParentServerVm.ServerModel.ServerLog;
            ControlTitle = ParentServerVm.Name + " Deadlocks";
            _enabledIconPath = "Images\\deadlock.png";
            _disabledIconPath = "Images\\Greyed\\deadlock_grey.png";
            EnableIcon();
            if (App.IsLiteModeEnabled)
                IconPath = _disabledIconPath;
        }

        #endregion

        public async Task Refresh()
        {
            if (ParentServerVm == null) return;
            if (ParentServerVm.ServerModel == null) return;
            // Overlapping calls return at once instead of waiting. The flag is reset in the
            // finally block, so an exception cannot leave later refreshes blocked.
            if (_isRefreshing) return;

            _isRefreshing = true;

            try
            {
                // Settings are only tested locally when there is no service connection. Otherwise
                // the flags already held on ServerLogModel.Settings are read as they stand.
                if (!App.IsConnectedToPriteZaService)
                {
                    await ServerLogModel.TestLogSettings();
                }

                ClearErrorMessages();
                if (!ServerLogModel.Settings.LoggingCollectorEnabled.IsEnabled)
                    AddErrorToUi("Logging Collector Not Enabled");
                if (!ServerLogModel.Settings.LoggingDestinationIncludesCsv.IsEnabled)
                    AddErrorToUi("Logging Destination Does NOT Include CSV");
                if (!ServerLogModel.Settings.FileFdwExtensionEnabled.IsEnabled)
                    AddErrorToUi("File Fdw Extension Not Enabled");
                if (!ServerLogModel.Settings.FileServerCreated.IsEnabled)
                    AddErrorToUi("File Server Not Created");

                // If any prerequisite fails, the method stops after listing the errors, and the
                // collection keeps whatever it held from earlier refreshes.
                if (!ServerLogModel.Settings.AllSettingsOk) return;

                // The parent's log view model fetches deadlocks either from the service or from
                // the server log, depending on the connection.
                var dds = await ParentServerVm.LogVmDt.RefreshDeadlocks();

                foreach (var dl in dds)
                {
                    // Deadlocks are identified by LogTime alone. A second deadlock with the same
                    // log time is skipped, so the first one seen wins.
                    if (DeadLocksCollection.Any(x => x.LogTime == dl.LogTime)) continue;

                    DeadLocksCollection.Add(dl);
                    // Adding the 201st entry removes index 0, the oldest one added, so the count
                    // settles at 200.
                    if (DeadLocksCollection.Count > 200)
                        DeadLocksCollection.RemoveAt(0);
                }

                // Set only when every prerequisite passed and the fetch loop finished without an
                // exception.
                hasRefreshed = true;
            }
            catch (Exception e)
            {
                _logger.Error("PgServerDeadlocksVmDt.Refresh", $"Exception: {e.Message}", e);
            }
            finally
            {
                _isRefreshing = false;
            }
        }
    }
}
