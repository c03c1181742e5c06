/*
 * Wraps the shared Resources client and exposes sign-in, the current user, organization lists and
 * pushing or deleting files. Most methods first read the root links through
 * Resources.GetLinks(null) and only act when a non-empty currentUser link is present, so a
 * signed-in session is in effect a precondition. The user returned by GetUser embeds its
 * organizations, which MyJdTaskData later searches for the user's OrgId.
 */
using JohnDeereInterface;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ImportExportLib.JDAdaptHelpers.jdCalls
{
    public class JdApiCalls : JdInterface
    {
        /// <summary>
        /// Both credentials default to null, so the object can be built before sign-in; the app id
        /// always comes from CallingAppsSettings.
        /// </summary>
        public JdApiCalls(string accessToken = null, string accessSecret = null) : base(CallingAppsSettings.OurAppIds.ImportExportHelper, accessToken, accessSecret)
        {
        }

        public Task<string> getRedirectUrl()
        {
            return Resources.getRedirectUrl();
        }
        public Task<string> callback(string code)
        {
            return Resources.callback(code);
        }

        public JdUser GetUser()
        {
            JdUser cus = null;
            var links = Resources.GetLinks(null);
            if (links.ContainsKey("currentUser"))
            {
                if (links["currentUser"].Length > 0)
                {
                    // Asking for embedded organizations means the returned user already carries
                    // its organization list, so filling it needs no second request.
                    var currentUserLink = JdParameterHelper.AddParameterToUrl(links["currentUser"], "embed", "addresses,emailAddresses,organizations");
                    cus = Resources.GetObject<JdUser>(currentUserLink);
                }
            }
            return cus;
        }
        public List<JohnDeereInterface.JdOrganizationItem> GetOrgs()
        {
            bool UseCommons = true;
            // Under IsAuth2 the list comes straight from API_URL. Otherwise the current user's
            // links are fetched only as a check, and an empty set throws before the list is
            // requested; a missing currentUser link skips that check.
            if (Resources.IsAuth2)
                return Resources.GetList<JohnDeereInterface.JdOrganizationItem>(Resources.API_URL + "/organizations", UseCommons);
            else
            {
                var links = Resources.GetLinks(null);
                if (links.ContainsKey("currentUser") && links["currentUser"].Length > 0)
                {
                    var userLinks = Resources.GetLinks(links["currentUser"]);
                    if (userLinks.Count <= 0)
                        throw new System.Exception("Could not get CurrentUserLinks");
                }
                return Resources.GetList<JohnDeereInterface.JdOrganizationItem>("https://apicert.soa-proxy.deere.com/platform/organizations", UseCommons);

            }
        }
        public List<JohnDeereInterface.JdOrganizationItem> GetPartnerOrgs(string ofOrgUrl)
        {
            return GetOrgs();
        }

        public string PushFile(string fileUrl, string filename)
        {
            var links = Resources.GetLinks(null);
            if (links.ContainsKey("currentUser") && links["currentUser"].Length > 0)
            {
                // Only the text after the last backslash is sent as the name, so C:\data\field.zip
                // becomes field.zip. A name with no backslash gives LastIndexOf -1, so the whole
                // string is kept. The file is read into memory whole.
                return Resources.UploadFile(fileUrl, filename.Substring(filename.LastIndexOf('\\') + 1), System.IO.File.ReadAllBytes(filename));
            }
            // This message reaches UploadFile's completed callback through the worker's error.
            throw new System.Exception("Sorry, you do not seem to have appropriate JD Credentials");
        }

        public bool DeleteFile(string fileUrl)
        {
            Resources.DeleteItem(fileUrl);
            // Returns true whenever DeleteItem returns without throwing.
            return true;
        }

        public Task<System.Collections.Generic.Dictionary<string, object>> getOAuthMetadata()
        {
            return JohnDeereInterface.Resources.getOAuthMetadata();
        }
    }
}
