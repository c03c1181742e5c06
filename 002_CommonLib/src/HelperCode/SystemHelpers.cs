using System.Runtime.InteropServices;

namespace CommonLib.HelperCode
{
    public static class SystemHelpers
    {
        public static class OsProfile
        {
            /// <summary> The operating system's name and version, e.g. "Microsoft Windows 10.0.19045". </summary>
            public static string OSName() => RuntimeInformation.OSDescription;
        }
    }
}
