using System.Collections.Generic;
using System.ComponentModel;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using quateRo.Model.Sql;

namespace quateRo.ViewModel.Sql;

public partial class WaitsVM
{
    private readonly BackgroundWorker bgwSetServerWaitsFlag;

    /// <summary>
    /// The server view model is assigned first, since the title, the event subscription and
    /// InitWaitsOverTime read it. Both busy indicators start visible and are cleared by the first
    /// and second handled refresh.
    /// </summary>
    public WaitsVM(SqlServerVMDt sqlServerVM) : base(null, true, "Images\\waits.png", "Images\\Greyed\\waits_grey.png", App.IsLiteModeEnabled)
    {
        SqlServerVM = sqlServerVM;
        SqlServer = (SqlServerDt)sqlServerVM.ServerModel;
        _controlTitle = sqlServerVM.ServerModel.DisplayName;

        ListTotalWaits = new AsyncObservableCollection<WaitTotal>();
        ListCurrentWaits = new AsyncObservableCollection<WaitChange>();
        ListAccumulatingWaits = new AsyncObservableCollection<WaitChange>();
        TotalWaitForPieChartList = new List<WaitForPieChart>();
        CurrentWaitForPieChartList = new List<WaitForPieChart>();
        AccumulatingWaitForPieChartList = new List<WaitForPieChart>();

        bgwSetServerWaitsFlag = new BackgroundWorker();
        bgwSetServerWaitsFlag.DoWork += BgwSetServerWaitsFlag_DoWork;

        WaitsAccessible = true;
        StartRefreshing();
        BusyIndicatorVisible = true;
        TwoRefreshesBusyIndicatorVisible = true;

        // Dispose removes this handler.
        SqlServerVM.DataRefreshed += SqlServerDataRefreshed;
        InitWaitsOverTime();
    }
}
