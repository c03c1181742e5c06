// Stand-in for the satellite imagery tile web service (a web service that can't be had here): a small HTTP listener
// on this machine, started on first use, that answers a tile request (query zoom, x, y) with the file
// <Folder>/<zoom>/<x>/<y>.png (or .jpg) and with 404 where the folder has no such tile. The program asks
// for tiles at Root. The folder is the environment variable SATELLITE_TILES_FOLDER when set, else
// "SatelliteTiles" under the user's local application data.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SatelliteTiles
{
    public static class TileServer
    {
        public const string FolderVariable = "SATELLITE_TILES_FOLDER";

        private static readonly object startLock = new object();
        private static string root;
        private static string folder;

        /// <summary>The folder that holds the tiles, as &lt;zoom&gt;/&lt;x&gt;/&lt;y&gt;.png.</summary>
        public static string Folder
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(folder))
                    return folder;
                var fromEnvironment = Environment.GetEnvironmentVariable(FolderVariable);
                if (!string.IsNullOrWhiteSpace(fromEnvironment))
                    return fromEnvironment;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SatelliteTiles");
            }
            set { folder = value; }
        }

        /// <summary>The service's address on this machine, e.g. http://localhost:50123; starts it on first use.</summary>
        public static string Root
        {
            get
            {
                lock (startLock)
                {
                    if (root == null)
                        root = start();
                    return root;
                }
            }
        }

        private static string start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            Task.Run(() => serve(listener));
            return $"http://localhost:{port}";
        }

        private static async Task serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var response = context.Response;
                try
                {
                    var query = context.Request.QueryString;
                    string file = null;
                    if (int.TryParse(query["zoom"], out var zoom) && int.TryParse(query["x"], out var x) && int.TryParse(query["y"], out var y))
                    {
                        var tile = Path.Combine(Folder, zoom.ToString(), x.ToString(), y.ToString());
                        file = File.Exists(tile + ".png") ? tile + ".png" : tile + ".jpg";
                    }
                    if (file != null && File.Exists(file))
                    {
                        var bytes = File.ReadAllBytes(file);
                        response.ContentType = file.EndsWith(".png") ? "image/png" : "image/jpeg";
                        response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    else
                    {
                        response.StatusCode = 404;
                    }
                }
                catch
                {
                    response.StatusCode = 500;
                }
                response.Close();
            }
        }
    }
}
