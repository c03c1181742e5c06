using System;
using System.Diagnostics;
using System.Net.Sockets;
using NGettext.Wpf;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Checks whether a web site can be reached, and picks the live or the debug address of the company's web site.
    /// </summary>
    public static class WebHelpers
    {
        private const int CONNECT_TIMEOUT_MS = 5000;

        /// <summary>
        /// True when a TCP connection to the site's host (the port of the URL, or 443 for a bare host name) opens
        /// within a few seconds.
        /// </summary>
        /// <param name="urlOrHost">An absolute URL or a host name</param>
        /// <param name="reportFailure">Log a failed check together with a diagnosis of the connection</param>
        public static bool CanReachWebSite(string urlOrHost, bool reportFailure = true)
        {
            string host = urlOrHost;
            int port = 443;
            if (Uri.TryCreate(urlOrHost, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host))
            {
                host = uri.Host;
                port = uri.Port;
            }

            try
            {
                using (var client = new TcpClient())
                {
                    if (client.ConnectAsync(host, port).Wait(CONNECT_TIMEOUT_MS) && client.Connected)
                        return true;
                }
            }
            catch (Exception)
            {
                // unreachable (no network, unknown host, refused)
            }

            if (reportFailure)
                DiagnoseAndReportBadConnection(Translation._("Unable to reach {0}", urlOrHost));
            return false;
        }

        /// <summary>
        /// Logs a connection problem, noting whether the Internet at large (a well-known site) is reachable,
        /// which tells a general outage from a problem with one site.
        /// </summary>
        public static void DiagnoseAndReportBadConnection(string message)
        {
            bool internetReachable = CanReachWebSite("https://www.google.com", false);
            Telemetry.Warn("Bad connection", ("message", message), ("internetReachable", internetReachable));
        }

        public const string WebSiteRootVariable = "WELVERIX_WEB_SITE";

        private static string webSiteRoot;

        /// <summary>
        /// A stand-in of the company's web site (e.g. http://127.0.0.1:50123): set here, else the environment
        /// variable WELVERIX_WEB_SITE, else none.
        /// </summary>
        public static string WebSiteRoot
        {
            get { return webSiteRoot ?? Environment.GetEnvironmentVariable(WebSiteRootVariable); }
            set { webSiteRoot = value; }
        }

        /// <summary>
        /// The live address, or the debug one while a debugger is attached (unless liveInDebug asks for live).
        /// With WebSiteRoot set (and liveInDebug not asked), the debug address on that site instead.
        /// </summary>
        public static string UseLiveOrDebug(string solroraLive, string debug, bool liveInDebug = false)
        {
            var site = WebSiteRoot;
            if (!string.IsNullOrEmpty(site) && !liveInDebug)
                return site.TrimEnd('/') + debug.Substring(new Uri(debug).GetLeftPart(UriPartial.Authority).Length);
            return Debugger.IsAttached && !liveInDebug ? debug : solroraLive;
        }
    }
}
