/*
 * Collects the display names of installed programs, either from the Windows uninstall registry
 * keys or from WMI's Win32_Product class. It also uninstalls a program by running the command
 * stored under its uninstall entry, and builds version strings for display. ListPrograms and
 * UninstallApplicationByName walk the same two uninstall paths, first under HKLM and then under
 * HKCU. UninstallApplicationByName passes the command it finds to UninstallApplication, which
 * either splits it into an executable and arguments or runs it through cmd.exe. The version
 * methods default to the entry assembly's version and Telemetry.ApplicationName, and
 * IsSquirrelUpdate decides which numbering scheme GetVersionForDisplay, IsEarlyAccess, IsHotfix
 * and isStableVersion apply.
 */
using Microsoft.Win32;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CommonLib.HelperCode
{
    public class InstalledProgramsHelper
    {
        /// <summary>
        /// Read installed programs from registry
        /// </summary>
        /// <remarks>
        /// Source:
        /// http://stackoverflow.com/questions/1134886/list-of-installed-programs
        /// </remarks>
        public static List<string> ListPrograms()
        {
            List<string> installedSoftware = new List<string>();

            // The native path and the WOW6432Node path are both read. Opening the hives with
            // RegistryView.Registry64 keeps the native path from being redirected, so 32-bit
            // entries are reached through the explicit WOW6432Node path.
            List<string> keys = new List<string>
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            // Machine-wide entries are read first and per-user entries second, and both are
            // appended to the same list.
            FindInstalls(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), keys, installedSoftware);
            FindInstalls(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64), keys, installedSoftware);
            // An entry with no DisplayName value becomes an empty string through
            // Convert.ToString(null), and the filter drops it here.
            installedSoftware = installedSoftware.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();// as it is a registry find its quite possible that there will be duplicates
            // List<string>.Sort uses the current culture's string comparison, so the order is
            // alphabetical rather than ordinal.
            installedSoftware.Sort();
            return installedSoftware;

            // Skips any path that does not exist in the given hive, since OpenSubKey then returns
            // null. For every other path it adds each subkey's DisplayName, including empty ones,
            // which the caller filters out afterwards.
            void FindInstalls(RegistryKey regKey, List<string> keys, List<string> installed)
            {
                foreach (string key in keys)
                {
                    using (RegistryKey rk = regKey.OpenSubKey(key))
                    {
                        if (rk == null)
                        {
                            continue;
                        }
                        foreach (string skName in rk.GetSubKeyNames())
                        {
                            using (RegistryKey sk = rk.OpenSubKey(skName))
                            {
                                // An exception while reading one entry is swallowed so that the
                                // rest of the scan goes on. For example, a subkey that vanishes
                                // between listing and opening leaves sk null, and GetValue then
                                // throws.
                                try
                                {
                                    var displayName = Convert.ToString(sk.GetValue("DisplayName"));
                                    installed.Add(displayName);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Read installed programs from WMI
        /// </summary>
        /// <remarks>
        /// Source:
        /// http://stackoverflow.com/questions/1134886/list-of-installed-programs
        /// </remarks>
        public static List<string> ListPrograms2()
        {
            // Collects the Name of each Win32_Product instance. If the query fails, the names
            // gathered so far are returned, so the result is never null but may be partial or
            // empty.
            List<string> installedSoftware = new List<string>();

            try
            {
                System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_Product");

                foreach (System.Management.ManagementObject managementObject in searcher.Get())
                {
                    try
                    {
                        // An instance whose Name is null throws on ToString and is skipped by the
                        // inner catch.
                        installedSoftware.Add(managementObject["Name"].ToString());
                    }
                    catch (Exception)
                    {

                    }

                }
				return installedSoftware;
            }
            catch (Exception)
            {
				return installedSoftware;

            }
        }


        /// <summary>
        /// Runs the uninstall command of the first entry whose DisplayName equals programName
        /// exactly, with a case-sensitive match. HKCU is searched only when nothing was run from
        /// HKLM, and nothing happens at all if neither hive has a match.
        /// </summary>
        public static void UninstallApplicationByName(string programName)
        {
            List<string> keys = new List<string>
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            if (!tryUninstall(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), keys))
            {
                tryUninstall(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64), keys);
            }

            // Returns true as soon as one matching entry's command has been run. A matching entry
            // with no command of either kind is passed over, and the search continues.
            bool tryUninstall(RegistryKey regKey, List<string> keys)
            {
                foreach (string key in keys)
                {
                    using (RegistryKey rk = regKey.OpenSubKey(key))
                    {
                        if (rk == null)
                        {
                            continue;
                        }
                        foreach (string skName in rk.GetSubKeyNames())
                        {
                            using (RegistryKey sk = rk.OpenSubKey(skName))
                            {
                                try
                                {
                                    var displayName = Convert.ToString(sk.GetValue("DisplayName"));
                                    if (displayName == programName)
                                    {
                                        // QuietUninstallString is preferred. UninstallString is
                                        // used only when the quiet one is missing or empty.
                                        var UninstallString = Convert.ToString(sk.GetValue("QuietUninstallString"));
                                        if (string.IsNullOrEmpty(UninstallString))
                                            UninstallString = Convert.ToString(sk.GetValue("UninstallString"));
                                        if (!string.IsNullOrEmpty(UninstallString))
                                        {
                                            // UninstallApplication waits for the process to exit,
                                            // so this call blocks until the uninstaller ends.
                                            // Anything it throws is swallowed by the catch below,
                                            // and the loop moves on to the next entry.
                                            UninstallApplication(UninstallString);
                                            return true;
                                        }
                                    } 
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }
                return false;
            }
        }


        /// <summary>
        /// Uninstall an application
        /// </summary>
        /// <param name="uninstallString"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public static void UninstallApplication(string uninstallString)
        {
            // A null or empty command raises ArgumentNullException before any process is started.
            if (string.IsNullOrEmpty(uninstallString))
            {
                throw new ArgumentNullException("uninstallString");
            }

            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            int endOfFilePath = uninstallString.IndexOf(".exe");
            if (endOfFilePath > 0)
            {
                // make sure spaces and such like below work fine
                uninstallString = uninstallString.Replace("\"", string.Empty);
                // The index is searched for again because removing the quotes shifts it.
                endOfFilePath = uninstallString.IndexOf(".exe");
                string filePath = uninstallString.Substring(0, endOfFilePath + 4);      // 4 is the amount of characters for the ".exe"
                processStartInfo.FileName = filePath;

                if (filePath.Length != uninstallString.Length)
                {
                    // The arguments are everything after ".exe", including the leading space.
                    string args = uninstallString.Substring(filePath.Length);
                    if (!string.IsNullOrEmpty(args))
                    {
                        //http://msdn.microsoft.com/nl-nl/library/8z2s681d.aspx
                        processStartInfo.UseShellExecute = false;       // only works when this is false?, otherwise it will decide itself whether it needs the shell
                        processStartInfo.Arguments = args;
                    }
                }
            }
            else
            {
                // start a dos shell that runs the string, this allows for all kind of commands to be executed
                processStartInfo.FileName = @"cmd.exe";
                // Here cmd.exe /c parses the whole command, including its quoting and arguments.
                processStartInfo.Arguments = "/c " + uninstallString;
            }

            // WaitForExit blocks the calling thread until the started process ends.
            var processActualNHide = Process.Start(processStartInfo);
            processActualNHide.WaitForExit();
        }

        /// <summary>
        /// This function tells us if this software was installed via a squirrel update
        /// https://github.com/Squirrel/Squirrel.Windows
        /// </summary>
        /// <param name="product">Which product to check</param>
        public static bool IsSquirrelUpdate(SolroraSoftwareNames product)
        {
            // Exactly five listed products return true and every other value returns false. Any
            // product not listed here gets the plain "v{Major}.{Minor}" display and is never
            // treated as early access, hotfix or stable.
            switch (product)
            {
                case SolroraSoftwareNames.SOLRORADesign1:
                case SolroraSoftwareNames.SOLRORADesign2:
                case SolroraSoftwareNames.SOLRORAVellezoDesktop:
                case SolroraSoftwareNames.SOLRORADesignPlus:
                case SolroraSoftwareNames.SOLRORAVellezoPlus:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// For a listed product whose Major is 10 or more (other than 2022 and 2023), the two
        /// digits of Major form the shown version, so 24 shows as "v2.4". A Build above 0 marks a
        /// preview: 24.0.5 gives "v2.4 Preview 5". Build 0 marks a release: 24.0.0 gives "v2.4
        /// (Stable)" and 24.3.0 gives "v2.4 Patch 3 (Stable)". The words are translated.
        /// </summary>
        public static string GetVersionForDisplay(Version version = null, SolroraSoftwareNames? software = null)
        {
            version = version ?? AssemblyInfoHelper.EntryAssemblyVersion;
            SolroraSoftwareNames software2 = software ?? Telemetry.ApplicationName;

            if (!IsSquirrelUpdate(software2))
            {
                return $"v{version.Major}.{version.Minor}";
            }
            else
            {
                if (version.Major == 2022 || version.Major == 2023 || version.Major < 10) // left for retro compatibility
                {
                    // For example, 2023.1.0 gives "v2023.1 (Stable)".
                    return getVersionForDisplayLegacy(software2, version);
                }
                string versionDisplay = $"v{version.Major / 10}.{version.Major % 10}";

                if (!IsEarlyAccess(version, software2))
                {
                    //if its a hotfix version
                    if (version.Minor != 0)
                    {
                        versionDisplay = $"{versionDisplay} {Translation._("Patch")} {version.Minor}";
                    }
                    versionDisplay = $"{versionDisplay} ({Translation._("Stable")})";
                }
                else
                {
                    versionDisplay = $"{versionDisplay} {Translation._("Preview")} {version.Build}";
                }
                return versionDisplay;
            }
        }

        /// <summary>
        /// Minor is shown directly with no Patch label. Build 0 gives "(Stable)", and any other
        /// build gives a preview, for example 2023.2.7 gives "v2023.2 Preview 7".
        /// </summary>
        private static string getVersionForDisplayLegacy(SolroraSoftwareNames software, Version version)
        {
            string versionDisplay = $"v{version.Major}.{version.Minor}";
            if (version.Build == 0)
            {
                versionDisplay = $"{versionDisplay} ({Translation._("Stable")})";
            }
            else
            {
                versionDisplay = $"{versionDisplay} {Translation._("Preview")} {version.Build}";
            }
            return versionDisplay;
        }

        /// <summary>
        /// Builds "&lt;application description&gt; :: &lt;display version&gt;", then adds a space
        /// and the path when one is given. The translated "No design" text is appended directly
        /// after the preceding text.
        /// </summary>
        public static string GetVersionForTitle(string filePath, bool designEnable = true)
        {
            var title = $"{Telemetry.ApplicationName.Description()} :: {InstalledProgramsHelper.GetVersionForDisplay()}";
            if (!string.IsNullOrWhiteSpace(filePath))
                title += $" {filePath}";
            if (!designEnable)
                title += Translation._("No design");
            return title;
        }

        /// <summary>
        /// True only for a listed product with Build above 0. The version and product default as in
        /// GetVersionForDisplay.
        /// </summary>
        public static bool IsEarlyAccess(Version version = null, SolroraSoftwareNames? software = null)
        {
            version = version ?? AssemblyInfoHelper.EntryAssemblyVersion;
            var software2 = software ?? Telemetry.ApplicationName;
            return IsSquirrelUpdate(software2) && version.Build > 0;
        }

        /// <summary>
        /// True only for a listed product with Minor not 0 and Build 0. For example, 24.2.0 is a
        /// hotfix, while 24.2.1 counts as early access instead.
        /// </summary>
        public static bool IsHotfix(Version version = null, SolroraSoftwareNames? software = null)
        {
            version = version ?? AssemblyInfoHelper.EntryAssemblyVersion;
            var software2 = software ?? Telemetry.ApplicationName;
            return IsSquirrelUpdate(software2) && version.Minor != 0 && version.Build == 0;
        }

        /// <summary>
        /// Together with the two checks above, this leaves only listed products with Minor 0 and
        /// Build 0 as stable, such as 24.0.0. GetVersionForDisplay still labels a hotfix
        /// "(Stable)".
        /// </summary>
        public static bool isStableVersion(Version version, SolroraSoftwareNames softwareName)
        {
            return IsSquirrelUpdate(softwareName) && !IsEarlyAccess(version, softwareName) && !IsHotfix(version, softwareName);
        }
    }
}
