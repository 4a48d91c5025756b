/*
 * A database-level activity node that reuses its parent server's activity view model and keeps a
 * reference to its own database node.
 */
using priteZaCommon;
using priteZaCommon.Model;
using priteZaCommon.Vm;
using priteZaCommon.Model.Pg;
using priteZaCommon.Vm.Pg;
using NLog;

namespace quateRo.ViewModel.Pg
{
    public class PgDbActivityVmDt : PgServerActivityVmDt
    {
        public PgDbVm ParentDbVm;
        public PgDbActivityVmDt(PgDbVm parentDb, bool lazyLoadChildren)
          : base(parentDb.ParentServerVM, lazyLoadChildren)
        {
            ParentDbVm = parentDb;
        }
    }
}
