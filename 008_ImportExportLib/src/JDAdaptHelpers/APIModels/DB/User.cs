/*
 * Pairs a user name and the fetched user data with an OrgId that MyJdTaskData matches against the
 * user's organizations.
 */
using JohnDeereInterface;

namespace ImportExportLib.JDAdaptHelpers.APIModels.DB
{
    public class User
    {
        public string JdUsername { get; set; }
        public JdUser JDData { get; set; }
        public string OrgId { get; set; }
    }
}
