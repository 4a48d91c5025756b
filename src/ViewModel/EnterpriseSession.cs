using System.Windows;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;

namespace quateRo.ViewModel
{
    /// <summary>
    /// A View Model for tracking specific SQL Server instances connected.
    /// </summary>
    public class EnterpriseSession : priteZaCommon.DTO.Sql.Connection
    {
        public EnterpriseSession()
        {          
        }

        /// <summary>
        /// A simple print friendly version of Server\Instance name.
        /// </summary>
        public string Instance { get; set; }
      
        /// <summary>
        /// Tree node of this connection as a SQL Server instance; AzureDbVM below holds the Azure
        /// SQL database counterpart.
        /// </summary>
        public quateRo.ViewModel.Sql.SqlServerVMDt SqlServerVm { get; set; }
        public quateRo.ViewModel.Azure.DesktopAzureDbVM AzureDbVM { get; set; }

    }
}
