using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CommonLib.HelperCode
{
    public static class SystemProfile
    {
        /// <summary>
        /// An identifier of this computer that stays the same across restarts and program versions: a hash of the
        /// machine name and the installation's MachineGuid that Windows keeps in the registry.
        /// </summary>
        public static string StableValue()
        {
            string machineGuid = string.Empty;
            try
            {
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    machineGuid = key?.GetValue("MachineGuid") as string ?? string.Empty;
            }
            catch (Exception ex) when (ex is PlatformNotSupportedException || ex is System.Security.SecurityException || ex is UnauthorizedAccessException)
            {
            }
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + machineGuid));
            return Convert.ToHexString(hash, 0, 16);
        }
    }
}
