/*
 * Builds the desktop health-check view for one Azure database, with its title and icons set in the
 * constructor. A refresh fetches checks from the connected service on a thread-pool task, or from
 * the local _healthchecks collector when there is no service. It then syncs them into
 * HealthChecksCollection, records the elapsed time and sorts ListDbHealthChecks by SortOrder.
 * IsTestHealthChecksBusy stops a second call from overlapping, and the finally block clears it
 * even after a logged failure.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using priteZaCommon;
using quateRo.ViewModel.Sql;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Vm;

namespace quateRo.ViewModel.Azure;

public class AzureDbHealthCheckVMDt : priteZaCommon.Vm.Azure.AzureDbHealthCheckVM
{
	public AzureDbHealthCheckVMDt(DesktopAzureDbVM azureDbVm) : base(azureDbVm)
	{
		ControlTitle	=	AzureDb.Name + " > Database Health Check";
		_enabledIconPath = "Images\\heart.png";
		_disabledIconPath = "Images\\Greyed\\database_healthcheck_grey.png";
		EnableIcon();
	}

	public override async Task RefreshHealthChecks()
	{
		App.AddFeatureUse("RefreshAzDBHealthChecks"); 
		// bail out if we are already collecting in this thread!
		// ..prevents manually re-activating this tags at the same time as it's being refreshed
		if (IsTestHealthChecksBusy)	{ return; }
		IsTestHealthChecksBusy			= true;
		// The collection is cleared before the fetch, so a failed refresh leaves it empty and
		// HasRefreshed unchanged.
		HealthChecksCollection.Clear();
		try
		{
			var st = DateTime.Now;
			if (App.IsConnectedToPriteZaService)
			{
				var hc = await Task.Run(async () => 
				{
					return await App.PriteZaServerProxy.Service.RequestAzureDbHealthChecks(AzureDb.ServerName, AzureDb.Name, DbHealthcheckMode.All);
				});
				SyncHcListToCollection(hc);
			}
			else
			{
				await _healthchecks.RefreshHealthChecks();
				ListDbHealthChecks = _healthchecks.HealthChecksList;
				SyncHcListToCollection(_healthchecks.HealthChecksList);
			}
			App.AddOperationTime("AzureDBHealthChecks", st);
			ListDbHealthChecks	= ListDbHealthChecks.OrderBy(n => n.SortOrder).ToList();
			HasRefreshed		= true;
		}
		catch (Exception e)
		{
			_logger.Error(e, "RefreshHealthChecks");
		}
		finally
		{
			IsTestHealthChecksBusy = false;
		}
	}
}
