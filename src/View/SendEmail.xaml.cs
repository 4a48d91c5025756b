using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Windows;
using NLog;
using quateRo.Properties;

namespace quateRo.View
{
    /// <summary>
    /// Sends a file, such as a saved report, by e-mail through the SMTP server of the desktop email
    /// settings.
    /// </summary>
    public partial class SendEmail
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private string _attachmentPath;

        public SendEmail()
        {
            InitializeComponent();
            ToField.Text = Settings.Default.SMTPTo;
            CCField.Text = Settings.Default.SMTPCc;
        }

        public void SetAttachment(string filePath)
        {
            _attachmentPath = filePath;
            AttachmentText.Text = Path.GetFileName(filePath);
            AttachmentText.ToolTip = filePath;
            SubjectField.Text = Path.GetFileNameWithoutExtension(filePath);
        }

        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            var s = Settings.Default;
            if (string.IsNullOrEmpty(s.SMTPServer))
            {
                ErrorText.Text = "Set up the SMTP server in the email settings first.";
                return;
            }
            if (ToField.Text.Trim().Length == 0)
            {
                ErrorText.Text = "Enter a recipient.";
                return;
            }

            ErrorText.Text = "";
            SendButton.IsEnabled = false;
            // Read on the UI thread; the send itself runs on a worker thread.
            var to = ToField.Text;
            var cc = CCField.Text;
            var subject = SubjectField.Text;
            var body = BodyField.Text;
            var attachment = _attachmentPath;
            try
            {
                await Task.Run(() =>
                {
                    using (var message = new MailMessage())
                    using (var client = new SmtpClient(s.SMTPServer))
                    {
                        message.From = new MailAddress(string.IsNullOrEmpty(s.EmailFrom) ? s.SMTPUser : s.EmailFrom);
                        // MailAddressCollection.Add takes a comma-separated list of addresses.
                        message.To.Add(to);
                        if (cc.Trim().Length > 0)
                        {
                            message.CC.Add(cc);
                        }
                        message.Subject = subject;
                        message.Body = body;
                        if (!string.IsNullOrEmpty(attachment))
                        {
                            message.Attachments.Add(new Attachment(attachment));
                        }
                        client.Timeout = 40000;
                        if (!string.IsNullOrEmpty(s.SMTPPort))
                        {
                            client.Port = int.Parse(s.SMTPPort);
                        }
                        client.EnableSsl = s.EnableSSL;
                        client.DeliveryMethod = SmtpDeliveryMethod.Network;
                        if (!string.IsNullOrEmpty(s.SMTPUser))
                        {
                            client.UseDefaultCredentials = false;
                            client.Credentials = new NetworkCredential(s.SMTPUser, s.SMTPPassword);
                        }
                        client.Send(message);
                    }
                });
                DialogResult = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Sending email failed");
                ErrorText.Text = ex.InnerException != null ? ex.Message + " " + ex.InnerException.Message : ex.Message;
            }
            finally
            {
                SendButton.IsEnabled = true;
            }
        }
    }
}
