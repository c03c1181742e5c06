/*
 * Creates, checks and activates product unlock codes. A code is 8 characters: the product's
 * character, 6 random characters from AllowableUnlockCharacters, and a checksum character computed
 * from the first 7. TryUnlockAsync validates input offline, releases an old activation when the
 * code changes, activates against WordpressLicenceAPI with a domain from GenerateDomain, copies
 * the server's dates into the snapshot and saves it through the caller's callback. ReleaseUnlock
 * deactivates on the server and resets local state, and ReadFromMachineFolders loads a saved
 * snapshot. The machine id is computed once and cached for later calls.
 */
using CommonLib;
using CommonLib.HelperCode;
using Newtonsoft.Json;
using NGettext.Wpf;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnlockLib.HelperCode;

namespace UnlockLib
{
    public static class UnlockCodeHelper
    {
        /// <summary>
        /// Codes starting with this letter, in either case, are dealer demo codes and pass the
        /// product check for every product.
        /// </summary>
        private static string _dealerDemoCode => "m";
        /// <summary>
        /// 33 characters, with l, 0 and 1 left out; both the random part and the checksum character
        /// come from this set.
        /// </summary>
        internal const string AllowableUnlockCharacters = "abcdefghijkmnopqrstuvwxyz23456789";

        public static bool IsDealerDemoCode(string unlockCode) => unlockCode.ToLower().StartsWith(_dealerDemoCode);

        public static string GenerateCode(SolroraSoftwareNames software)
        {


            // The product character plus 6 random characters make the 7 that CheckSum takes,
            // giving an 8-character code that ValidateCode accepts for that product.
            var baseCode = $"{(char)software}{randomString(6)}";
            var result = $"{baseCode}{CheckSum(baseCode)}";
            return result;
        }

        public static SolroraSoftwareNames? GetProduct(string unlockCode)
        {
            // A null or empty code gives null; otherwise the first character is narrowed to a byte
            // and cast to the enum, with no check that the value is defined.
            if (unlockCode?.Any() != true)
                return null;
            return (SolroraSoftwareNames)(byte)unlockCode[0];

        }

        public static string MachineIdPath(SolroraSoftwareNames appName) =>
               Path.Combine(GlobalProperties.ProgramDataFolder(appName), "MachineId");

        /// <summary>
        /// Same program-data folder as MachineIdPath with a different leaf name;
        /// ReadFromMachineFolders searches this one first by default.
        /// </summary>
        public static string FresherIdPath(SolroraSoftwareNames appName) =>
            Path.Combine(GlobalProperties.ProgramDataFolder(appName), "MachineIdX");


        public static UnlockDetailsSnapshot ReadFromMachineFolders(SolroraSoftwareNames appName, string[] foldersToSearch = null)
        {
            foldersToSearch = foldersToSearch ?? new[]
            {
                FresherIdPath(appName),
                MachineIdPath(appName),
            };
            foreach (var folder in foldersToSearch)
            {
                try
                {
                    // The first folder holding an LNU file wins, and its Decode result, null
                    // included, is returned without trying later folders.
                    if (File.Exists(Path.Combine(folder, "LNU")))
                    {
                        return UnlockDetailsSnapshot.Decode(FileHelpers.ReadAllTextWithRetry(Path.Combine(folder, "LNU")));
                    }
                }
                catch
                {
                    // Swallow errors. Just try the next one. Only time this should ever "fail" is if one is being written to while it's trying to read.
                }
            }

            // No folder had a readable LNU file.
            return null;
        }

        /// <summary>
        /// A code is valid only when ValidateCode returns no message.
        /// </summary>
        public static bool IsValidCode(string unlockCode, SolroraSoftwareNames expectedProduct) => ValidateCode(unlockCode, expectedProduct) == null;
        /// <summary>
        /// Returns a translated message for the first failing rule, or null when the code passes.
        /// The rules run in order: empty, letters after the first, length exactly 8, product prefix
        /// or dealer demo, then checksum. For a product whose character is 'a', "abcdefgh" passes,
        /// since CheckSum("abcdefg") is 'h'.
        /// </summary>
        public static string ValidateCode(string unlockCode, SolroraSoftwareNames expectedProduct)
        {
            if (string.IsNullOrEmpty(unlockCode))
                return Translation._("Empty");

            // The first character is skipped because it is the product character, which need not
            // come from the allowed set.
            if (unlockCode.Skip(1).Any(c => !AllowableUnlockCharacters.Contains(c)))
                return Translation._("Invalid letter(s) ({0})", new string(unlockCode.Skip(1).Where(c => !AllowableUnlockCharacters.Contains(c)).ToArray()));

            if (unlockCode.Length < 8)
                return Translation._("Unlock code too short");

            if (unlockCode.Length > 8)
                return Translation._("Unlock code too long");

            // Dealer demo codes skip the product match.
            if (!unlockCode.StartsWith(((char)expectedProduct).ToString()) && !IsDealerDemoCode(unlockCode))
                return Translation._("Invalid code (wrong product)");

            // The checksum covers the first 7 characters, product character included.
            if (CheckSum(unlockCode.Substring(0, 7)) != unlockCode.Last())
                return Translation._("Invalid code (Typo?)");

            return null;
        }

        /// <summary>
        /// Sums the character codes and maps the total modulo 33 into the allowed set; "abcdefg"
        /// sums to 700, and 700 % 33 = 7, giving 'h'.
        /// </summary>
        internal static char CheckSum(string v) //pass 7 chars and get back 1 checkSum'd char
        {
            var m = v.ToCharArray().Sum(c => (int)c);
            return AllowableUnlockCharacters[(m % AllowableUnlockCharacters.Length)];
        }

        internal static string AppendChecksum(string v)
        {
            // Same step as the end of GenerateCode, for a caller-supplied 7-character prefix.
            return $"{v}{UnlockCodeHelper.CheckSum(v)}";
        }

        private static string randomString(int len)
        {
            var result = "";
            // The largest multiple of 33 not above 256 is 231; bytes from 231 upward are drawn
            // again, so each of the 33 characters maps to exactly 7 byte values and is equally
            // likely.
            var limit = 256 - 256 % AllowableUnlockCharacters.Length;
            using (var rng = RandomNumberGenerator.Create())
            {
                var buffer = new byte[1];
                for (int i = 0; i < len; i++)
                {
                    do
                    {
                        rng.GetBytes(buffer);
                    } while (buffer[0] >= limit);
                    var randomIndex = buffer[0] % AllowableUnlockCharacters.Length;
                    result += AllowableUnlockCharacters[randomIndex];
                }
            }
            return result;

        }

        private static string _systemId_;

        /// <summary>
        /// Computed from SystemProfile.StableValue on first use and cached in _systemId_; Encode
        /// and Decode key on it, and activation domains end with it.
        /// </summary>
        public static string CalculatedMachineId => _systemId_ ?? (_systemId_ = SystemProfile.StableValue());
        /// <summary>
        /// Uses the local date in the current culture's short format.
        /// </summary>
        public static string ClaimedByComputerName => Environment.UserName + " on " + Environment.MachineName + " date=" + DateTime.Now.ToShortDateString();
        public static string DebugOnlyCalculatedMachineId;

        /// <summary>
        /// Returns null when nothing needs showing and a translated message otherwise; the null
        /// cases are success, a network failure, a server error in a background run, and a blank or
        /// non-matching code that gets no message. oldUnlock is the previously saved snapshot whose
        /// Domain and UnlockCode are compared, and updateUnlockDetailsOnDisk is called to save the
        /// snapshot at several points.
        /// </summary>
        public static async Task<string> TryUnlockAsync(UnlockDetailsSnapshot unlock, Action<UnlockDetailsSnapshot> updateUnlockDetailsOnDisk, UnlockDetailsSnapshot oldUnlock, bool isUserTriggered = true)
        {
            try
            {
                // These input checks run only when the user started the unlock.
                if (string.IsNullOrWhiteSpace(unlock.Name) && isUserTriggered)
                    return Translation._("Please enter your name before proceeding.");
                if (string.IsNullOrWhiteSpace(unlock.Email) && isUserTriggered)
                    return Translation._("Please enter your email before proceeding.");
                if ((!unlock.Email.Contains("@") || !unlock.Email.Contains(".")) && isUserTriggered)
                    return Translation._("Please enter a valid email before proceeding.");

                // When an activated old code is being replaced, its activation is released first.
                // Any failure is ignored and the new attempt goes on, and Domain is cleared only
                // after a successful release.
                if (oldUnlock.Domain != null && oldUnlock.UnlockCode != unlock.UnlockCode)
                {
                    try
                    {
                        await ReleaseUnlock(oldUnlock, updateUnlockDetailsOnDisk);
                        unlock.Domain = null;
                    }
                    catch (LicenseReleaseException)
                    {
                    }

                    catch (Exception)
                    {
                    }

                }

                // Offline match for perf.
                if (!unlock.MatchesProduct(GlobalProperties.ApplicationName))
                {
                    // A non-empty wrong code entered by the user gets a delayed message naming the
                    // failing rule.
                    if (!string.IsNullOrWhiteSpace(unlock.UnlockCode) && isUserTriggered)
                    {
                        // Anti-RE
                        await Task.Delay(new Random().Next(1500, 3500));
                        return Translation._("Invalid unlock code: {0}.", ValidateCode(unlock.UnlockCode, GlobalProperties.ApplicationName));
                    }
                    else
                    {
                        // A blank code, or any mismatch in a background run, resets the expiry to
                        // the no-expiry sentinel, saves, and reports nothing; the snapshot stays
                        // inactive because MatchesProduct fails.
                        unlock.LicenseExpiry = UnlockDetailsSnapshot.DEFAULTLICENSEEXPIRY;
                        updateUnlockDetailsOnDisk(unlock);
                        return null;
                    }
                }


                // The server echoes this domain back as SentDomain, and TryUpdate stores it.
                var domain = unlock.GenerateDomain(CalculatedMachineId);
                UnlockLib.WordpressLicenceAPI.APIResponse response;
                response = await WordpressLicenceAPI.ActivateAsync(unlock.UnlockCode, domain);

                if (response == null || response.IsServerError)
                {
                    // Server errors are shown only for user-triggered runs.
                    return isUserTriggered ? Translation._(response.Message) : null;
                }


                if (!response.IsSuccess)
                {
                    // A rejected activation leaves no domain, so IsActive is false afterwards.
                    unlock.Domain = null;

                    // An inactive licence returns the expiry message without saving; an active one
                    // is saved with its cleared domain before the status code is mapped to a
                    // message.
                    if (!response.LicenseActive)
                    {
                        return expirationMessage(unlock);
                    }
                    else
                    {
                        updateUnlockDetailsOnDisk(unlock);
                        switch (response.StatusCode)
                        {
                            // Invalid license keys.
                            case "e002":
                                return Translation._("The licence key can't be found. Check you've entered it correctly");

                            // Product already active on another computer.
                            case "e112":
                            case "e204":
                                return Translation._("Your license is in use by another computer (it may have been transferred)");
                            default:
                                return Translation._("There was an error with your license. Message: {0}", response.Message.Replace("Domain", "PC"));
                        }
                    }
                }




                // Last check. Sanity out licence dates and expiry.
                if (response.LicenseExpiry != null && response.LicenseStart != null && response.LicenseStart >= response.LicenseExpiry)
                    return Translation._("License is invalid - the start date is after the expiration.");


                // If this is dealer demo, the server MUST return a valid expiration
                if (unlock.IsDealerDemo && response.LicenseExpiry == null)
                {
                    // Dont catch
                    EmailUtil.LogErrorReport("UNLOCK: " + JsonConvert.SerializeObject(unlock) + Environment.NewLine + 
                        "RESPONSE: " + JsonConvert.SerializeObject(response), 
                        $"Error unlocking code: {unlock.UnlockCode}");
                    // Nothing is saved in this case; the error report is sent before the message
                    // returns.
                    return Translation._("There is an error in the dealer demo unlock. Please generate a new one, then report this unlock code as a problem to the support team.");

                }


                // Saved only when TryUpdate reports a change, so an unchanged re-activation does
                // not call updateUnlockDetailsOnDisk.
                if (unlock.TryUpdate(response))
                {
                    //At this point, success - so write this unlock to disk.
                    updateUnlockDetailsOnDisk(unlock);
                }

                // The server's dates can still leave the licence not yet started or expired, which
                // gives the expiry message.
                if (!unlock.IsActive(GlobalProperties.ApplicationName))
                {
                    return expirationMessage(unlock);
                }
                else
                {
                    return null;
                }


            }
            catch (Exception ex) when (ex is WebException || ex is HttpRequestException)
            {
                // Diag to see if there is a WAN connection
                WebHelpers.DiagnoseAndReportBadConnection(ex.Message);

                // Network failures are diagnosed and tracked, then fall through to return null, so
                // no message reaches the user.
                Telemetry.TrackException(ex, true);

            }
            catch (Exception ex)
            {
                // Any other exception, including one thrown by the save callback, becomes a
                // message instead of propagating.
                Telemetry.TrackException(ex);
                return Translation._("There was an error unlocking: {0}", ex.Message) + Environment.NewLine + Environment.NewLine +
                    Translation._("NOTE: You may want to enter the program in demo mode and perform a software update. This *might* solve the problem.");
            }
            return null;
        }

        /// <summary>
        /// Does nothing without both an unlock code and a domain. On success the expiry returns to
        /// the no-expiry sentinel and the domain is cleared before saving, which leaves the
        /// snapshot inactive. On failure a LicenseReleaseException is thrown and local state is
        /// left unchanged.
        /// </summary>
        public static async Task ReleaseUnlock(UnlockDetailsSnapshot unlock, Action<UnlockDetailsSnapshot> updateUnlockDetailsOnDisk)
        {
            // At Imaging at least, NO unlock code OR NO domain can happen if a previous release validation failed
            // In this case, an activate no longer makes sense.
            if (unlock.UnlockCode != null && unlock.Domain != null)
            {
                var domain = unlock.Domain;
                var deRes = await WordpressLicenceAPI.DeactivateAsync(unlock.UnlockCode, domain);
                if (!deRes.IsSuccess)
                    throw new LicenseReleaseException("Error marking your license as unused. You will " +
                        "need to contact support to be able to install on a different computer. Error message: " +
                        deRes.Message);

                unlock.LicenseExpiry = UnlockDetailsSnapshot.DEFAULTLICENSEEXPIRY;
                unlock.Domain = null;
                updateUnlockDetailsOnDisk(unlock);
            }
        }

        /// <summary>
        /// Non-demo licences get the general expiry text; dealer demos get one of two wordings
        /// depending on the running application.
        /// </summary>
        private static string expirationMessage(UnlockDetailsSnapshot unlock)
        {
            if (!unlock.IsDealerDemo)
                return Translation._("License has expired. Contact your dealer for further assistance.");

            if (GlobalProperties.ApplicationName == SolroraSoftwareNames.Imaging || GlobalProperties.ApplicationName == SolroraSoftwareNames.Seeding)
                return Translation._("Dealer demo has ended. Contact your dealer for further assistance.");

            return Translation._("Dealer demo has ended. Save your data to avoid loss and contact your dealer for further assistance.");
        }
    }
}
