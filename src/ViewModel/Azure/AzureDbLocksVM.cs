using miniDBACommon;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using System.Timers;
using miniDBACommon.DTO.Sql;
using miniDBACommon.Model.Azure;
using System.Threading.Tasks;
using miniDBACommon.Vm;

namespace quateRo.ViewModel.Azure
{
    /// <summary>
    /// Adds nothing to the base class. Only the server variant overrides lock retrieval.
    /// </summary>
    public class AzureDbLocksDirectVM : AzureDbLocksDesktopBaseVM
    {

        public AzureDbLocksDirectVM(DesktopAzureDbVM sqlDbVM) : base(sqlDbVM)
        {
        }
    }

    public class AzureDbLocksServerVM : AzureDbLocksDesktopBaseVM
    {
        public AzureDbLocksServerVM(DesktopAzureDbVM azDbVM) : base(azDbVM)
        {
        }

        /// <summary>
        /// Fetches locks from the central monitoring service. On failure the previous ListLocks is
        /// kept and returned. HasRefreshed and the sub-title are updated either way.
        /// </summary>
        public override async Task<List<SqlLock>> GetLocks()
        {
            try

            {
                ListLocks = await Task.Run(async () =>
                {
                    var list = await App.MiniDbaServerProxy.Service.GetAzureDbLocksAsync(AzureDb.ParentAzureServer.Name, AzureDb.Name);
                    return list;
                });
            }

            // If an espcially distruptive error occurs, we're done here
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            HasRefreshed = true;
            UpdateSubTitle();

            return ListLocks;
        }
    }
}
