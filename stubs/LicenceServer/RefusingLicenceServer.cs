// Stand-in for the licence server (a web service that can't be had here): a small HTTP listener on 127.0.0.1 that
// answers every request (activate, deactivate, status-check, or anything else) with a refusal in the server's
// reply format, a JSON array of one reply: status "error", status_code "e002" (licence key not found).
// It holds no keys and accepts none. Point the program at it with the environment variable WELVERIX_LICENCE_SERVER
// (or WordpressLicenceAPI.ServerRoot) set to its Root.
//   dotnet run --project stubs/LicenceServer -- [--port N]
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LicenceServer
{
    public sealed class RefusingLicenceServer : IDisposable
    {
        public const string Refusal = "[{\"status\":\"error\",\"status_code\":\"e002\",\"message\":\"Invalid licence key\"}]";

        private readonly HttpListener listener = new HttpListener();

        /// <summary>The server's address, e.g. http://127.0.0.1:50123</summary>
        public string Root { get; }

        /// <summary>Starts listening on the given port, or on a free one when port is 0.</summary>
        public RefusingLicenceServer(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Root = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Root + "/");
            listener.Start();
            new Thread(serve) { IsBackground = true, Name = "RefusingLicenceServer" }.Start();
        }

        private void serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                var body = Encoding.UTF8.GetBytes(Refusal);
                context.Response.StatusCode = 200;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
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
            if (args.Length != 0 && !(args.Length == 2 && args[0] == "--port" && int.TryParse(args[1], out port)))
            {
                Console.Error.WriteLine("LicenceServer [--port N]");
                return 2;
            }
            using (var server = new RefusingLicenceServer(port))
            {
                Console.WriteLine("Licence server stand-in (refuses every request) at " + server.Root);
                Console.WriteLine("WELVERIX_LICENCE_SERVER=" + server.Root);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
