/*
 * Adapts the SQL index view model to an Azure database node in the desktop tree. The constructor
 * fills in the server and database names, the title and the icons. It sends index exceptions to
 * the app-wide handler and binds two collection views to the current and total usage lists. When
 * the database model raises DataRefreshed, current usage is reloaded on a worker thread.
 */
using System;
using Infragistics.Documents.Excel;
using System.Windows.Data;
using System.Windows;
using System.Windows.Documents;
using System.Threading.Tasks;
using priteZaCommon;
using priteZaCommon.Model.Sql;
using Infragistics.Windows.DataPresenter.ExcelExporter;
using priteZaCommon.Model.Azure;
using quateRo.ViewModel.Sql;

namespace quateRo.ViewModel.Azure
{
	public class AzureDbIndexesVMDt : SqlDbIndexesVM
	{
		public AzureDb AzureDb { get; set; }
		public DesktopAzureServerVM ParentAzureServerVM { get; set; }

		public AzureDbIndexesVMDt(AzureDb azureDb, DesktopAzureServerVM parentAzureServerVM) : base(azureDb)
		{
			AzureDb               = azureDb;
			ParentAzureServerVM   = parentAzureServerVM;
			ServerName            = azureDb.ParentAzureServer.Name;
			DbName            = AzureDb?.Name;
			_instanceType = InstanceType.AzureSql;
			Indexes.ExceptionEmitted += new ExceptionEmittedEventHandler(App.HandleExceptionsEmitted);
			_controlTitle      = azureDb.Name + " > Indexes";
			_enabledIconPath   = @"Images\chart_organisation.png";
			_disabledIconPath  = @"Images\Greyed\chart_organisation_grey.png";
			EnableIcon();

			if (App.IsLiteModeEnabled)
				DisableIcon();

			AzureDb.DataRefreshed += AzureDbDataRefreshed;
			CurrentIndexesViewSource = new CollectionViewSource { Source = Indexes.ListCurrentUsageStats };
			TotalIndexesViewSource    = new CollectionViewSource { Source = Indexes.ListTotalUsageStats };
			ShowStaleCurrentIndexesWarning = true;
		}

		private async void AzureDbDataRefreshed(object sender, EventArgs e)
		{
			// Refreshes for a node that is not selected are dropped, and even when it is selected,
			// RefreshCurrentUsageFlag must be set before the reload runs.
			if (!IsSelected) return;
			
			if (RefreshCurrentUsageFlag)
				await Task.Run(() => RefreshCurrent());
		}

		public override bool IsHeavyServiceQueryingAllowed()
		{
			return true;
		}
	}
}
