/*
 * Direct-connection variant of the desktop sessions view-model; its constructor enables the
 * refresh icon, then disables it again when lite mode is on.
 */
using priteZaCommon.Model;
using priteZaCommon.Model.Azure;
using priteZaCommon.Vm.Azure;

namespace quateRo.ViewModel.Azure.AzureDbActivity
{
    public class AzureDbActivityDirectVM : AzureDbActivityDesktopBaseVM
    {
        public AzureDbActivityDirectVM(DesktopAzureDbVM sqlDbVM)
            : base(sqlDbVM)
        {
            this.EnableIcon();
            if (App.IsLiteModeEnabled)
                this.DisableIcon();
        }
    }
}
