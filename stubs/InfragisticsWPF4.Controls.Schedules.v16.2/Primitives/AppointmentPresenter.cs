// Stand-in for Infragistics.Controls.Schedules.Primitives.AppointmentPresenter (Infragistics schedules): the
// element that shows one appointment in a calendar view; pressing it selects the appointment.
using System.Windows.Controls;
using System.Windows.Input;

namespace Infragistics.Controls.Schedules.Primitives
{
    public class AppointmentPresenter : ContentControl
    {
        private readonly XamOutlookCalendarView view;

        public AppointmentPresenter()
        {
        }

        internal AppointmentPresenter(XamOutlookCalendarView view, ActivityBase activity)
        {
            this.view = view;
            Activity = activity;
            Padding = new System.Windows.Thickness(2, 0, 2, 0);
        }

        internal ActivityBase Activity { get; }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (view != null && Activity != null)
            {
                view.SelectActivity(Activity);
            }
            base.OnPreviewMouseLeftButtonDown(e);
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (view != null && Activity != null)
            {
                view.OpenActivity(Activity);
            }
        }
    }
}
