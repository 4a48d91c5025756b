using System;
using miniDBACommon;
using miniDBACommon.DTO.Sql;
using miniDBACommon.Interfaces;
using miniDBACommon.Vm;
using quateRo.ViewModel.Ssh;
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
