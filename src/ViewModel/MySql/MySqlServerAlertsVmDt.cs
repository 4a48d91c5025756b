/*
 * Alerts tree node for a server. It hands the server's instance type, model, name and
 * configuration XML to the desktop alerter base, and routes the model's DataRefreshed event to the
 * base Model_DataRefreshed handler.
 */
using priteZaCommon;
using priteZaCommon.Model.Pg;
using priteZaCommon.Vm;
using System.Xml.Linq;
using priteZaCommon.Vm.MySql;

namespace quateRo.ViewModel.MySql
{
    public class MySqlServerAlertsVmDt : DesktopAlerterVM
    {
        public MySqlServerAlertsVmDt(MySqlServerVmDt parent, XElement serverConfigXml) 
            : base(parent.InstanceType, parent.ServerModel, parent.ServerModel.Name, serverConfigXml)
        {
            parent.ServerModel.DataRefreshed += Model_DataRefreshed;

            IconPath = _enabledIconPath;
            if (App.IsLiteModeEnabled)
                IconPath = _disabledIconPath;
        }
    }
}
