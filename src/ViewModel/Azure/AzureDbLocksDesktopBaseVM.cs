/*
 * Desktop locks view for an Azure database: on top of AzureDbLocksVM it adds a change-notifying
 * title and busy-indicator flag, and it sets the title and the lock icons, greyed in lite mode.
 */
using priteZaCommon;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm.Azure;
using priteZaCommon.Vm.Sql;
using Task = System.Threading.Tasks.Task;
using Infragistics.Documents.Excel;
using Infragistics.Windows.DataPresenter.ExcelExporter;
using System.Windows.Threading;
using System.Windows;

namespace quateRo.ViewModel.Azure
{
	public class AzureDbLocksDesktopBaseVM : AzureDbLocksVM
	{
		private string _controlTitle;
		private bool displayBusyIndicator;
		public string ControlTitle { 
			get { return _controlTitle; }
			set { 
				// Both setters raise PropertyChanged only when the value actually changes, so
				// assigning the same value causes no UI update.
				if (_controlTitle == value)
					return;
				_controlTitle = value;
				OnPropertyChanged("ControlTitle");
			}
		}
		public bool DisplayBusyIndicator
		{
			get => displayBusyIndicator;
			set
			{
				if (displayBusyIndicator == value)
					return;
				displayBusyIndicator = value;
				OnPropertyChanged("DisplayBusyIndicator");
			}
		}
		public AzureDbLocksDesktopBaseVM(DesktopAzureDbVM azDbVM) : base(azDbVM)
		{
			_controlTitle      = azDbVM?.Name + " > Locks";
			SubTitleLabel      = "";
			_enabledIconPath   = @"Images\lock.png";
			_disabledIconPath  = @"Images\Greyed\lock_grey.png";
			EnableIcon();

			if (App.IsLiteModeEnabled)
				DisableIcon();
		}
	}
}
