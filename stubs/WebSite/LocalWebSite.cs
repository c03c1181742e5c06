// Stand-in for the maker's web site (a web service that can't be had here): a small HTTP listener on 127.0.0.1 that
// works from one folder. It serves
//   /dealer/actions/GetChangelog.ashx?product=P&version=V  the folder's changelog.txt, in the site's reply format
//                                                          (JSON with Error and Changelog); an Error when it is missing;
//   /dealer/actions/ReportError.ashx?reportText=…&from=…   keeps the uploaded report: ErrorReport_<time>_<n>.zip (the file
//                                                          of the multipart upload, or the raw body) and beside it
//                                                          ErrorReport_<time>_<n>.txt with the query parameters, one
//                                                          name=value a line;
//   any other path (e.g. /manuals/quick_start_v1.1.pdf)   the folder's file of that name, or 404.
// Point the program at it with the environment variable WELVERIX_WEB_SITE (or WebHelpers.WebSiteRoot) set to its Root.
//   dotnet run --project stubs/WebSite -- --folder DIR [--port N]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WebSite
{
    public sealed class LocalWebSite : IDisposable
    {
        public const string ChangelogFile = "changelog.txt";

        private readonly HttpListener listener = new HttpListener();
        private int reports;

        /// <summary>The site's address, e.g. http://127.0.0.1:50123</summary>
        public string Root { get; }

        /// <summary>The folder that holds the guide, changelog.txt and the kept reports.</summary>
        public string Folder { get; }

        /// <summary>Starts listening on the given port, or on a free one when port is 0.</summary>
        public LocalWebSite(string folder, int port = 0)
        {
            Folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(Folder);
            Root = "http://127.0.0.1:" + (port != 0 ? port : freePort());
            listener.Prefixes.Add(Root + "/");
            listener.Start();
            Task.Run(serve);
        }

        private static int freePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            try
            {
                return ((IPEndPoint)probe.LocalEndpoint).Port;
            }
            finally
            {
                probe.Stop();
            }
        }

        private async Task serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    answer(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 500;
                    Console.Error.WriteLine(ex.Message);
                }
                context.Response.Close();
            }
        }

        private void answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            var name = Path.GetFileName(Uri.UnescapeDataString(request.Url.AbsolutePath));
            byte[] body;
            if (name.Equals("GetChangelog.ashx", StringComparison.OrdinalIgnoreCase))
            {
                var file = Path.Combine(Folder, ChangelogFile);
                var reply = File.Exists(file)
                    ? new { Error = (string)null, Changelog = File.ReadAllText(file) }
                    : new { Error = $"No changelog for product {request.QueryString["product"]} version {request.QueryString["version"]}", Changelog = (string)null };
                body = JsonSerializer.SerializeToUtf8Bytes(reply);
                response.ContentType = "application/json";
            }
            else if (name.Equals("ReportError.ashx", StringComparison.OrdinalIgnoreCase))
            {
                var stem = Path.Combine(Folder, $"ErrorReport_{DateTime.UtcNow:yyyyMMdd-HHmmss}_{Interlocked.Increment(ref reports)}");
                var query = request.QueryString;
                File.WriteAllLines(stem + ".txt", query.AllKeys.Select(k => k + "=" + query[k]));
                var upload = uploadedFile(request);
                if (upload.Length > 0)
                    File.WriteAllBytes(stem + ".zip", upload);
                body = Encoding.UTF8.GetBytes("OK");
            }
            else if (name != "" && File.Exists(Path.Combine(Folder, name)))
            {
                body = File.ReadAllBytes(Path.Combine(Folder, name));
                response.ContentType = name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? "application/pdf" : "application/octet-stream";
            }
            else
            {
                response.StatusCode = 404;
                return;
            }
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        /// <summary>The first file of a multipart/form-data upload, or the whole body when it isn't one.</summary>
        private static byte[] uploadedFile(HttpListenerRequest request)
        {
            byte[] body;
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }
            var contentType = request.ContentType ?? "";
            int at = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (!contentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) || at < 0)
                return body;
            var boundary = Encoding.ASCII.GetBytes("\r\n--" + contentType.Substring(at + 9).Split(';')[0].Trim('"'));
            int start = body.AsSpan().IndexOf("\r\n\r\n"u8) + 4;
            int length = body.AsSpan(start).IndexOf(boundary);
            return body.AsSpan(start, length).ToArray();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            if (!(args.Length == 2 || args.Length == 4) || args[0] != "--folder"
                || (args.Length == 4 && !(args[2] == "--port" && int.TryParse(args[3], out port))))
            {
                Console.Error.WriteLine("WebSite --folder DIR [--port N]");
                return 2;
            }
            using (var site = new LocalWebSite(args[1], port))
            {
                Console.WriteLine("Web site stand-in serving and keeping reports in " + site.Folder + " at " + site.Root);
                Console.WriteLine("WELVERIX_WEB_SITE=" + site.Root);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
