/*
 * Result types that carry data back from the service calls, each inheriting an Error string from
 * Result.
 */
using ImportExportLib.JDAdaptHelpers.APIModels.DB;

namespace ImportExportLib.JDAdaptHelpers.APIModels.EndPointResults
{
    #region General

    //so ill always have an Error to show
    public class Result
    {
        public string Error;
    }

    #endregion

    #region Root

    #endregion

    #region MyJohnDeere Prefs

    #endregion

    #region WebCenter Prefs

    #endregion

    #region Files

    /// <summary>
    /// Holds the token, secret and url returned when a request token is fetched, alongside the
    /// inherited Error.
    /// </summary>
    public class RetrieveRequestTokenResult:Result
    {
        public string token;
        public string secret;
        public string url;
    }
    #endregion

    #region Result

    public class UserResult : Result
    {
        public User User;
        public string Token;
        public string Secret;
    }
    #endregion
}
