using System;
using System.ComponentModel;
using Microsoft.Win32;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// The installed .NET Framework 4 release, read from the "Release" value Windows keeps in the registry.
    /// </summary>
    public static class DotNetVersion
    {
        public enum ReleaseNumbers
        {
            [Description("Unknown")] Unknown = 0,
            [Description(".NET Framework 4.8")] Net48 = 528040,
        }

        private const string NDP_KEY = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";

        /// <summary> The release number (compare with ReleaseNumbers); Unknown when it can't be read. </summary>
        public static ReleaseNumbers GetDotNetVersion()
        {
            try
            {
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(NDP_KEY))
                {
                    if (key?.GetValue("Release") is int release)
                        return (ReleaseNumbers)release;
                }
            }
            catch (Exception ex) when (ex is PlatformNotSupportedException || ex is System.Security.SecurityException || ex is UnauthorizedAccessException)
            {
            }
            return ReleaseNumbers.Unknown;
        }
    }
}
