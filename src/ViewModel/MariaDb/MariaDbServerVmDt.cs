/*
 * Specializes the MySQL server view model for MariaDB. All constructor arguments pass to the base
 * unchanged, then the shared server model is flagged as MariaDB and the instance type and tree
 * icons are overridden.
 */
using priteZaCommon;
using quateRo.ViewModel.MySql;
using System.Xml.Linq;

namespace quateRo.ViewModel.MariaDb
{
    public class MariaDbServerVmDt : MySqlServerVmDt
    {


        public MariaDbServerVmDt(string name, string username, string password, string osUsername, string osPassword, int interval, XElement serverConfigXml = null, bool isDirect = true, bool isLicensed = false) 
            : base(name, username, password, osUsername, osPassword, interval, serverConfigXml, isDirect, isLicensed)
        {
            ServerModel.IsMariaDb = true;
        }
        public override InstanceType InstanceType => InstanceType.MariaDb;
        protected override void SetupDesktopUi()
        {
            // Base setup runs first, so these three paths overwrite any it assigned.
            base.SetupDesktopUi();
            _enabledIconPath = "Images\\mariadb2.png";
            _disabledIconPath = "Images\\mariadb_disconnected.png";
            _stoppedIconPath = "Images\\mariadb_stopped.png";
        }
    }
}
