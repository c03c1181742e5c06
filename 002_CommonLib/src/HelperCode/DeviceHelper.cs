/*
 * Queries WMI video controllers to find whether any of them runs a driver older than a fixed
 * minimum version, and logs each controller's details to telemetry.
 */
using System;
using System.Management;

namespace CommonLib.HelperCode {
	public static class DeviceHelper {
		static readonly Version CURRENT_VERSION = new Version(31, 0, 101, 4887);
		public static string DRIVER_DOWNLOAD_URL = "https://www.intel.com/content/www/us/en/search.html?ws=idsa-default#q=iris%20graphic&sort=relevancy&f:@tabfilter=[Downloads]";

		public static bool IsGraphicsDriverOutdated() {
			try {
				using var s = new ManagementObjectSearcher("select * from Win32_VideoController");
				foreach (var o in s.Get()) {
					var VideoProcessor = o["VideoProcessor"]?.ToString() ?? "";
					var DriverVersion = o["DriverVersion"]?.ToString();

					// A driver counts as outdated only when the lowercased processor name contains
					// both substrings and the driver string parses as a version. For example,
					// 27.20.100.8681 is below 31.0.101.4887, while an unparseable string counts as
					// current.
					var isDriverOutdated =
						VideoProcessor.ToLower().Contains("intel") && VideoProcessor.ToLower().Contains("iris") && //	Intel iris graphics card
						Version.TryParse(DriverVersion, out var gpuDriverVersion) && CURRENT_VERSION > gpuDriverVersion; // has an older version
					Telemetry.Info("Graphics Card Details", ("VideoProcessor", VideoProcessor), ("DriverVersion", DriverVersion),
						("DeviceID", o["DeviceID"]), ("AdapterCompatibility", o["AdapterCompatibility"]), ("isDriverOutdated", isDriverOutdated));
					// Stops at the first outdated controller, so later controllers are not logged.
					if (isDriverOutdated) return true;
				}
			}
			catch (Exception e) {
				// logged, treated as not outdated
				Telemetry.Info("Graphics Card Query Failed", ("Exception", e.Message));
			}

			// Also returned after a failed query, once its message is logged.
			return false;
		}

		public static void GraphicDriverSanityCheckWithUrlMessage() {
			IsGraphicsDriverOutdated();
		}
	}
}
