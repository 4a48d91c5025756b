/*
 * Builds the session view of one SQL Server. It casts the server view model and its model to their
 * Dt types, creates the session and request collections empty, and then follows the server view
 * model's DataRefreshed event.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using quateRo.Model.Sql;
using NLog;

namespace quateRo.ViewModel.Sql
{
    public partial class SqlServerActivityVM
    {
        /// <summary>
        /// Sessions of the given server; refreshes follow the server view model's DataRefreshed,
        /// which Dispose unhooks.
        /// </summary>
        public SqlServerActivityVM(priteZaCommon.Vm.Sql.SqlServerVM sqlServerVM)
            : base(null, true, "Images\\connect.png", "Images\\Greyed\\connect_grey.png", App.IsLiteModeEnabled)
        {
            logger = LogManager.GetCurrentClassLogger();
            // Both casts throw InvalidCastException if the view model or its model is not of the
            // Dt type.
            SqlServerVM = (SqlServerVMDt)sqlServerVM;
            SqlServer = (SqlServerDt)sqlServerVM.ServerModel;
            _controlTitle = sqlServerVM.ServerModel.DisplayName;

            SessionsNoRequests = new ObservableCollection<SessionRequest>();
            Requests = new ObservableCollection<SessionRequest>();
            BlockingRequests = new ObservableCollection<SessionRequest>();
            BlockedRequests = new ObservableCollection<SessionRequest>();
            SessionsCollection = new ObservableCollection<SessionRequest>();
            SessionRequests = new ObservableCollection<SessionRequest>();
            // The tree map starts on the very same collection instance as SessionsNoRequests.
            CurrentTreeMapSourceRequests = SessionsNoRequests;
            LiveRequestNodes = new List<LiveQueryNode>();

            // Subscribed last, once every collection exists.
            SqlServerVM.DataRefreshed += SqlServerDataRefreshed;
        }
    }
}
