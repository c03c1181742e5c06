/*
 * Runs environment checks at startup and asks the user about updates through MessageBoxHelper. The
 * .NET check compares the installed release with 4.8 and can open a download page in the browser.
 * The Windows checks read the release id from the registry and the full OS name; an old release
 * can open Windows Update, and an unsupported OS shows a warning and reports false to the caller.
 * HasTouchInput scans the tablet devices on the UI thread to see whether any is a touch device.
 */
using System;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.Win32;
using Newtonsoft.Json;
using NGettext.Wpf;
using CommonLib.Models;

namespace CommonLib.HelperCode
{
	public sealed class EnvironmentalUtil
	{
		public static EnvironmentalUtil Instance { get; } = new EnvironmentalUtil();

		EnvironmentalUtil() { }

		/// <summary>
		/// .NET is checked before the Windows release, so with both out of date the user sees two
		/// blocking prompts in that order.
		/// </summary>
		public static void checkEnviromentalVersion()
		{
			checkDotNetVersion();
			checkWindowReleaseId();
		}
		public static void checkDotNetVersion()
		{
			DotNetVersion.ReleaseNumbers current = DotNetVersion.GetDotNetVersion();
			// Compares by the order of the ReleaseNumbers values, so any release that sorts before
			// Net48 brings up the prompt.
			if (current < DotNetVersion.ReleaseNumbers.Net48)
			{
				Telemetry.Info("Prompted user to update .NET version");
				string msg = Translation._("Your .NET version needs updating. Do you want to download it now?");
				// The blocking Show waits for the answer; Yes opens the download page through the
				// shell, in the default browser.
				if (MessageBoxResult.Yes == MessageBoxHelper.Show(msg, Translation._("Alert"), MessageBoxButton.YesNo))
				{
					System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://go.microsoft.com/fwlink/?linkid=2088631") { UseShellExecute = true });
				}
			}
		}
		/// <summary>
		/// Potentially prompts the user to update OS and returns false if programm should shutdown
		/// </summary>
		public static bool checkOSWithWarning()
		{
			string osVersion = (new Microsoft.VisualBasic.Devices.ComputerInfo()).OSFullName;
			// Prefix test on the OS name text, so only names beginning with the Windows 10 or
			// Windows 11 wording pass.
			if (osVersion.StartsWith("Microsoft Windows 10") == false && osVersion.StartsWith("Microsoft Windows 11") == false)
			{
				string title = "SOLRORA software is optimized for Windows 10/Windows 11." +
				               Environment.NewLine + "Installed OS: " + osVersion;
				// The warning is non-blocking, so false returns at once and the caller decides
				// whether to shut down.
				MessageBoxHelper.ShowNonblocking(title, "Alert", MessageBoxButton.OK);
				return false;
			}
			
			return true;
		}
        public static void checkWindowReleaseId()
        {
            string ver = RegistryHelper.GetWindowsReleaseId();
            // A missing or non-numeric release id fails TryParse and skips the prompt; numeric ids
            // below 1903 prompt.
            if (int.TryParse(ver, out int result) && result < 1903)
            {
				string title = Translation._("Your Windows needs updating. We strongly recommend you update to avoid errors.") + Environment.NewLine +
				               Translation._("Do you want to check for Windows Updates?");
                if (MessageBoxResult.Yes == MessageBoxHelper. Show(title, Translation._("Alert"), MessageBoxButton.YesNo))
                {
                    try
                    {
                        openUpdateWindow();
                    }
                    catch (Exception e)
                    {
						// If launching fails, the error goes to telemetry and the user is told how
						// to open Windows Update by hand.
						Telemetry.TrackException(e);
						string setupHints = Translation._("Failed to open update window.") + " " +
						                    Translation._("Please open it manually.") + Environment.NewLine +
						                    Translation._("Start -> Settings -> Update & Security -> Windows Update -> Check for updates.");
						MessageBoxHelper.ShowNonblocking(setupHints, Translation._("Alert"), MessageBoxButton.OK);
                    }
                }
            }
        }
        public static void openUpdateWindow()
        {
            System.Diagnostics.Process.Start("control.exe", "update");
        }

		public static bool HasTouchInput()
		{
			// Without a WPF Application, for example in tests, the answer is false and the
			// dispatcher is never used.
			if (Application.Current == null) return false; 
			Func<bool> func = delegate {
				foreach (TabletDevice tabletDevice in Tablet.TabletDevices)
				{
					if (tabletDevice.Type == System.Windows.Input.TabletDeviceType.Touch)
					{
						return true;
					}
				}

				return false;
			};
			// Tablet devices are read through the UI dispatcher and the bool result is returned to
			// the calling thread.
			return DispatcherHelper.RunOnUI(func);
		}

	}
}
