/*
 * Supplies the server-backed data for an Azure database's activity view. Most calls send the
 * parent server name and database name to the service proxy, and GetQueryPlan sends the fully
 * qualified database name. Refreshed sessions are stored on the shared AzureDb model first and
 * then copied into local state. Live stats compare a new node sample with the nodes kept from the
 * same request. Every method logs exceptions instead of throwing, so callers get stale, null or
 * unchanged values.
 */
using System;
using System.Windows;
using Infragistics.DataPresenter;
using Infragistics.Windows.DataPresenter;
using Microsoft.Extensions.DependencyInjection;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using quateRo.View.Azure;
using NLog;
using System.Threading.Tasks;

namespace quateRo.ViewModel.Azure.AzureDbActivity;

#region AzureDbActivityServerVM - for running via the server
public class AzureDbActivityServerVM : AzureDbActivityDesktopBaseVM
{
	public AzureDbActivityServerVM(DesktopAzureDbVM sqlDbVM) : base(sqlDbVM)
	{
		// default value
		IncludeQueryText = true;
		EnableIcon();
	}
	/// <summary>
	/// HasEverRefreshed is set after the try, so a failed fetch still counts as a refresh and the
	/// old sessions are kept.
	/// </summary>
	public override async Task RefreshSessionsAsync()
	{
		try
		{
			var sessions =
				await App.PriteZaServerProxy.Service.GetRefreshedAzureDbSessionsAsync(
					AzureDb.ParentAzureServer.Name, AzureDb.Name, IncludeQueryText);
			AzureDb.SetSessions(sessions);
			CopyDbSessionsToLocal();
		}
		catch (Exception ex)
		{
			_logger.Error(ex);
		}
		HasEverRefreshed = true;
	}
	public override async Task<SessionDetail> GetSessionDetailAsync(string spid, string planhandle)
	{
		try
		{
			SessionDetail = await App.PriteZaServerProxy.Service.GetAzureSessionDetailAsync(AzureDb.ParentAzureServer.Name,AzureDb.Name, spid, planhandle);
		}
		catch (Exception ex)
		{
			_logger.Error(ex);
		}
		// On failure SessionDetail is left unchanged, so the previous detail is returned.
		return SessionDetail;
	}
	public override async Task GetLiveSessionStatsAsync(int spid, int request, long interval = 0)
	{
		try
		{
			// The previous plan and the nodes of any other session or request are dropped before the
			// call; the same request's nodes stay, so the new sample's row rates are measured from them.
			NewLiveRequestNodes = null;
			LiveSessionPlanString  = null;
			LiveRequestNodes.RemoveAll(x => x.SessionId != spid || x.RequestId != request);
			NewLiveRequestNodes = (await App.PriteZaServerProxy.Service.GetAzureLiveSessionStatsAsync(
				AzureDb.ParentAzureServer.Name,AzureDb.Name, spid, request));
			// Zero means the measured gap between samples, truncated by the cast: 4.7 seconds
			// becomes 4.
			if (interval == 0)
				UpdateRequestNodeDetails((long)(AzureDb.ActualSecondsBetweenSamples));	// use the actual time between samples
			else
				UpdateRequestNodeDetails(interval);
		}
		catch (Exception ex)
		{
			_logger.Error(ex);
		}
	}
	public override async Task<string> GetQueryPlan(string planhandle)
	{
		try
		{
			var returnString = await App.PriteZaServerProxy.Service.GetExePlan(AzureDb.FullyQualifiedDbName, planhandle);
			return returnString;
		}
		catch (Exception e)
		{
			_logger.Error(e);
		}
		// Null signals a failed fetch, after the error is logged.
		return null;
	}
}
#endregion
