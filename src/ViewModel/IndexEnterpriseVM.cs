/*
 * An IndexVM subtype that adds nothing to the base constructor's defaults.
 */
using priteZaCommon;
using priteZaCommon.Vm;

namespace quateRo.ViewModel
{
    public class IndexEnterpriseVM : IndexVM
    {
        public IndexEnterpriseVM() : base()
        {

        }
    }
}
