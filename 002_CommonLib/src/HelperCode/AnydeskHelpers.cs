/*
 * Locates, installs and queries the AnyDesk remote-support client. The executable path is resolved
 * again on each read of _anydeskExe. GetAnyDeskID and GetAnyDeskOnlineStatus pass that path to a
 * hidden child process and capture the first line it prints. DownloadAndInstall fetches an
 * installer into a random temp folder, runs it elevated with arguments that target _anydeskPath,
 * and then deletes it.
 */
using CommonLib.Models;
using NGettext.Wpf;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using static CommonLib.HelperCode.WebHelpers;
using IO = System.IO;
using static System.Environment;

namespace CommonLib.HelperCode {
	public static class AnydeskHelpers {
		static string _anydeskPath => @"C:\Program Files (x86)\AnyDesk";
		/// <summary>
		/// Fallback path, read only when neither a running process nor the install folder yields
		/// one.
		/// </summary>
		static string _anydeskExe_ = string.Empty;
		public static string _anydeskExe {
			get {
				// Prefers the path of a running process whose name contains AnyDesk; reading
				// MainModule can throw a Win32Exception for processes it cannot open.
				var process = Process.GetProcesses().FirstOrDefault(p => p.ProcessName.Contains("AnyDesk"));
				try {
					if (process != null && !process.HasExited && process.Responding)
						return process.MainModule.FileName; // AnyDesk should always be found
				}
				catch (System.ComponentModel.Win32Exception exp) when (exp.ErrorCode == -2147467259 && exp.NativeErrorCode == 5 && !string.IsNullOrEmpty(_anydeskExe_)) {
					return _anydeskExe_;
				}
				catch (Exception) {

				}
				// Otherwise takes the first .exe in the install folder, in the order
				// Directory.GetFiles returns them, and falls back to _anydeskExe_ when there is
				// none.
				var procFile = System.IO.Directory.Exists(_anydeskPath) ? System.IO.Directory.GetFiles(_anydeskPath, "*.exe").FirstOrDefault() : null;
				return procFile ?? _anydeskExe_;
			}
		}

		public static async Task DownloadAndInstall(ProgressChangedEventHandler progressChangedEventHandler = null) {
			progressChangedEventHandler?.Invoke(Translation._("Downloading support package (~4mb)"), null);

			// Checks reachability first, so an offline machine fails with an exception before any
			// download starts.
			if (!CanReachWebSite("https://get.anydesk.com", false))
				throw new ExceptionTelemetryIgnored("Unable to connect to the Internet.");

			// Download installer and switch to administrator mode run file
			using var client = new WebClient();

			var url = "https://get.anydesk.com/YOUR_CLIENT_ID/SOLRORA_Customer_Support.exe";
			// A random subfolder of the temp path gives each run its own location for the fixed
			// installer file name.
			var downloadDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
			System.IO.Directory.CreateDirectory(downloadDir);
			var downloadFile = System.IO.Path.Combine(downloadDir, "SOLRORA_Customer_Support.exe");
			await client.DownloadFileTaskAsync(url, downloadFile);

			if (!System.IO.File.Exists(downloadFile))
				throw new ExceptionTelemetryIgnored("There was an error setting up remote support. Please try again.");

			var exitCode = -1;
			progressChangedEventHandler?.Invoke(Translation._("Installing"), null);
			var process = new Process();
			process.StartInfo.FileName = downloadFile;
			// With UseShellExecute, the runas verb asks the shell to start the installer elevated.
			process.StartInfo.Verb = "runas";
			process.StartInfo.UseShellExecute = true;
			process.StartInfo.Arguments = "--remove-first --install \"" + _anydeskPath + "\" --silent --start-with-win";
			process.Start();
			// WaitForExit blocks, so it runs on the thread pool and the awaiting caller's thread
			// stays free.
			await Task.Run(() => process.WaitForExit());
			exitCode = process.ExitCode;
			if (exitCode != 0)
				throw new ExceptionTelemetryIgnored("There was an error setting up remote support. Error code: " + exitCode);

			// The file goes first because Directory.Delete without recursion needs an empty
			// folder.
			System.IO.File.Delete(downloadFile);
			System.IO.Directory.Delete(downloadDir);
		}

		public static string GetAnyDeskID() {
			string anydeskId_tmp = null;
			var process = new Process {
				StartInfo = {
					FileName = _anydeskExe,
					Arguments = "--get-id",
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					UseShellExecute = false,
					CreateNoWindow = true
				}
			};
			// Keeps only the first output line; the ?? ignores later lines, including the null
			// that marks the end of the stream.
			process.OutputDataReceived += (s, e) => anydeskId_tmp = anydeskId_tmp ?? e.Data;
			process.Start();
			process.BeginOutputReadLine();
			// Standard error is drained as well, so a full stderr pipe cannot stall the child
			// before it exits.
			process.BeginErrorReadLine();
			process.WaitForExit();

			// A nine-digit ID is grouped in threes, so 123456789 becomes "123 456 789"; any other
			// text is returned unchanged, and null if nothing was printed.
			if (anydeskId_tmp?.Length == 9 && Regex.IsMatch(anydeskId_tmp, @"^[0-9]*$"))
				return anydeskId_tmp.Substring(0, 3) + ' ' + anydeskId_tmp.Substring(3, 3) + ' ' + anydeskId_tmp.Substring(6, 3);
			return anydeskId_tmp;
		}

		public static (bool online, string state) GetAnyDeskOnlineStatus() {
			string onlineState = null;
			if (System.IO.File.Exists(_anydeskExe)) {

				var process = new Process {
					StartInfo = {
						FileName = _anydeskExe,
						Arguments = "--get-status  --silent", 
						RedirectStandardOutput = true,
						RedirectStandardError = true,
						UseShellExecute = false,
						CreateNoWindow = true
					}
				};
				process.OutputDataReceived += (s, e) => onlineState = onlineState ?? e.Data;
				process.Start();
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
				process.WaitForExit();
			}
			// online is true only for the exact text "online"; with no output, the state says
			// whether the executable is missing or the query failed.
			return (onlineState == "online", onlineState ?? (!System.IO.File.Exists(_anydeskExe) ? "Not installed" : "error determining state"));
		}
	}
}
