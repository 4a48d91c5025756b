/*
 * Builds the deadlock tree node for one Azure database and keeps a running collection of deadlocks
 * for it. Deadlocks arrive by two paths: an explicit RefreshDeadlocks call, which asks the service
 * when connected and queries SQL directly otherwise, and the database view model's DataRefreshed
 * event, which passes on the deadlocks the model already holds. Both paths end in
 * AddNewDeadlocksFromList, which merges by timestamp, caps the collection and rewrites the node
 * title with the count.
 */
using quateRo;
using quateRo.ViewModel.Sql;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Interfaces;
using priteZaCommon.Model;
using priteZaCommon.Vm;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading.Tasks;
using priteZaCommon.Model.Azure;

namespace quateRo.ViewModel.Azure
{
    public class AzureDbDeadlocksVM : TreeViewItemVM, IDeadlocksVM
    {

        #region state management fields

        /// <summary>
        /// Backing field for SelectedDeadlock; change notification is raised only through the
        /// property setter.
        /// </summary>
        private Deadlock _selectedDeadlock;

        public List<Deadlock> NewUnAlertedDeadlocks;
        public List<Deadlock> DeadLocksList { get; set; } = new List<Deadlock>();
        public AsyncObservableCollection<Deadlock> DeadLocksCollection { get; set; } = new AsyncObservableCollection<Deadlock>();
        public DesktopAzureDbVM AzureDbVM;
        private string _treeNodeTitle;
        private string _titleObjectName;
        private bool _isBusy;
        /// <summary>
        /// Deadlock source taken from the Azure database model in the constructor; used for the
        /// direct SQL query and for the list merged on each data refresh.
        /// </summary>
        private IDeadlocks _deadLocks;
        public bool HasRefreshed;
        private bool firstIteration = true;

        #endregion
        #region state management properties
        public Deadlock SelectedDeadlock
        {
            get { return _selectedDeadlock; }
            set
            {
                // Skipping equal values avoids raising PropertyChanged when the binding writes
                // back the same item.
                if (_selectedDeadlock == value)
                    return;

                _selectedDeadlock = value;
                OnPropertyChanged("SelectedDeadlock");
            }
        }

        public string TreeNodeTitle
        {
            get { return _treeNodeTitle; }
            set
            {
                if (_treeNodeTitle == value)
                    return;
                _treeNodeTitle = value;
                OnPropertyChanged("TreeNodeTitle");
            }
        }

        private string _controlTitle;
        public string ControlTitle { get { return _controlTitle; } }
        /// <summary>
        /// Read on every access from the parent server view model, so it follows that object's
        /// current name.
        /// </summary>
        public string ServerName { get { return AzureDbVM.ParentAzureServerVM.Name; } }

        public string TitleObjectName
        {
            get
            {
                return _titleObjectName;
            }
            set
            {
                if (_titleObjectName == value)
                    return;
                _titleObjectName = value;
                OnPropertyChanged("TitleObjectName");
            }
        }

        public bool IsBusy
        { 
            get { return _isBusy; }
            set
            {
                if (_isBusy == value)
                    return;

                _isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }
        #endregion

        public AzureDbDeadlocksVM(DesktopAzureDbVM sqlDbVM) : base(null, true)
        {
            // AzureDbVM must be set before _deadLocks, which is read through it two lines below.
            this.AzureDbVM = sqlDbVM;
            TitleObjectName = sqlDbVM.DbName;
            _deadLocks = AzureDbVM.AzureDb.Deadlocks;

            // to make the app run better in lite mode, disables some icons:
            _enabledIconPath = "Images\\deadlock.png";
            _disabledIconPath = "Images\\Greyed\\deadlock_grey.png";

            EnableIcon();
            if (App.IsLiteModeEnabled)
            {
                DisableIcon();
            }

            TreeNodeTitle = "Deadlocks";
            // From here on, every data refresh of the database view model merges the model's
            // existing deadlocks into the collection without a new query.
            sqlDbVM.DataRefreshed += SqlDbVM_DataRefreshed;
        }

        private void SqlDbVM_DataRefreshed(object sender, EventArgs e)
        {
            this.AddNewDeadlocksFromList(_deadLocks.ExistingDeadlocks);
        }

        /// <summary>
        /// Exceptions from either source are logged and swallowed, so IsBusy is cleared and
        /// HasRefreshed is set even when the fetch fails; in that case DeadLocksList keeps its
        /// previous contents and is what gets returned.
        /// </summary>
        public async Task<List<Deadlock>> RefreshDeadlocks(int commandTimeoutSeconds)
        {
            IsBusy = true;

            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    // When connected to the service, deadlocks are requested by parent server name
                    // and database name.
                    this.DeadLocksList = await App.PriteZaServerProxy.Service.GetAzureDbDeadLocks(this.AzureDbVM.AzureDb.ParentAzureServer.Name, AzureDbVM.DbName);
                }
                else
                {
                    this.DeadLocksList = await _deadLocks.GetDeadLocksFromSql(60);
                }

                AddNewDeadlocksFromList(this.DeadLocksList);
            }
            // If an espcially distruptive error occurs, we're done here
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            IsBusy = false;
            HasRefreshed = true;


            return this.DeadLocksList;
        }
        /// <summary>
        /// Merges a detected list into DeadLocksCollection, treating any deadlock whose Time
        /// matches an entry already held as a duplicate.
        /// </summary>
        public void AddNewDeadlocksFromList(List<Deadlock> detectedList)
        {
            // Newest first, so when several new entries arrive together the most recent is added
            // first.
            List<Deadlock> list = detectedList.Distinct().OrderByDescending(x => x.Time).ToList();
            foreach (Deadlock detected in list)
            {
                // Identity here is the Time value alone: two different deadlocks with the same
                // timestamp keep only the first one seen.
                Deadlock existing = DeadLocksCollection.FirstOrDefault(x => x.Time == (detected.Time));
                if (existing == null)
                {
                    DeadLocksCollection.Add(detected);
                    // Caps the collection at 100: with 100 held, adding one gives 101 and the
                    // entry at index 0 is removed, leaving 100 again.
                    if (DeadLocksCollection.Count > 100)
                    {
                        DeadLocksCollection.RemoveAt(0);
                    }
                }
            }

            if (DeadLocksCollection.Count > 0)
            {
                // For example three held deadlocks give the title "Deadlocks (3)"; an empty
                // collection falls back to the bare "Deadlocks".
                TreeNodeTitle = string.Format("Deadlocks ({0})", DeadLocksCollection.Count);
            }
            else
            {
                TreeNodeTitle = "Deadlocks";
            }
        }


    }
}
