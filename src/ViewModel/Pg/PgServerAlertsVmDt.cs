/*
 * An alerter node for a Postgres server that configures the base alerter from the server model and
 * is fed by each parent data refresh.
 */
using System.Xml.Linq;
using priteZaCommon;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Pg;

namespace quateRo.ViewModel.Pg
{
    public class PgServerAlertsVmDt : DesktopAlerterVM
    {
        public PgServerAlertsVmDt(PgServerVm parent, XElement serverConfigXml)
            : base(priteZaCommon.InstanceType.Postgres, parent.ServerModel, parent.ServerModel.Name, serverConfigXml)
        {
            parent.DataRefreshed += Model_DataRefreshed;
        }
    }
}
