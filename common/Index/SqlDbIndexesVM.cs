using System.Threading.Tasks;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// Tree node of a database's indexes. Indexes holds the lists; the refreshes here read them
    /// straight from the server, and the program's subclass routes them through the index manager.
    /// </summary>
    public class SqlDbIndexesVM : TreeViewItemVM
    {
        private SqlIndexes _indexes;

        public SqlDbIndexesVM()
        {
        }

        public SqlDbIndexesVM(SqlDb sqlDb)
        {
            Indexes = new SqlIndexes(sqlDb.ConnectionString, sqlDb.ParentSqlServer?.DisplayName, sqlDb.Name);
        }

        public SqlDbIndexesVM(AzureDb azureDb)
        {
            Indexes = new SqlIndexes(azureDb.ConnectionString, azureDb.ServerName, azureDb.Name) { IsAzure = true };
        }

        public SqlIndexes Indexes
        {
            get => _indexes;
            set
            {
                if (_indexes == value) return;
                _indexes = value;
                OnPropertyChanged(nameof(Indexes));
            }
        }

        public virtual async Task RefreshTotalUsage()
        {
            if (Indexes == null) return;
            await Indexes.RefreshTotalUsage();
            await Indexes.RefreshPartitions();
        }

        public virtual async Task RefreshUnused()
        {
            if (Indexes == null) return;
            await Indexes.RefreshUnused();
        }

        public virtual async Task RefreshMissing()
        {
            if (Indexes == null) return;
            await Indexes.RefreshMissing();
        }
    }
}
