/*
 * An IndexVM node that carries its server, database and table names and a PartitionNum integer as
 * public fields.
 */
using priteZaCommon;
using priteZaCommon.Vm;

namespace quateRo.ViewModel
{
    public class IndexIndexVM : IndexVM
    {
        public string Server;
        public string Database;
        public string Table;
        public int PartitionNum;

        public IndexIndexVM() : base()
        {
        }
    }
}
