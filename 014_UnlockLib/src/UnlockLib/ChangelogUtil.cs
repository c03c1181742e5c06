/*
 * Fetches the changelog text for one product version from the web service. It picks the live or
 * debug web root, sends a GET with the product's character and the version, and parses the JSON
 * reply. A non-empty Error field is raised as InvalidOperationException; otherwise the Changelog
 * text is returned.
 */
using CommonLib.HelperCode;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using UnlockLib.HelperCode;

namespace UnlockLib
{
    public static class ChangelogUtil
    {
        private static readonly string _webRootDebug = "http://localhost:59722";
        private static readonly string _webRootProd = "http://www.solrora.com";
        public static async Task<string> Download(SolroraSoftwareNames product, Version version)
        {
            return await Download(product, version.ToString());
        }
        public static async Task<string> Download(SolroraSoftwareNames product, string version)
        {
            var webroot = WebHelpers.UseLiveOrDebug(_webRootProd, _webRootDebug);
            // The product enum is sent as its char, the same character that begins that product's
            // unlock codes.
            var url = $"{webroot}/dealer/actions/GetChangelog.ashx?product={(char)product}&version={version}";
            using (var client = new HttpClient())
            {
                var responseText = await client.GetStringAsync(url);
                var response = JsonConvert.DeserializeObject<GetChangelogResponse>(responseText);

                if (!string.IsNullOrEmpty(response.Error))
                    throw new InvalidOperationException(response.Error);
                return response.Changelog;
            }
        }
    }
}
