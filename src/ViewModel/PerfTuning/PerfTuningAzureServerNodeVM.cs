/*
 * Wraps an Azure server view model as a performance-tuning tree node that shows the server-level
 * panels and hides the fragmentation panel. The constructor copies the server's name and model.
 * RefreshData fetches nothing: it rewrites every tab header from the current sizes of the
 * inherited collections and the slow-query list, then clears the refreshing flag.
 */
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Vm.Azure;
using System.Threading.Tasks;
using System.Windows;

namespace quateRo.ViewModel.PerfTuning
{
    public class PerfTuningAzureServerNodeVM : PerfTuningNodeVM
    {
        private AzureServerVM AzureServerVm { get; set; }
        private priteZaCommon.Model.Azure.AzureServer AzureServer { get; set; }
        public AsyncObservableCollection<QueryStoreQuery> QueryStoreQueries { get; set; } = new AsyncObservableCollection<QueryStoreQuery>();
        public AsyncObservableCollection<IndexMissing> MissingIndexes { get; set; } = new AsyncObservableCollection<IndexMissing>();
        public AsyncObservableCollection<IndexUnused> UnusedIndexes { get; set; } = new AsyncObservableCollection<IndexUnused>();
        public PerfTuningAzureServerNodeVM(AzureServerVM azureServerVm)
        {
            AzureServerVm = azureServerVm;
            // The null-conditional keeps AzureServer null when no view model is passed, but the
            // next line still reads Name directly.
            AzureServer = AzureServerVm?.AzureServer;
            Name = AzureServerVm.Name;

            SchemaObject = azureServerVm;
            ShowFragUI = false;
            ShowServerLevelUI = true;
            IsBusyFrag = false;
        }

        public async override Task RefreshData()
        {
            TabHeaderNumberSummary = $"({TuningSuggestions.Count})";
            TabHeaderNumberDeadlocks = $"({Deadlocks.Count})";
            TabHeaderNumberBlockers = $"({Blockers.Count})";
            // The fragmented-index header is left blank rather than counted, matching ShowFragUI
            // being turned off in the constructor.
            TabHeaderNumberFragmentedIndexes = $"";
            TabHeaderNumberMissingIndexes = $"({DbMissingIndexCountsDic.Count})";
            TabHeaderNumberResourcePressure = $"({ResourcePressuresDic.Count})";
            TabHeaderNumberSlowQueries = $"({QueryStoreQueries.Count})";
            TabHeaderNumberUnusedIndexes = $"({DbUnusedIndexCountsDic.Count})";
            TabHeaderGeneralWarnings = $"({HealthChecks.Count})";
            IsBusyRefreshing = false;
        }
    }

}
