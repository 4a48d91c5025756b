/*
 * Builds a help request from the form, adding the program's title, version and edition to the
 * user's text. It hands the request to the system as a mailto link, so the default email program
 * opens a draft with no recipient.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using NLog;

namespace quateRo.View
{
    /// <summary>
    /// Collects a help request and opens it as a new message in the user's email program.
    /// </summary>
    public partial class SendToConsultant
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public SendToConsultant()
        {
            InitializeComponent();
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            if (ProblemField.Text.Trim().Length == 0)
            {
                ErrorText.Text = "Describe the problem.";
                return;
            }

            App.AddFeatureUse("SendToConsultant");
            var body = "Name: " + NameField.Text + "\r\n"
                       + "Email: " + EmailField.Text + "\r\n"
                       + "Program: " + App.AppTitleLong + " " + Assembly.GetExecutingAssembly().GetName().Version
                       + " (" + App.EngineVersionName + " Edition)\r\n\r\n"
                       + ProblemField.Text;
            // Uri.EscapeDataString percent-encodes the text, so the line breaks become %0D%0A and
            // survive in the body.
            var mailto = "mailto:?subject=" + Uri.EscapeDataString("Consultant help request")
                         + "&body=" + Uri.EscapeDataString(body);
            try
            {
                // Nothing is sent from here; the dialog closes once the email program is launched,
                // and a launch failure keeps it open with the error.
                Process.Start(new ProcessStartInfo(mailto) { UseShellExecute = true });
                DialogResult = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Opening the email program failed");
                ErrorText.Text = "No email program could be opened: " + ex.Message;
            }
        }
    }
}
