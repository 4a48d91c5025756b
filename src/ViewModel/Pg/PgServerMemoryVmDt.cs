/*
 * Server memory view model that adds nothing to PgServerMemoryVm beyond forwarding its constructor
 * arguments.
 */
using priteZaCommon.Vm.Pg;

namespace quateRo.ViewModel.Pg
{
    public class PgServerMemoryVmDt : PgServerMemoryVm
    {
        public PgServerMemoryVmDt(PgServerVm parent, bool lazyLoadChildren) : base(parent, lazyLoadChildren)
        { }

        #region Methods

        #endregion
    }
}
