/*
 * Builds email bodies by reading an HTML template from an Emails folder under the given root
 * directory and replacing each {{key}} placeholder with its value.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CommonLib.HelperCode
{
    public class EmailTemplater
    {
        private readonly string _rootDirectory;

        public EmailTemplater(string pathToExecutingExe)
        {
            _rootDirectory = pathToExecutingExe;
        }

        public virtual string GetEmailContent(string template, Dictionary<string, string> data)
        {
            if (string.IsNullOrEmpty(template))
            {
                throw new ArgumentNullException("name");
            }

            // The path is joined by plain concatenation, so template "Welcome" under root "C:\App"
            // reads "C:\App/Emails/Welcome.html".
            string filePath = _rootDirectory + @"/Emails/" + template + ".html";

            if (!File.Exists(filePath)) throw new FileNotFoundException(filePath);

            string text = File.ReadAllText(filePath);

            if (data != null)
            {
                foreach (var item in data)
                {
                    // Replacement is literal; placeholders with no matching key stay in the text
                    // unchanged.
                    text = text.Replace("{{" + item.Key + "}}", item.Value);
                }
            }

            return text;
        }
    }
}
