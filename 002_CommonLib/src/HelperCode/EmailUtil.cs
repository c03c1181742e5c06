/*
 * Sends HTML mail over SMTP and posts error reports to a web endpoint. Send checks that the
 * settings are present, turns the recipient string into syntactically valid addresses, and builds
 * a message whose BCC list skips addresses already present. It then sends synchronously over SSL.
 * LogErrorReport packs report text, metadata and user details into an escaped query string and
 * starts an asynchronous upload of either a zip file or an empty body.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Net.Http;

namespace CommonLib.HelperCode
{
    public class EmailUtil
    {
        /// <summary>
        /// Each setting is read from ConfigurationManager.AppSettings on every access rather than
        /// stored in a field.
        /// </summary>
        string _adminEmailAddress => ConfigurationManager.AppSettings["AdminEmailAddress"];

        string _globalBCC => ConfigurationManager.AppSettings["GlobalBccEmailAddress"];

        string _emailSmtpHost => ConfigurationManager.AppSettings["EmailSmtpHost"];

        /// <summary>
        /// Convert.ToInt32 gives 0 for a missing value and throws FormatException for non-numeric
        /// text; checkSettingsPopulated does not test the port.
        /// </summary>
        int _emailSmtpPort => Convert.ToInt32(ConfigurationManager.AppSettings["EmailSmtpPort"]);

        string _emailUsername => ConfigurationManager.AppSettings["EmailUsername"];

        string _emailPassword => ConfigurationManager.AppSettings["EmailPassword"];

        /// <summary>
        /// Settings are checked before anything else, so missing configuration throws
        /// InvalidDataException. With a debugger attached, the To list is replaced by one fixed
        /// address, but the BCC handling below still runs.
        /// </summary>
        public void Send(string emailAddresses, string subject, string bodyHtml, string bccEmailAddresses = "devs@company.example")
        {
            checkSettingsPopulated();

            //dev email interception...
            if (Debugger.IsAttached)
            {
                emailAddresses = "developer@company.example";
            }

            //Split up emails by white space, comma, semi-colon
            var toEmails = getEmailsFromMultiEmailString(emailAddresses);

            // If no entry survives splitting and the regex check, the problem is logged and the
            // method returns without throwing or sending.
            if (toEmails.Count <= 0)
            {
                Telemetry.Error("The email string was no good?", ("emailAddresses", emailAddresses));
                return;
            }

            //Send off
            var message = new MailMessage { From = new MailAddress("noreply@company.example"), Subject = subject, Body = bodyHtml, IsBodyHtml = true, Sender = new MailAddress("noreply@company.example") };

            using (var mailMessage = message)
            {
                foreach (var ea in toEmails)
                    mailMessage.To.Add(ea);

                // The global BCC is left out when it is already one of the To recipients.
                if (!toEmails.Contains(_globalBCC)) //Prevent dups
                    mailMessage.Bcc.Add(_globalBCC);

                if (!string.IsNullOrEmpty(bccEmailAddresses))
                {
                    foreach (var ea in getEmailsFromMultiEmailString(bccEmailAddresses))
                    {
                        // An extra BCC is added only if it is neither a To recipient nor the
                        // global BCC.
                        if(!toEmails.Contains(ea) && ea != _globalBCC) //Prevent dups
                            mailMessage.Bcc.Add(ea);
                    }
                }

                // Network delivery with SSL and a 20000 ms timeout; Send blocks until the server
                // accepts the message or an exception is thrown.
                using (var simpleMail = new SmtpClient(_emailSmtpHost, _emailSmtpPort))
                {
                    var smtpUserInfo = new NetworkCredential(_emailUsername, _emailPassword);

                    simpleMail.DeliveryMethod = SmtpDeliveryMethod.Network;
                    simpleMail.Credentials = smtpUserInfo;
                    simpleMail.EnableSsl = true;
                    simpleMail.Timeout = 20000;

                    simpleMail.Send(mailMessage);
                }
            }
        }

        /// <summary>
        /// Any exception here, including the configuration error raised for an empty setting, is
        /// sent to telemetry and rethrown as InvalidDataException, so callers see one exception
        /// type.
        /// </summary>
        private void checkSettingsPopulated()
        {
            try
            {
                _ = _adminEmailAddress;
                _ = _globalBCC;
                _ = _emailSmtpHost;
                _ = _emailUsername;
                _ = _emailPassword;
                if (string.IsNullOrEmpty(_adminEmailAddress) || string.IsNullOrEmpty(_globalBCC) || string.IsNullOrEmpty(_emailSmtpHost) || string.IsNullOrEmpty(_emailUsername) || string.IsNullOrEmpty(_emailPassword))
                    throw new ConfigurationErrorsException("One or more email settings are missing");
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                throw new InvalidDataException("Unable to find all the details to send an email successfully");
            }
        }

        /// <summary>
        /// This will split up an email string by white space, comma, or semi-colon to
        /// return a list of emails that can then be added to the MailMessage for sending out
        /// https://stackoverflow.com/questions/4931108/regular-expression-for-multiple-emails-delimited-by-a-space-semicolon-or-a-comma/41795020
        /// </summary>
        /// <param name="emailString">first.user@company.example;second.user@company.example</param>
        /// <returns></returns>
        private static List<string> getEmailsFromMultiEmailString(string emailString)
        {
            return emailString.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries).Where(e => IsEmailSyntaxValid(e)).ToList();
        }

        public static bool IsEmailSyntaxValid(string emailToValidate)
        {
            // Accepts a local part of letters, digits, underscore, hyphen, plus and dots, then
            // dot-ended domain labels or a bracketed three-part numeric prefix, ending in a label
            // of two or more letters or one to three digits.
            var emailPattern = @"^([a-zA-Z0-9_\-\+\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,}|[0-9]{1,3})(\]?)$";
            return Regex.IsMatch(emailToValidate, emailPattern);
        }

        /// <summary>The address LogErrorReport sends reports to (on the web-site stand-in when WELVERIX_WEB_SITE is set).</summary>
        public static string ErrorReportAddress => WebHelpers.UseLiveOrDebug("https://www.company.example/dealer/actions/ReportError.ashx", "http://localhost:59722/dealer/actions/ReportError.ashx");

        /// <summary>
        /// Missing email and name fall back to Telemetry's current user. The method starts the
        /// upload and returns at once, leaving progress and completion to the optional handlers.
        /// </summary>
        public static void LogErrorReport(string userTextSlashBody,
            string task,
            string userEmail = null,
            string UserName = null,
            string zipToUpload = null,
            int fileCountInsideZip = 0,
            System.Net.UploadProgressChangedEventHandler uploadProgressChanged = null,
            System.Net.UploadFileCompletedEventHandler uploadCompleted = null)
        {
            // Size is 0 when no zip path is given; FileInfo.Length throws if the path does not
            // exist.
            var fileSize = zipToUpload == null ? 0 : new FileInfo(zipToUpload)?.Length ?? 0;
            //Object on the client may be null so defaulting to telemetry's value.
            userEmail = userEmail ?? Telemetry.CurrentUserEmail;
            UserName = UserName ?? Telemetry.CurrentUserName;
            using (var wc = new WebClient())
            {
                // Handlers are attached before the upload starts so they receive its progress and
                // completion events.
                wc.UploadProgressChanged += uploadProgressChanged;
                wc.UploadFileCompleted += uploadCompleted;
                // Uses the entry assembly's version, or this library's version when there is no
                // entry assembly.
                var versionText = "\n\nApplication Version : " + (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly())?.GetName()?.Version?.ToString();
                var appendMeta = versionText + $"\nFile count : {fileCountInsideZip.ToString()}" + "\nZipFile size : " + fileSize;
                var encodedParameters = "?reportText=" + System.Uri.EscapeDataString(userTextSlashBody + appendMeta);
                // The whole escaped report, not just the raw text, is measured; past 1500
                // characters the text and metadata are replaced by a short note pointing at the
                // attached file.
                if (encodedParameters.Length > 1500)
                    encodedParameters = "?reportText=Please check the attached file";
                encodedParameters += "&from=" + System.Uri.EscapeDataString(userEmail);
                encodedParameters += "&name=" + System.Uri.EscapeDataString(UserName);
                encodedParameters += "&softwareName=" + System.Uri.EscapeDataString(Telemetry.ApplicationName.Description());
                encodedParameters += "&reportType=" + System.Uri.EscapeDataString(task);

                // The query is appended directly, so ErrorReportAddress must not already carry a
                // query string.
                var uri = new Uri(ErrorReportAddress + encodedParameters);

                //We're doing an async method here which causes the calling process to close immediately, must add a delay here in caling method!
                if (zipToUpload != null)
                    wc.UploadFileAsync(uri, zipToUpload);
                else
                    wc.UploadDataAsync(uri, new byte[] { });
            }
        }
    }
}
