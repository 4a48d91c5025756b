/*
 * An IndexVM node that adds a public Server field and writes a debug trace line on construction.
 */
using priteZaCommon;
using priteZaCommon.Vm;
using System.Diagnostics;

namespace quateRo.ViewModel
{
    public class IndexDatabaseVM : IndexVM
    {
        public string Server;        

        public IndexDatabaseVM() : base()
        {
            Debug.WriteLine("hello");
        }
    }
}
