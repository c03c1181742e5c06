// Stand-in for the John Deere Operations Center client library (not served): the client of the
// local service. Every link is an address under API_URL whose path names a folder under
// CallingAppsSettings.ServiceFolder, e.g. .../platform/organizations/1/fields/2 is
// <folder>/organizations/1/fields/2, and each item is the item.json in its folder:
//   organizations/<id>/item.json                      an organisation (JdOrganizationItem)
//   organizations/<id>/files/<name>                   files uploaded to it
//   organizations/<id>/fields/<id>/item.json          a field (JdFieldItem)
//   .../fields/<id>/fieldOperations/<id>/item.json    a field operation (JdFieldOperation),
//                                                     with shapefile.zip when it has a shapefile
//   .../fields/<id>/mapLayerSummaries/<id>/item.json  an uploaded layer summary, its layers in
//                                                     mapLayers/<n>/ (item.json and the file)
// A folder without organisations gets one organisation with one field. Signing in succeeds
// locally; until then every call answers 401. Shapefile downloads are handed out by a small
// HTTP responder on this machine's loopback address.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JohnDeereInterface.Jd.JdStructures;
using JohnDeereInterface.JdStructures;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JohnDeereInterface
{
    public class Resources : IJdRestClient
    {
        private const string ItemFile = "item.json";
        private const string SignInUrl = "http://localhost/signin";

        private readonly CallingAppsSettings.OurAppIds appId;
        private string accessToken;

        internal Resources(CallingAppsSettings.OurAppIds appId, string accessToken, string accessSecret)
        {
            this.appId = appId;
            this.accessToken = accessToken;
        }

        public string API_URL => "http://localhost/platform";

        public bool IsAuth2 => true;

        public static Task<Dictionary<string, object>> getOAuthMetadata()
        {
            return Task.FromResult(new Dictionary<string, object>
            {
                ["authorization_endpoint"] = SignInUrl + "/authorize",
                ["token_endpoint"] = SignInUrl + "/token"
            });
        }

        /// <summary>The sign-in page: locally it is at once the redirect back with a code.</summary>
        public Task<string> getRedirectUrl()
        {
            return Task.FromResult(SignInUrl + "/callback?code=" + Uri.EscapeDataString(appId.ToString()));
        }

        /// <summary>Trades the code of the redirect for an access token.</summary>
        public Task<string> callback(string code)
        {
            if (string.IsNullOrEmpty(code))
                throw unauthorized();
            accessToken = "local-" + code;
            return Task.FromResult(accessToken);
        }

        public Dictionary<string, string> GetLinks(string url)
        {
            var links = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(accessToken))
            {
                if (url == null)
                    return links;
                throw unauthorized();
            }
            if (url != null)
                links["self"] = url;
            else
                links["currentUser"] = API_URL + "/users/@currentUser";
            links["organizations"] = API_URL + "/organizations";
            return links;
        }

        public T GetObject<T>(string url)
        {
            requireSignIn();
            if (typeof(T) == typeof(JdUser))
            {
                var user = new JdUser { Organizations = new JdOrganizationList { Organizations = GetList<JdOrganizationItem>(API_URL + "/organizations", true) } };
                return (T)(object)user;
            }
            var folder = folderOf(url);
            var item = readItem<T>(folder);
            addLinks(item, withoutQuery(url), folder);
            return item;
        }

        public List<T> GetList<T>(string url, bool allPages)
        {
            requireSignIn();
            var folder = folderOf(url);
            var list = new List<T>();
            if (!Directory.Exists(folder))
                return list;
            foreach (var itemFolder in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal))
            {
                if (!File.Exists(Path.Combine(itemFolder, ItemFile)))
                    continue;
                var item = readItem<T>(itemFolder);
                addLinks(item, withoutQuery(url).TrimEnd('/') + "/" + Uri.EscapeDataString(Path.GetFileName(itemFolder)), itemFolder);
                list.Add(item);
            }
            return list;
        }

        public string GetJSON(string url, bool useCommons, string accept)
        {
            requireSignIn();
            var address = withoutQuery(url).TrimEnd('/');
            if (!address.EndsWith("/image", StringComparison.Ordinal))
                return File.ReadAllText(Path.Combine(existingFolder(address), ItemFile));

            var layer = readItem<JdMapLayerItem>(existingFolder(address.Substring(0, address.Length - "/image".Length)));
            var render = new JObject
            {
                ["image"] = new JObject { ["value"] = "data:" + layer.resource?.mimeType + ";base64," + layer.resource?.rawDataBase64 },
                ["extent"] = new JObject { ["value"] = JObject.FromObject(layer.extent ?? new JdMapExtentItem()) }
            };
            return render.ToString();
        }

        /// <summary>Writes the file into the folder the link names and answers the new file's link.</summary>
        public string UploadFile(string url, string fileName, byte[] data)
        {
            requireSignIn();
            var folder = folderOf(url);
            var name = fileName.Substring(fileName.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            checkName(name);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, name), data);
            return withoutQuery(url).TrimEnd('/') + "/" + Uri.EscapeDataString(name);
        }

        public void DeleteItem(string url)
        {
            requireSignIn();
            var path = folderOf(url);
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            else if (File.Exists(path))
                File.Delete(path);
            else
                throw notFound(url);
        }

        /// <summary>Locally nothing waits for processing.</summary>
        public Task<bool> IsJohnDeereProcessingUrl(string url, CancellationToken cancellationToken)
        {
            requireSignIn();
            return Task.FromResult(false);
        }

        /// <summary>Answers an address on this machine that hands out the file behind the link (its .zip).</summary>
        public Task<string> GetAsyncFileUrl(string url, CancellationToken cancellationToken)
        {
            requireSignIn();
            var file = folderOf(url) + ".zip";
            if (!File.Exists(file))
                throw notFound(url);
            return Task.FromResult(LocalFileResponder.Serve(file));
        }

        public IEnumerable<LayerImageItem> ListLayerImages(string url, LayerImageType type)
        {
            requireSignIn();
            var fieldUrl = withoutQuery(url).TrimEnd('/');
            var summaries = Path.Combine(folderOf(fieldUrl), "mapLayerSummaries");
            var images = new List<LayerImageItem>();
            if (!Directory.Exists(summaries))
                return images;
            foreach (var summaryFolder in Directory.GetDirectories(summaries))
            {
                var summary = readItem<JdMapLayerSummaryItem>(summaryFolder);
                var layers = Path.Combine(summaryFolder, "mapLayers");
                if (!Directory.Exists(layers))
                    continue;
                foreach (var layerFolder in Directory.GetDirectories(layers))
                {
                    var layer = readItem<JdMapLayerItem>(layerFolder);
                    var layerUrl = fieldUrl + "/mapLayerSummaries/" + Path.GetFileName(summaryFolder) + "/mapLayers/" + Path.GetFileName(layerFolder);
                    images.Add(new LayerImageItem
                    {
                        Name = layer.title,
                        date = summary.dateCreated,
                        Links = new List<JdLink> { link("self", layerUrl), link("image", layerUrl + "/image") }
                    });
                }
            }
            return images;
        }

        /// <summary>Stores a layer summary under the field's mapLayerSummaries link, each layer with its file.</summary>
        public void UploadLayers(string url, JdMapLayerSummaryItem summary, string contributionId)
        {
            requireSignIn();
            var folder = Path.Combine(folderOf(url), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var summaryJson = JObject.FromObject(summary);
            summaryJson.Remove("mapLayers");
            summaryJson["contributionId"] = contributionId;
            File.WriteAllText(Path.Combine(folder, ItemFile), summaryJson.ToString());

            int number = 0;
            foreach (var layer in summary.mapLayers ?? new List<JdMapLayerItem>())
            {
                var layerFolder = Path.Combine(folder, "mapLayers", (++number).ToString());
                Directory.CreateDirectory(layerFolder);
                File.WriteAllText(Path.Combine(layerFolder, ItemFile), JsonConvert.SerializeObject(layer, Formatting.Indented));
                if (layer.resource?.rawDataBase64 == null)
                    continue;
                var name = Path.GetFileName(layer.resource.metadata?.FirstOrDefault()?.value ?? "layer");
                checkName(name);
                File.WriteAllBytes(Path.Combine(layerFolder, name), Convert.FromBase64String(layer.resource.rawDataBase64));
            }
        }

        private void requireSignIn()
        {
            if (string.IsNullOrEmpty(accessToken))
                throw unauthorized();
            seed();
        }

        private static HttpRequestException unauthorized()
        {
            return new HttpRequestException("Response status code does not indicate success: 401 (Unauthorized). Sign in to John Deere Operations Center first.");
        }

        private static HttpRequestException notFound(string url)
        {
            return new HttpRequestException("Response status code does not indicate success: 404 (Not Found): " + url);
        }

        /// <summary>An empty service folder gets one organisation with one field to work in.</summary>
        private static void seed()
        {
            var organizations = Path.Combine(CallingAppsSettings.ServiceFolder, "organizations");
            if (Directory.Exists(organizations))
                return;
            var organization = Path.Combine(organizations, "1");
            var field = Path.Combine(organization, "fields", "1");
            Directory.CreateDirectory(field);
            writeItem(organization, new JdOrganizationItem { Id = "1", Name = "Local organization" });
            writeItem(field, new JdFieldItem
            {
                Name = "Local field",
                Clients = new JdClientList { Clients = new List<JdNamedItem> { new JdNamedItem { Name = "Local client" } } },
                Farms = new JdFarmList { Farms = new List<JdNamedItem> { new JdNamedItem { Name = "Local farm" } } },
                Boundaries = new List<JdBoundaryItem>()
            });
        }

        private static void writeItem(string folder, object item)
        {
            File.WriteAllText(Path.Combine(folder, ItemFile), JsonConvert.SerializeObject(item, Formatting.Indented));
        }

        private static T readItem<T>(string folder)
        {
            var file = Path.Combine(folder, ItemFile);
            if (!File.Exists(file))
                throw new HttpRequestException("Response status code does not indicate success: 404 (Not Found): " + folder);
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(file));
        }

        private static JdLink link(string rel, string uri)
        {
            return new JdLink { Rel = rel, Uri = uri, Followable = true };
        }

        /// <summary>The links an item has, from where it lies in the folder.</summary>
        private static void addLinks(object item, string url, string folder)
        {
            switch (item)
            {
                case JdOrganizationItem organization:
                    organization.Id = Path.GetFileName(folder);
                    organization.Links = new List<JdLink> { link("self", url), link("fields", url + "/fields"), link("uploadFile", url + "/files") };
                    break;
                case JdFieldItem field:
                    field.Links = new List<JdLink> { link("self", url), link("fieldOperation", url + "/fieldOperations"), link("mapLayerSummaries", url + "/mapLayerSummaries") };
                    break;
                case JdFieldOperation operation:
                    operation.Links = new List<JdLink> { link("self", url) };
                    if (File.Exists(Path.Combine(folder, "shapefile.zip")))
                        operation.Links.Add(link("shapeFileAsync", url + "/shapefile"));
                    break;
            }
        }

        private static string withoutQuery(string url)
        {
            int query = url.IndexOf('?');
            return query < 0 ? url : url.Substring(0, query);
        }

        private string existingFolder(string url)
        {
            var folder = folderOf(url);
            if (!Directory.Exists(folder))
                throw notFound(url);
            return folder;
        }

        /// <summary>The folder (or file) under the service folder that a link's path names.</summary>
        private string folderOf(string url)
        {
            var path = new Uri(withoutQuery(url)).AbsolutePath;
            var root = new Uri(API_URL).AbsolutePath;
            if (!path.StartsWith(root, StringComparison.Ordinal))
                throw notFound(url);
            var folder = CallingAppsSettings.ServiceFolder;
            foreach (var segment in path.Substring(root.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var name = Uri.UnescapeDataString(segment);
                checkName(name);
                folder = Path.Combine(folder, name);
            }
            return folder;
        }

        private static void checkName(string name)
        {
            if (name.Length == 0 || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(new[] { '\\', '/' }) >= 0)
                throw new ArgumentException("Not a valid name in the service folder: " + name);
        }

        /// <summary>Hands out files over HTTP on the loopback address, one address per file.</summary>
        private static class LocalFileResponder
        {
            private static readonly ConcurrentDictionary<string, string> files = new ConcurrentDictionary<string, string>();
            private static readonly object startLock = new object();
            private static TcpListener listener;

            public static string Serve(string file)
            {
                lock (startLock)
                {
                    if (listener == null)
                    {
                        listener = new TcpListener(IPAddress.Loopback, 0);
                        listener.Start();
                        Task.Run(acceptLoop);
                    }
                }
                var key = Guid.NewGuid().ToString("N");
                files[key] = file;
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                return "http://" + IPAddress.Loopback + ":" + port + "/" + key + "/" + Uri.EscapeDataString(Path.GetFileName(file));
            }

            private static async Task acceptLoop()
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => answer(client));
                }
            }

            private static void answer(TcpClient client)
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
                    var request = reader.ReadLine() ?? string.Empty;
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }

                    var parts = request.Split(' ');
                    var key = parts.Length > 1 ? parts[1].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() : null;
                    byte[] body = key != null && files.TryGetValue(key, out var file) && File.Exists(file) ? File.ReadAllBytes(file) : null;
                    var head = body == null
                        ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                        : "HTTP/1.1 200 OK\r\nContent-Type: application/zip\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
                    var headBytes = Encoding.ASCII.GetBytes(head);
                    stream.Write(headBytes, 0, headBytes.Length);
                    if (body != null)
                        stream.Write(body, 0, body.Length);
                }
            }
        }
    }
}
