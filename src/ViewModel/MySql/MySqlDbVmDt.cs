/*
 * Tree node for one database, passing its model and parent to the base with fixed icon paths and
 * the Lite-mode flag.
 */
using priteZaCommon.Model.MySql.Db;
using priteZaCommon.Vm.MySql;

namespace quateRo.ViewModel.MySql
{
    public class MySqlDbVmDt : MySqlDbVm
    {
        public MySqlDbVmDt(MySqlDb dbModel, MySqlServerVmDt parentPgServerVM) :
            base(dbModel, parentPgServerVM, true, "Images\\database_blue.png", "Images\\Greyed\\database_grey.png", App.IsLiteModeEnabled)
        {
        }

    }
}
