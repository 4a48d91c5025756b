using System.Collections.Generic;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.Sql;

namespace quateRo.ViewModel.Sql
{
    public partial class SqlDbIndexesVM
    {
        /// <summary>
        /// A SQL Server database's indexes: current usage follows the parent server's refreshes.
        /// </summary>
        public SqlDbIndexesVM(SqlDb db, priteZaCommon.Vm.Sql.SqlServerVM parent) : base(db)
        {
            ParentSqlServerVM = parent;
            _instanceType = InstanceType.SqlServer;
            CreateLists();
            SetupUi(db);
            parent.DataRefreshed += SqlServerDataRefreshed;
        }

        /// <summary>
        /// For an Azure database; the subclass sets the instance type and the rest.
        /// </summary>
        protected SqlDbIndexesVM(AzureDb db) : base(db)
        {
            CreateLists();
        }

        private void CreateLists()
        {
            TotalUsageStats = new AsyncObservableCollection<IndexUsageStat>();
            ListIndexFragPartitions = new AsyncObservableCollection<FragmentIndex>();
            FragmentedIndexes = new List<FragmentIndex>();
        }
    }
}
