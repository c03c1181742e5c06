using System;
using System.Text;
using NGettext.Wpf;

namespace CommonWindows.HelperCode
{
    /// <summary>
    /// Texts of the error and support report: the prompt first put in the description box, and the
    /// body of the report letter.
    /// </summary>
    public static class UserReportHelper
    {
        public static string DetailMessage(bool isErrorReport)
        {
            return isErrorReport
                ? Translation._("What were you doing when the error happened? Please list the steps, so we can repeat them.")
                : Translation._("How can we help? Please describe the problem or your question.");
        }

        /// <summary>
        /// The report letter: who sent it, the user's description, then the error text (if any).
        /// </summary>
        public static string MakeBody(string userName, string userMail, string errorDetail, string errorText)
        {
            var body = new StringBuilder();
            body.AppendLine("======== Report ========");
            body.AppendLine("Name: " + userName);
            body.AppendLine("Email: " + userMail);
            body.AppendLine("Sent (UTC): " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            body.AppendLine();
            body.AppendLine("======== Description ========");
            body.AppendLine(errorDetail);
            if (!string.IsNullOrEmpty(errorText))
            {
                body.AppendLine();
                body.AppendLine("======== Error ========");
                body.AppendLine(errorText);
            }
            return body.ToString();
        }
    }
}
