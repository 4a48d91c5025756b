/*
 * XamDataGrid subclass whose constructor appends one extra item to the context menu the grid
 * already has.
 */
using System.Windows;
using System.Windows.Controls;
using Infragistics.Controls.Menus;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using priteZaCommon;

namespace quateRo.View
{
    public class priteZaGrid : XamDataGrid
    {
        public priteZaGrid() : base()
        {

            XamMenuItem xm = new XamMenuItem();
            xm.Header = "Boff!";
            this.ContextMenu.Items.Add(xm);
        }
    }
}
