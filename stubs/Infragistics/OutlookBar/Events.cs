// Stand-in for Infragistics.Windows.OutlookBar.Events.SelectedGroupChangingEventArgs (Infragistics).
using System;

namespace Infragistics.Windows.OutlookBar.Events
{
    public class SelectedGroupChangingEventArgs : EventArgs
    {
        internal SelectedGroupChangingEventArgs(OutlookBarGroup current, OutlookBarGroup next)
        {
            CurrentSelectedOutlookBarGroup = current;
            NewSelectedOutlookBarGroup = next;
        }

        public OutlookBarGroup CurrentSelectedOutlookBarGroup { get; }

        public OutlookBarGroup NewSelectedOutlookBarGroup { get; }
    }
}
