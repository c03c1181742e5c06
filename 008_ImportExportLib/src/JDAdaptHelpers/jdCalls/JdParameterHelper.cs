using System;

namespace ImportExportLib.JDAdaptHelpers.jdCalls
{
    public static class JdParameterHelper
    {
        /// <summary>Adds name=value (value escaped) to the query of the URL.</summary>
        public static string AddParameterToUrl(string url, string name, string value)
        {
            var separator = url.Contains("?") ? "&" : "?";
            return url + separator + Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value);
        }
    }
}
