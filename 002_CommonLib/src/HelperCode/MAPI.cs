using System.Collections.Generic;
using System.Diagnostics;

namespace CommonLib.HelperCode
{
    public class MAPI
    {
        // works for DefaultWin10Mail as well as Microsoft Outlook.

        public void SetRecipient(string recipientEmail)
        {
            _recipients.Add(recipientEmail);
        }

        //This MAPI function opens a new popup always in the default mail program.
        // Attachments are currently NOT supported
        public void SendMailPopup(string subject, string body)
        {
            foreach (var recipient in _recipients)
            {
                Process.Start(new ProcessStartInfo(
                    "mailto:" + System.Uri.EscapeUriString(recipient) + "?subject=" + System.Uri.EscapeDataString(subject) + "&body=" + System.Uri.EscapeDataString(body)) { UseShellExecute = true });
            }
        }

        private readonly List<string> _recipients = new List<string>();
    }
}
