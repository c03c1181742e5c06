using System;

namespace UnlockLib
{
    /// <summary>
    /// The licence server did not mark a licence as released, so it stays bound to this computer.
    /// </summary>
    public class LicenseReleaseException : Exception
    {
        public LicenseReleaseException(string message) : base(message)
        {
        }
    }
}
