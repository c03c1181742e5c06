/*
 * Sends licence activate, deactivate and status-check requests to a licence server and turns every
 * outcome into an APIResponse rather than an exception. The snapshot overloads first check locally
 * that the unlock code maps to a product and is valid for it, then pass the code and domain to the
 * string overloads, which all go through callAsync. callAsync picks the server root, checks that
 * it can be reached, issues a GET with the action, key and domain in the query string, and expects
 * a JSON array holding exactly one reply. APIResponse carries the parsed fields plus computed
 * success, activity and date values, and reports each outcome to telemetry.
 */
using CommonLib;
using CommonLib.HelperCode;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using static CommonLib.HelperCode.WebHelpers;

namespace UnlockLib
{


    public static class WordpressLicenceAPI
    {
        /// <summary>
        /// Factory for the client used by callAsync, which disposes the client after each request,
        /// so the factory has to hand back a new instance on every call rather than a shared one.
        /// </summary>
        internal static Func<HttpClient> httpClientGetter = () => new HttpClient();

        /// <summary>
        /// The environment variable that points the licence server at another address, e.g. a server on this machine.
        /// </summary>
        public const string ServerRootVariable = "WELVERIX_LICENCE_SERVER";

        private static string serverRoot;

        /// <summary>
        /// The licence server's address: set here, else the environment variable WELVERIX_LICENCE_SERVER, else
        /// https://solrora.com.
        /// </summary>
        public static string ServerRoot
        {
            get { return serverRoot ?? Environment.GetEnvironmentVariable(ServerRootVariable) ?? "https://solrora.com"; }
            set { serverRoot = value; }
        }

        /// <summary>
        /// customerInfo is sent as the domain parameter; an empty licence makes callAsync throw
        /// ArgumentException before any request, because that check sits outside its try block.
        /// </summary>
        public static async Task<APIResponse> ActivateAsync(string licence, string customerInfo)
        {
            return await callAsync("activate", licence, customerInfo);
        }


        /// <summary>
        /// This is the most basic version.
        /// </summary>
        public static async Task<APIResponse> ActivateAsync(UnlockDetailsSnapshot credentials)
        {
            // Rejects the code without any network call when no product is found for it or the
            // code is not valid for that product; IsServerError stays false, so callers can tell a
            // bad code from a connection failure.
            var productForCode = UnlockCodeHelper.GetProduct(credentials.UnlockCode);
            if (productForCode == null || !UnlockCodeHelper.IsValidCode(credentials.UnlockCode, productForCode.Value))
                return new APIResponse() { Status = "code-product mismatch", Message = "Unlock code is invalid" };

            // The snapshot's Domain becomes the customerInfo sent to the server.
            return await ActivateAsync(credentials.UnlockCode, credentials.Domain);
        }
        public static async Task<APIResponse> DeactivateAsync(string licence, string customerInfo)
        {
            return await callAsync("deactivate", licence, customerInfo);
        }

        public static async Task<APIResponse> StatusCheckAsync(string licence, string customerInfo)
        {
            return await callAsync("status-check", licence, customerInfo);
        }

        /// <summary>
        /// This is the most basic version.
        /// </summary>
        public static async Task<APIResponse> StatusCheckAsync(UnlockDetailsSnapshot credentials)
        {
            // Same local check as the activation overload, so a code rejected here never reaches
            // the server.
            var productForCode = UnlockCodeHelper.GetProduct(credentials.UnlockCode);
            if (productForCode == null || !UnlockCodeHelper.IsValidCode(credentials.UnlockCode, productForCode.Value))
                return new APIResponse() { Status = "code-product mismatch", Message = "Unlock code is invalid" };

            return await StatusCheckAsync(credentials.UnlockCode, credentials.Domain);
        }

        /// <summary>
        /// Only the argument checks throw; every later failure, including HTTP errors and JSON
        /// parse exceptions, comes back as a response with IsServerError true.
        /// </summary>
        private static async Task<APIResponse> callAsync(string action, string licenceCode, string customerInfo)
        {
            if (string.IsNullOrEmpty(action)) throw new ArgumentException("'action' cannot be null or empty.", nameof(action));
            if (string.IsNullOrEmpty(licenceCode)) throw new ArgumentException("'licenceCode' cannot be null or empty.", nameof(licenceCode));
            try
            {
                var root = UseLiveOrDebug(
                        solroraLive:   ServerRoot,
					    debug:    "http://localhost",
                        liveInDebug: true
                        );
                // Checks the root first so an offline machine gets a specific message instead of
                // waiting on the five-minute request timeout.
                if (!CanReachWebSite(root))
                {
                    return new APIResponse() { Status = "server error", IsServerError = true, Message = "We can't connect to solrora.com. Please check you're online. Sometimes it helps to swap to your phone's hot-spot." };
                }

                using (var client = httpClientGetter.Invoke())
                {
                    client.Timeout = TimeSpan.FromMinutes(5);

                    // The values go in a query string for a GET, not in a body; customerInfo is
                    // URL-encoded, e.g. "a b" is sent as "a+b".
                    var postData = "?woo_sl_action=" + action + "&licence_key=" + licenceCode + "&domain=" + HttpUtility.UrlEncode(customerInfo);
                    var url = root + postData;
                    var response = await client.GetAsync(url);
                    if (!response.IsSuccessStatusCode)
                    {
                        var no = new APIResponse() { Status = "server error", IsServerError = true, Message = "Server didn't respond to the request properly. Please try again or contact support." };
                        no.ReportTelemetry(action, licenceCode, customerInfo, "status code" + response.StatusCode);
                        return no;
                    }
                    string json = await response.Content.ReadAsStringAsync();
                    // The server replies with a JSON array; anything other than exactly one
                    // element is treated as a server error.
                    APIResponse[] r = JsonConvert.DeserializeObject<APIResponse[]>(json);
                    if (!r.CountIs(1))
                    {
                        var aa = new APIResponse() { Status = "not one response", IsServerError = true, Message = "Unknown data received from the server" };
                        aa.ReportTelemetry(action, licenceCode, customerInfo, json);
                        return aa;
                    }

                    r[0].ReportTelemetry(action, licenceCode, customerInfo, "status code" + response.StatusCode);
                    // Records what was sent so callers can match the reply to its key and domain.
                    r[0].SentUnlock = licenceCode;
                    r[0].SentDomain = customerInfo;
                    return r[0];
                }
            }
            catch (Exception ex)
            {
                // Any exception during the request, such as a timeout or malformed JSON, is logged
                // and turned into a generic offline or server-error response.
                Telemetry.TrackException(ex);
                return new APIResponse() { Status = "server error", IsServerError = true, Message = "You are offline or there was an error sending the request." };
            }
        }

        /// <summary>
        /// Reply from the licence server; the fields map to the JSON keys in their attributes, and
        /// the JsonIgnore properties are recomputed from those fields on every read.
        /// </summary>
        public class APIResponse
        {
            [JsonProperty("status")]
            internal string Status;
            [JsonProperty("message")]
            public string Message;
            [JsonProperty("status_code")]
            public string StatusCode;
            [JsonProperty("licence_start")]
            public string LicenseStartLiteral;
            [JsonProperty("licence_start_time")]
            public string LicenseStartLiteralTime;
            [JsonProperty("timezone")]
            public string Timezone;

            [JsonProperty("licence_expire")]
            public string LicenseExpiryLiteral;
            [JsonProperty("licence_expire_time")]
            public string LicenseExpiryLiteralTime;

            /// <summary>
            /// You should use this.LicenseActive instead.
            /// </summary>
            [JsonProperty("licence_status")]
            public string LicenseStatus;

            // Calculated fields that are not included in the JSON representation of the object
            [JsonIgnore]
            public bool IsSuccess { get { return StatusIsSuccess && LicenseActive; } }
            /// <summary>
            /// The comparison is case-sensitive, so only exactly "success" counts; IsSuccess also
            /// requires LicenseActive.
            /// </summary>
            [JsonIgnore]
            public bool StatusIsSuccess { get { return Status == "success"; } }
            /// <summary>
            /// Set to true on responses built locally for connection, HTTP or parse failures; the
            /// local code-mismatch response leaves it false.
            /// </summary>
            public bool IsServerError { get; set; }
            /// <summary>
            /// Joins the date with an hh:mm time into an ISO-8601 string, e.g. time "09:30" gives
            /// "…T09:30:00+00:00"; the Timezone field is not applied, and parsing is left to
            /// TryParseUtc.
            /// </summary>
            [JsonIgnore]
            public DateTime? LicenseStart { get { return (LicenseStartLiteral + "T" + LicenseStartLiteralTime + ":00+00:00").TryParseUtc(); } }
            [JsonIgnore]
            public DateTime? LicenseExpiry { get { return (LicenseExpiryLiteral + "T" + LicenseExpiryLiteralTime + ":00+00:00").TryParseUtc(); } }

            /// <summary>
            /// A missing or blank licence_status counts as active, as does "active" in any letter
            /// case; e.g. "ACTIVE" gives true and "inactive" gives false.
            /// </summary>
            [JsonIgnore]
            public bool LicenseActive
            {
                get
                {
                    return String.IsNullOrWhiteSpace(LicenseStatus) || String.Compare(LicenseStatus, "active", StringComparison.InvariantCultureIgnoreCase) == 0;
                }
            }

            /// <summary>
            /// Set only by callAsync on parsed server replies; null on locally built failure
            /// responses.
            /// </summary>
            public string SentDomain { get; internal set; }
            public string SentUnlock { get; internal set; }

            /// <summary>
            /// Sends an "APIResponse" info event with the computed success flag, the request's
            /// action, key and customer info, and the reply's status and message.
            /// </summary>
            internal void ReportTelemetry(string action, string licenceCode, string customerInfo, string value)
            {
                Telemetry.Info(
                "APIResponse",
                ("isSuccess", (object)this.IsSuccess),
                ("requestedAction", (object)action),
                ("licenceCode", (object)licenceCode),
                ("customerInfo", (object)customerInfo),
                ("Status", (object)this.Status),
                ("Message", (object)this.Message));
            }
        }
    }
}
