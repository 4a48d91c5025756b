using System.ComponentModel;
using System.Windows;

namespace quateRo.View
{
    /// <summary>
    /// Shows a log's text: the service's info or error log, or a server's connectivity log. The main
    /// window keeps one instance and refills it, so closing only hides it.
    /// </summary>
    public partial class ServiceLogReader
    {
        public ServiceLogReader()
        {
            InitializeComponent();
            // Owned by the main window, it closes with it instead of keeping the process alive.
            Owner = App.Mw;
        }

        public void SetText(string title, string content, LogReaderType logReaderType)
        {
            Title = logReaderType == LogReaderType.Connectivity ? title + " Log" : "Service " + title + " Log";
            LogText.Text = content ?? "";
            // The newest entries are at the end of a log.
            LogText.ScrollToEnd();
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(LogText.SelectionLength > 0 ? LogText.SelectedText : LogText.Text);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // A closed window cannot be shown again, so it is hidden for the next log.
            e.Cancel = true;
            Hide();
        }
    }
}
