/*
 * An IndexVM node that carries the names of its server and database as public fields.
 */
using priteZaCommon;
using priteZaCommon.Vm;

namespace quateRo.ViewModel
{
    public class IndexTableVM : IndexVM
    {
        public string Server;
        public string Database;

        public IndexTableVM() : base()
        {
        }        
    }
}
