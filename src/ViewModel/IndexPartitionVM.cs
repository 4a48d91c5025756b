/*
 * An IndexVM node that carries the server, database, table and index names locating it, as public
 * fields.
 */
using priteZaCommon;
using priteZaCommon.Vm;
using System;

namespace quateRo.ViewModel
{
    public class IndexPartitionVM : IndexVM
    {
        public string Server;
        public string Database;
        public string Table;
        public string Index;

        public IndexPartitionVM() : base()
        {

        }
    }
}
