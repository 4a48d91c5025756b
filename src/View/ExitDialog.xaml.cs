/*
 * Feedback dialog. The constructor clears App.FeedbackMessage and focuses the text box. OK copies
 * the typed text into App.FeedbackMessage and sets DialogResult to true, which closes the dialog.
 * On load the dialog centres itself over the main window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Diagnostics;
using System.Reflection;

namespace quateRo.View
{
    /// <summary>
    /// Interaction logic for ExitDialog.xaml
    /// </summary>
    public partial class ExitDialog 
    {
        public ExitDialog()
        {
            InitializeComponent();
            App.FeedbackMessage = "";
            FeedbackTextBox.Focus();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
        }

        public void HideDemoThanks()
        {
            DemoThanksText.Visibility = Visibility.Collapsed;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            App.FeedbackMessage = FeedbackTextBox.Text;
            DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs evt)
        {
            System.Windows.Application thisApp = System.Windows.Application.Current;
            System.Windows.Window mainWindow = thisApp.MainWindow;
            // For example, a main window at Left 100 and Width 800 with a 400-wide dialog gives
            // Left 300.
            this.Left = mainWindow.Left + (mainWindow.Width - this.ActualWidth) / 2;
            this.Top = mainWindow.Top + (mainWindow.Height - this.ActualHeight) / 2;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link with the entry assembly's version appended as an id query value;
            // Handled stops further navigation.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri + "?id=" + Assembly.GetEntryAssembly().GetName().Version));
            e.Handled = true;
        }
    }
}
