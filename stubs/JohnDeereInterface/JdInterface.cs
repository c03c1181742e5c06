// Stand-in for the John Deere Operations Center client library (not served). The Operations Center
// is a web service with sign-in; here it is a local service: organisations, fields, operations,
// map layers and uploaded files live in the folder CallingAppsSettings.ServiceFolder names, and
// signing in succeeds locally without any OAuth server.
using System;
using System.IO;

namespace JohnDeereInterface
{
    /// <summary>Settings of the programs that call the service.</summary>
    public static class CallingAppsSettings
    {
        /// <summary>The environment variable that points the local service at a folder.</summary>
        public const string ServiceFolderVariable = "JDOC_SERVICE_FOLDER";

        /// <summary>The calling programs, each with its own application id.</summary>
        public enum OurAppIds { ImportExportHelper }

        private static string serviceFolder;

        /// <summary>
        /// The folder that holds the service's data: the environment variable JDOC_SERVICE_FOLDER when
        /// set, else "JohnDeereOperationsCenter" under the user's local application data.
        /// </summary>
        public static string ServiceFolder
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(serviceFolder))
                    return serviceFolder;
                var fromEnvironment = Environment.GetEnvironmentVariable(ServiceFolderVariable);
                if (!string.IsNullOrWhiteSpace(fromEnvironment))
                    return fromEnvironment;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JohnDeereOperationsCenter");
            }
            set { serviceFolder = value; }
        }
    }

    /// <summary>A REST client of the service that hands back raw JSON.</summary>
    public interface IJdRestClient
    {
        string GetJSON(string url, bool useCommons, string accept);
    }

    /// <summary>A session with the service: the application id and the credentials of a signed-in user.</summary>
    public class JdInterface
    {
        public JdInterface(CallingAppsSettings.OurAppIds appId, string accessToken, string accessSecret)
        {
            Resources = new Resources(appId, accessToken, accessSecret);
        }

        public Resources Resources { get; }
    }
}
