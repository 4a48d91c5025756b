/*
 * Two lock view models for an Azure database built on a shared base: the direct variant adds
 * nothing of its own, while the server variant replaces GetLocks so that locks are requested from
 * the service by server and database name instead.
 */
using priteZaCommon;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using System.Timers;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Azure;
using System.Threading.Tasks;
using priteZaCommon.Vm;

namespace quateRo.ViewModel.Azure
{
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

        public override async Task<List<SqlLock>> GetLocks()
        {
            try

            {
                // On failure the error is logged and ListLocks keeps its previous value;
                // HasRefreshed and the subtitle update still run either way.
                ListLocks = await Task.Run(async () =>
                {
                    var list = await App.PriteZaServerProxy.Service.GetAzureDbLocksAsync(AzureDb.ParentAzureServer.Name, AzureDb.Name);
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
