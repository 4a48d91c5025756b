using System.Windows;
using priteZaCommon.Model;
using priteZaCommon.Model.Pg.Db;
using priteZaCommon.Vm.Pg;
using priteZaCommon.Vm.Sql;

namespace quateRo.ViewModel.Pg
{
    public class PgDbVmDt : PgDbVm
    {
        /// <summary>
        /// Binds the desktop blue and greyed database icons. Lite mode is taken from
        /// App.IsLiteModeEnabled.
        /// </summary>
        public PgDbVmDt(PgDb dbModel, PgServerVmDt parentPgServerVM)
            : base(dbModel, parentPgServerVM, true, "Images\\database_blue.png",  "Images\\Greyed\\database_grey.png", App.IsLiteModeEnabled)
        { }
    }
}
