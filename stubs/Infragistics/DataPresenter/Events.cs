// Stand-in for the event args of Infragistics.Windows.DataPresenter.Events (Infragistics DataPresenter).
using System;

namespace Infragistics.Windows.DataPresenter.Events
{
    /// <summary>
    /// Empty in this stub, unlike Infragistics, whose args carry the cell and can cancel
    /// activation.
    /// </summary>
    public class CellActivatingEventArgs : EventArgs
    {
    }

    public class CellActivatedEventArgs : EventArgs
    {
        internal CellActivatedEventArgs(Cell cell)
        {
            Cell = cell;
        }

        public Cell Cell { get; }
    }

    public class CellChangedEventArgs : EventArgs
    {
    }
}
