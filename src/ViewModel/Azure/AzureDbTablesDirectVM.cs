/*
 * Two table view models for an Azure database built on a shared base. The direct variant keeps the
 * base behaviour, while the server variant overrides RefreshData to fetch table data from the
 * service on a worker thread, load it into Tables and then compute related tables.
 */
using priteZaCommon;
using priteZaCommon.Model.Azure;
using System;
using System.Threading.Tasks;

namespace quateRo.ViewModel.Azure
{
    public class AzureDbTablesDirectVM : AzureDbTablesDesktopBaseVM
    {
        public AzureDbTablesDirectVM(DesktopAzureDbVM azDbVM) : base(azDbVM)
        {
        }
    }

    public class AzureDbTablesServerVM : AzureDbTablesDesktopBaseVM
    {
        public AzureDbTablesServerVM(DesktopAzureDbVM azDbVM) : base(azDbVM)
        {
        }


        public override async Task RefreshData()
        {
            // Nothing is fetched until Tables exists, and a refresh already in progress makes
            // later calls return at once instead of overlapping.
            if (Tables == null)
            {
                return;
            }

            if (IsBusyRefreshingData)
            {
                return;
            }

            IsBusyRefreshingData = true;


            try
            {
                var blob = await Task.Run(async () =>
                {
                    var tableResponse = await App.PriteZaServerProxy.Service.GetAzureDbTables(AzureDb.ParentAzureServer.Name, AzureDb.Name).ConfigureAwait(false);


                    return tableResponse;
                });


                Tables.SetDataFromService(blob);

                // Runs only after the service data has been applied to Tables.
                Tables.CalculateRelatedTables();
            }

            // If an espcially distruptive error occurs, we're done here
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            // Reached after a logged error too, so a failed fetch does not block later refreshes.
            IsBusyRefreshingData = false;
        }
    }
}
