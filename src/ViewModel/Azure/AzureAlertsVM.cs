/*
 * Exposes a settable AzureServerVM property; the constructor and the async handler for server data
 * refreshes run no code, so only callers set the property.
 */
using System;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Interfaces;
using priteZaCommon.Vm;
using NLog;
using SendGrid;

namespace quateRo.ViewModel.Azure;

public class AzureAlertsVM
{
	public DesktopAzureServerVM AzureServerVM { get; set; }
	public AzureAlertsVM(DesktopAzureServerVM azureServerVM)
	{
	}
	private async void AzureServerDataRefreshed(object sender, EventArgs e)
	{
	}
}
