using miniDBACommon;
using miniDBACommon.Model;
using miniDBACommon.Vm;
using miniDBACommon.Model.Pg;
using miniDBACommon.Vm.Pg;
using miniDBACommon.Vm.Sql.SqlResultsVm;
using NLog;

namespace quateRo.ViewModel.Pg
{
    /// <summary>
    /// Session activity placed under a database node. The base is built from that database's parent
    /// server, so it shows server-wide sessions.
    /// </summary>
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
