using priteZaCommon.Model.Azure;

namespace priteZaCommon.Vm.Azure
{
    /// <summary>
    /// The memory view of an Azure database. Its charts use the database node's counters and
    /// rolling averages (AzureDbVM.RACountersDic).
    /// </summary>
    public class AzureDbMemoryVM : TreeViewItemVM
    {
        public AzureDbMemoryVM(AzureDbVM azureDbVm) : base(null, false)
        {
            AzureDbVM = azureDbVm;
            AzureDb = azureDbVm?.AzureDb;
        }

        public AzureDbVM AzureDbVM { get; }
        public AzureDb AzureDb { get; }
    }
}
