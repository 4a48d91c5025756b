using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using priteZaCommon.DTO.Azure;
using priteZaCommon.Model.Azure;

namespace priteZaCommon.Vm.Azure
{
    /// <summary>
    /// One elastic pool of an Azure server: the hourly average and peak resource use of the pool
    /// and of each of its databases over the last week, one series at a time (SetSelectedDb).
    /// </summary>
    public class AzureElasticPoolVM : TreeViewItemVM
    {
        private const int HistoryDays = 7;

        private string _uiTitle;
        private string _allDatabasesComboText = "All Databases";
        protected DateTime _lastHourlyPoolResourceDataRefresh = DateTime.MinValue;

        public AzureElasticPoolVM(AzureServerVM parentServerVm, string poolName) : base(null, false)
        {
            ParentServerVM = parentServerVm;
            PoolName = poolName;
        }

        public AzureServerVM ParentServerVM { get; }
        public string PoolName { get; set; }
        public bool HasRefreshed { get; protected set; }

        public AsyncObservableCollection<string> DbComboList { get; } = new AsyncObservableCollection<string>();
        public List<AzureDbMetaData> DbMetaDataList { get; } = new List<AzureDbMetaData>();

        /// <summary>Every hourly row read: the pool's (DbName null) and its databases'.</summary>
        public List<AzurePoolResourceStat> HourlyPoolResourceStats { get; set; } = new List<AzurePoolResourceStat>();

        /// <summary>The rows of the selected database, or of the pool, oldest first.</summary>
        public List<AzurePoolResourceStat> HourlyMaxAvgResourceStats { get; private set; } = new List<AzurePoolResourceStat>();

        public string UiTitle
        {
            get => _uiTitle;
            set
            {
                if (_uiTitle == value) return;
                _uiTitle = value;
                OnPropertyChanged(nameof(UiTitle));
            }
        }

        public string AllDatabasesComboText
        {
            get => _allDatabasesComboText;
            set
            {
                if (_allDatabasesComboText == value) return;
                _allDatabasesComboText = value;
                OnPropertyChanged(nameof(AllDatabasesComboText));
            }
        }

        /// <summary>Direct mode: reads the history from master through the server model.</summary>
        protected virtual async Task GetPoolResourceHistory()
        {
            var server = ParentServerVM?.AzureServer;
            if (server == null)
            {
                return;
            }
            HourlyPoolResourceStats = await Task.Run(() => server.GetPoolResourceHistory(PoolName, HistoryDays));
            _lastHourlyPoolResourceDataRefresh = DateTime.Now;
        }

        public async Task RefreshDataAsync()
        {
            try
            {
                await GetPoolResourceHistory();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Elastic pool history failed: " + PoolName);
            }
            HasRefreshed = true;
        }

        /// <summary>
        /// Shows the rows of one database; no name (or the all-databases text) shows the pool's.
        /// </summary>
        public void SetSelectedDb(string dbName = null)
        {
            bool pool = string.IsNullOrEmpty(dbName) || dbName == AllDatabasesComboText;
            var stats = HourlyPoolResourceStats ?? new List<AzurePoolResourceStat>();
            HourlyMaxAvgResourceStats = stats
                .Where(x => pool ? x.DbName == null : x.DbName == dbName)
                .OrderBy(x => x.Time)
                .ToList();
            OnPropertyChanged(nameof(HourlyMaxAvgResourceStats));
        }
    }
}
