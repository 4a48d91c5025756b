/*
 * UserControl subclass with no members or behaviour of its own.
 */
using System.Windows.Controls;

namespace quateRo.View
{
    public class priteZaUserControl : UserControl
    {
        public priteZaUserControl()
            : base()
        {

        }
    }
}
