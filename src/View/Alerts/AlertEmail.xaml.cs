/*
 * A window owned by the main window and tied to the alerts view that created it. Once its data
 * context is an AlertEmailVM, every recipient selection change saves the current trigger through
 * the parent view. OK only hides the window so it can be shown again, while the settings button
 * switches the main window to the email recipient settings and closes this one.
 */
using System.Windows;
using quateRo.ViewModel;

namespace quateRo.View.Alerts
{
    /// <summary>
    /// Interaction logic for AlertEmail.xaml
    /// </summary>
    public partial class AlertEmail : MahApps.Metro.Controls.MetroWindow
    {
        private Alerts _parentAlertsView;

        public AlertEmail(Alerts parentAlertsView)
        {
            InitializeComponent();
            _parentAlertsView = parentAlertsView;
            this.Owner = App.Mw;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void RecipientsSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            App.Mw.SettingsBar.IsSelected = true;
            App.Mw.ShowSettings();
            App.Mw.ShowEmailRecipientsSettings();
            App.Mw.ExpandSettingsForServerConnectionStatus();
            this.Close();
        }

        private void MetroWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.DataContext != null)
            {
                // Each non-null context adds a handler. The cast throws if the context is not an
                // AlertEmailVM.
                var vm = (AlertEmailVM) this.DataContext;
                vm.OnRecipientSelectionChange += Vm_OnRecipientSelectionChange;
            }
        }

        private void Vm_OnRecipientSelectionChange(object source, System.EventArgs e)
        {
            _parentAlertsView.SaveCurrentTrigger(null, true);
        }
    }
}
