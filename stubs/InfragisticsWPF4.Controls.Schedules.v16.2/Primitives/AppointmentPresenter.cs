// Stand-in for Infragistics.Controls.Schedules.Primitives.AppointmentPresenter (Infragistics schedules): the
// element that shows one appointment in a calendar view; pressing it selects the appointment.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Infragistics.Controls.Schedules.Primitives
{
    public class AppointmentPresenter : ContentControl
    {
        private readonly XamOutlookCalendarView view;

        static AppointmentPresenter()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(AppointmentPresenter), new FrameworkPropertyMetadata(typeof(AppointmentPresenter)));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
            border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            TemplateProperty.OverrideMetadata(typeof(AppointmentPresenter),
                new FrameworkPropertyMetadata(new ControlTemplate(typeof(AppointmentPresenter)) { VisualTree = border }));
        }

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
