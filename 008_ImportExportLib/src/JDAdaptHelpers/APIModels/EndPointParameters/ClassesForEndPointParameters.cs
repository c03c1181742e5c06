/*
 * Parameter objects for service calls; oauth_callback starts as an empty string, so it is never
 * null unless it is set.
 */
namespace ImportExportLib.JDAdaptHelpers.APIModels.EndPointParameters
{
    #region File
    //retrieve-request-token
    public class RetrieveRequestTokenParameters
    {
        public string oauth_callback = "";
    }
    #endregion

    public class UserParameters
    {
        public string Token;

    }

}
