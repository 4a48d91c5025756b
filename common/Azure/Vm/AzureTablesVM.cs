using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Azure;

namespace priteZaCommon.Vm.Azure
{
    /// <summary>
    /// The tables view of an Azure database: its tables, their sizes, partitions and relations,
    /// read directly from the database (the service-mode subclass fills Tables from the service).
    /// </summary>
    public class AzureTablesVM : TreeViewItemVM
    {
        /// <summary>Azure SQL Database runs the current engine, so the newest catalog queries apply.</summary>
        private const int AzureProductYear = 2022;

        public AzureTablesVM(AzureDbVM azureDbVm) : base(null, false)
        {
            ParentAzureDbVM = azureDbVm;
            AzureDb = azureDbVm?.AzureDb;
            if (AzureDb != null)
            {
                Tables = new Tables(AzureDb.Name, AzureDb.ConnectionString, AzureProductYear);
            }
        }

        public AzureDbVM ParentAzureDbVM { get; }
        public AzureDb AzureDb { get; }
        public Tables Tables { get; }

        public virtual async Task RefreshData()
        {
            if (Tables == null)
            {
                return;
            }
            await Tables.RefreshData();
            OnPropertyChanged(nameof(Tables));
        }

        public List<Table> GetTableList()
        {
            return Tables?.TableList;
        }

        public List<Partition> GetTablesPartitionList()
        {
            return Tables?.TablesPartitionList;
        }

        public void PopulatePartitionsListForTable(int objectId)
        {
            Tables?.PopulatePartitionsListForTable(objectId);
        }
    }
}
