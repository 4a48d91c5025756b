/*
 * Waits view model contract: it holds total, current and accumulating wait collections with
 * matching pie chart lists, the request list and waits over time, and exposes a DataRefreshed
 * event. StartRefreshing and StopRefreshing control refreshing, ClearAccumulatingWaits empties the
 * accumulating set, and two flags report skipped waits and unknown-wait debug listing.
 */
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;
using quateRo.ViewModel.Sql;
using System;
using System.Collections.Generic;
using System.Windows;

namespace quateRo.ViewModel
{
    public interface IWaitsVM
    {
        bool WaitsBeingSkipped { get; set; }
        void ClearAccumulatingWaits();
        bool DebugListedUnknownWaits { get; set; }
        event EventHandler DataRefreshed;
        AsyncObservableCollection<WaitTotal> ListTotalWaits { get; set; }
        AsyncObservableCollection<WaitChange> ListCurrentWaits { get; set; }
        AsyncObservableCollection<WaitChange> ListAccumulatingWaits { get; set; }
        List<Request> ListRequests { get; set; }
        List<WaitForPieChart> TotalWaitForPieChartList { get; set; }
        List<WaitForPieChart> CurrentWaitForPieChartList { get; set; }
        List<WaitForPieChart> AccumulatingWaitForPieChartList { get; set; }
        List<WaitsOverTime> WaitsOverTimeList { get; set; }
        string ServerName { get; }

        void StopRefreshing();
        void StartRefreshing();
    }
}
