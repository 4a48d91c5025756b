/*
 * Builds a MIME message by hand, saves it as a uniquely named .eml file and asks the shell to open
 * it. SetAttachment has to be called before ShowDialog for the file to be included. ShowDialog
 * returns true once the start call returns, whatever the mail program does afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace priteZaCommon
{
    /// <summary>
    /// Opens a new e-mail with a file attached in the user's mail program: an unsent .eml draft is
    /// written to the temp folder and opened with the program registered for it.
    /// </summary>
    public class SendEmail
    {
        private string _attachmentPath;

        public void SetAttachment(string filePath)
        {
            _attachmentPath = filePath;
        }

        public bool? ShowDialog()
        {
            var draft = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".eml");
            // ASCII is enough here because every part that may hold other characters is
            // base64-encoded: the subject, the file name and the file bytes.
            File.WriteAllText(draft, BuildDraft(), Encoding.ASCII);
            Process.Start(new ProcessStartInfo(draft) { UseShellExecute = true });
            return true;
        }

        private string BuildDraft()
        {
            var name = _attachmentPath == null ? null : Path.GetFileName(_attachmentPath);
            // With no attachment the subject is empty.
            var subject = name ?? "";
            var boundary = "----=_" + Guid.NewGuid().ToString("N");
            var sb = new StringBuilder();
            sb.Append("X-Unsent: 1\r\n");
            // An RFC 2047 encoded word, so a file name in any script fits in the header.
            sb.Append("Subject: =?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(subject)) + "?=\r\n");
            sb.Append("MIME-Version: 1.0\r\n");
            sb.Append("Content-Type: multipart/mixed; boundary=\"" + boundary + "\"\r\n\r\n");
            sb.Append("--" + boundary + "\r\n");
            sb.Append("Content-Type: text/plain; charset=utf-8\r\n\r\n\r\n");
            if (name != null)
            {
                var encodedName = "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(name)) + "?=";
                sb.Append("--" + boundary + "\r\n");
                sb.Append("Content-Type: application/octet-stream; name=\"" + encodedName + "\"\r\n");
                sb.Append("Content-Transfer-Encoding: base64\r\n");
                sb.Append("Content-Disposition: attachment; filename=\"" + encodedName + "\"\r\n\r\n");
                // The whole file is read into memory, and the base64 text is broken into lines of
                // 76 characters.
                sb.Append(Convert.ToBase64String(File.ReadAllBytes(_attachmentPath), Base64FormattingOptions.InsertLineBreaks));
                sb.Append("\r\n");
            }
            // The closing boundary, with trailing dashes, ends the multipart body.
            sb.Append("--" + boundary + "--\r\n");
            return sb.ToString();
        }
    }
}
