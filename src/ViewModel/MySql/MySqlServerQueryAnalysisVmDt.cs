/*
 * Shows MySQL statement-analysis rows for one server in an observable collection bound to a
 * tree-view item. RefreshAnalysis fetches the rows from the remote service by server name when
 * connected, or asks the server model's Queries object otherwise. It then rebuilds the collection
 * from the model's StatementAnalysisList. IsBusy serves as both the busy indicator and the guard
 * against re-entry.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using priteZaCommon.Model.MySql.Dapper;
using priteZaCommon.Vm;

namespace quateRo.ViewModel.MySql
{
    public class MySqlServerQueryAnalysisVmDt : TreeViewItemVM
    {
        /// <summary>
        /// This is the backing field for IsBusy, and RefreshAnalysis reads it directly for its
        /// guard.
        /// </summary>
        private bool _isRefreshingAnalysis = false;
        public ObservableCollection<MySqlStatementAnalysis> StatementAnalysisList { get; set; } =
            new ObservableCollection<MySqlStatementAnalysis>();

        public bool HasRefreshed { get; set; }
        public MySqlServerVmDt ParentServerVm { get; set; }

        public MySqlServerQueryAnalysisVmDt(MySqlServerVmDt serverVm, bool lazyLoadChildren)
            : base(serverVm, lazyLoadChildren, @"Images\script_code.png", @"Images\Greyed\script_code_grey.png",
                App.IsLiteModeEnabled)
        {
            ParentServerVm = serverVm;
            // The base constructor also receives both icon paths and the lite flag, and IconPath
            // is then chosen again here: grey in lite mode, enabled otherwise.
            IconPath = _enabledIconPath;
            if (App.IsLiteModeEnabled)
            {
                IconPath = _disabledIconPath;
            }
        }

        /// <summary>True while a refresh is pending; the view shows its busy indicator from it.</summary>
        public bool IsBusy
        {
            get => _isRefreshingAnalysis;
            set
            {
                _isRefreshingAnalysis = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        /// <summary>
        /// Calls made while a refresh is pending return at once.
        /// </summary>
        public async Task RefreshAnalysis()
        {
            if (_isRefreshingAnalysis)
            {
                return;
            }

            IsBusy = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    // The service result is stored on the model so the copy below reads one
                    // property in both branches.
                    ParentServerVm.ServerModel.Queries.StatementAnalysisList =
                        await App.PriteZaServerProxy.Service.GetMySqlServerStatementAnalysis(
                            ParentServerVm.ServerModel.Name);
                }
                else
                {
                    await ParentServerVm.ServerModel.Queries.GetStatementAnalysis();
                }

                // Unlike the memory and InnoDB views, this is set only once the fetch has returned
                // without throwing. It is set before the copy starts.
                HasRefreshed = true;
                // Clearing after the fetch means a failed fetch leaves the earlier rows in place.
                StatementAnalysisList.Clear();
                foreach (MySqlStatementAnalysis item in ParentServerVm.ServerModel.Queries.StatementAnalysisList)
                {
                    StatementAnalysisList.Add(item);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            // This runs after both a successful refresh and a logged failure, which lowers the
            // busy indicator and reopens the guard.
            IsBusy = false;
        }
    }
}
