/*
 * Builds an identifier for the current machine and user from two independent lookups and keeps the
 * longer string.
 */
using System;
using System.Security.Principal;

namespace CommonLib.HelperCode
{
    public class ComputerProfile
    {
        public static string GetComputeName()
        {
            string name1 = String.Empty;
            string name2 = String.Empty;
            try
            {
                name1 = Environment.MachineName + "\\" + Environment.UserName;
            }
            catch (Exception exception)
            {
                exception.TrackException();
                name1 = "e1";
            }

            try
            {
                name2 = WindowsIdentity.GetCurrent().Name;
            }
            catch (Exception exception)
            {
                exception.TrackException();
                name2 = "e2";
            }

            // A tie goes to the WindowsIdentity name, so if both lookups fail the result is "e2".
            return name1.Length > name2.Length ? name1 : name2; // return the longest.
        }
    }
}
