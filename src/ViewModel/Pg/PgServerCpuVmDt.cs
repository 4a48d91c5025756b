/*
 * A Postgres server CPU node that sets its chip icon and greyed chip icon, then enables the icon.
 */
using priteZaCommon;
using priteZaCommon.Model;
using priteZaCommon.Vm;
using priteZaCommon.Model.Pg;
using priteZaCommon.Vm.Pg;

namespace quateRo.ViewModel.Pg
{
    public class PgServerCpuVmDt : PgServerCpuVm
    {
        public PgServerCpuVmDt(PgServerVm parent, bool lazyLoadChildren)
          : base(parent, lazyLoadChildren)
        {
            _enabledIconPath = "Images\\chip.png";
            _disabledIconPath = "Images\\Greyed\\chip_grey.png";
            EnableIcon();
        }
    }   
}
