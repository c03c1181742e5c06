/*
 * Writes diagnostic text to per-project log files and archives old logs into zip files. Setup must
 * run first to fix the directory, application name and zip names. Log only enqueues the text and
 * starts a background task if none is running. That task appends the queue to the current file
 * every 15 seconds and ends once NewLogFileName swaps in a new file name or queue. On each new
 * file, a background job refreshes a 90-day report zip capped at 10 MB; only if that succeeds does
 * it refresh a 365-day full zip capped at 500 MB and delete loose logs already inside it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ionic.Zip;

namespace CommonLib.HelperCode.IO
{
	public static class DiagnosticsLogger
	{
		public static readonly long MAXZIPFILESIZE = 524288000; //500MB
		public static readonly long MAXREPORTZIPFILESIZE = 10485760; //10MB
		public static readonly long MAX_LOGFILE_SIZE = 104857600; //100MB
		public static string LogDirectory { get; set; }
		public static string ApplicationName { get; private set; }
		public static string LogZipFileName { get; private set; }
		public static string ReportZipFileName { get; private set; }

		private static string _currentProjectName = "";
		private static string _diagnosticsLogFilename;
		/// <summary>
		/// Queue that Log fills. NewLogFileName replaces it with a fresh instance, and the
		/// background task detects the swap by comparing references.
		/// </summary>
		private static ConcurrentQueue<string> _logCache { get; set; } = new ConcurrentQueue<string>();

		public static string CurrentLogFilename
		{
			get
			{
				// The first read without a name starts a "NewProject" log; this relies on
				// LogDirectory already being set.
				if (string.IsNullOrWhiteSpace(_diagnosticsLogFilename))
				{
					NewLogFileName(projectName: "NewProject");
				}

				return _diagnosticsLogFilename;
			}
			set => _diagnosticsLogFilename = value;
		}

		public static bool IsLoggingActive { get; set; } = true;

		/// <summary> Records a failure of the logger itself in the trace output; alsoSendTelemetry sends it on as well. </summary>
		private static void TrackException(this Exception ex, bool alsoSendTelemetry)
		{
			System.Diagnostics.Trace.WriteLine(ex);
			if (alsoSendTelemetry)
				Telemetry.TrackException(ex, true);
		}

		public static Task LogProcessingThread;

		public static void Setup(string logDirectory, string applicationName = null, string fileName = null)
		{
			// Falls back from the given name to the entry assembly's name and then to the
			// AppDomain name.
			ApplicationName = applicationName ?? Assembly.GetEntryAssembly()?.GetName().Name ?? AppDomain.CurrentDomain.FriendlyName;
			LogDirectory = logDirectory;
			LogZipFileName = Path.Combine(LogDirectory, ApplicationName + "_LogZip.zip");
			ReportZipFileName = Path.Combine(LogDirectory, ApplicationName + "_ReportLogZip.zip");
			fileName ??= "NewProject";
			NewLogFileName(fileName);
		}

		/// <summary>
		/// Keeps the plain project name in _currentProjectName, without the [Swap] suffix, so a
		/// size rollover at 100 MB reopens under the same name.
		/// </summary>
		public static void NewLogFileName(string projectName = "NewProject", bool isSwapped = false)
		{
			_currentProjectName = projectName;
			if (isSwapped)
			{
				projectName += "[Swap]";
			}

			var loggingDir = LogDirectory;

			if (!Directory.Exists(loggingDir))
			{
				Directory.CreateDirectory(loggingDir);
			}

			try
			{
				// While the writer task is still running, leftover entries in its queue are
				// flushed into the outgoing file here, before the file name changes.
				if (logCacheForThread.Count > 0 && LogProcessingThread is { IsCompleted: false })
				{
					using var stream = new StreamWriter(CurrentLogFilename, true, Encoding.UTF8, 65536);
					while (logCacheForThread.TryDequeue(out string logText))
					{
						stream.WriteLine(logText);
					}

					stream.Flush();
				}
			}
			catch (IOException ex)
			{
				ex.TrackException();
			}
			catch (Exception ex)
			{
				ex.TrackException(alsoSendTelemetry: false);
			}

			// The name is a bracketed UTC timestamp followed by the project name, with spaces
			// turned into underscores. For example, project "Field A" with isSwapped gives
			// "[<timestamp>]Field_A[Swap].log".
			CurrentLogFilename = Path.Combine(loggingDir, $"{DateTime.UtcNow:[yyyy-MM-dd_HH-mm-ss]}{projectName}.log".Replace(" ", "_"));

			_logCache = new ConcurrentQueue<string>();

			// Archiving runs off the caller's thread. The full zip is only refreshed, and old logs
			// only deleted, after the report zip step succeeds.
			Task.Run(() =>
			{
				var success = LogsToZip(ReportZipFileName, -90, MAXREPORTZIPFILESIZE, false);

				if (success)
				{
					LogsToZip(LogZipFileName, -365, MAXZIPFILESIZE, success);
				}
			});

			if (Assembly.GetEntryAssembly() != null)
			{
				// The version line and the project line become the first entries of the new queue,
				// so they head the new file.
				_logCache.Enqueue(ApplicationName + " :: v" + InstalledProgramsHelper.GetVersionForDisplay());
			}

			_logCache.Enqueue("Project " + projectName);
		}

		/// <summary>
		/// Acts only while the zip exceeds maxFileSize. Starting at the cutoff now + days (negative
		/// days give a past date), it removes entries older than the cutoff one at a time until the
		/// zip fits, then moves the cutoff one day later. For days = -90 it tries entries older
		/// than 90 days, then 89, and so on; the loop stops once the cutoff passes now.
		/// </summary>
		public static void DeleteOldFilesInZip(string fileName, int days, long maxFileSize)
		{
			if (!File.Exists(fileName))
			{
				return;
			}

			var fileInfo = new FileInfo(fileName);
			var finalTimeOfFileCreation = DateTime.Now.AddDays(days);
			while (fileInfo.Length > maxFileSize && DateTime.Now >= finalTimeOfFileCreation)
			{
				using (var zip = ZipFile.Read(fileName))
				{
					foreach (var entry in zip.Entries.Where(entry => entry.LastModified < finalTimeOfFileCreation).ToList())
					{
						zip.RemoveEntry(entry.FileName);
						// Saved after each removal so the new file length can be measured before
						// deciding whether to remove more.
						zip.Save(fileName);
						fileInfo = new FileInfo(fileName);

						if (fileInfo.Length <= maxFileSize)
						{
							break;
						}
					}
				}
				finalTimeOfFileCreation = finalTimeOfFileCreation.AddDays(1);
			}
		}

		/// <summary>
		/// Works on a "_temp.zip" copy and only replaces the real zip after every step succeeds.
		/// Returns true on success and false when any exception is caught, leaving the original zip
		/// in place.
		/// </summary>
		public static bool LogsToZip(string zipFileName, int days, long maxFileSize, bool cleanOldLogs)
		{
			var directoryLog = Directory.CreateDirectory(LogDirectory);
			var allLog = directoryLog.GetFiles("*.log", SearchOption.TopDirectoryOnly);
			var allTemp = directoryLog.GetFiles("*.tmp", SearchOption.TopDirectoryOnly);
			var zipTemp = Path.Combine(Path.GetDirectoryName(zipFileName), Path.GetFileNameWithoutExtension(zipFileName));
			zipTemp += "_temp.zip";
			try
			{
				#region Delete Files

				File.Delete(zipTemp);

				foreach (var fileInfo in allTemp)
				{
					File.Delete(fileInfo.FullName);
				}

				// Guarantees zipFileName exists, so File.Copy below has a source; an unreadable
				// zip is replaced by an empty file.
				validateZip(zipFileName);
				
				File.Copy(zipFileName, zipTemp);

				var finalTimeOfFileCreation = DateTime.Today.AddDays((days));
				// An empty file from validateZip is not a valid zip, so it goes to the branch that
				// builds a new archive.
				if (ZipFile.IsZipFile(zipTemp))
				{
					using (var zip = ZipFile.Read(zipTemp))
					{
						var entriesToRemove = new List<ZipEntry>();
						// Logs written after the cutoff replace any entry of the same name: the
						// old entry is removed and the current contents are re-added, so a log
						// still growing is refreshed on each run.
						var totalFiles = allLog.Where(@file => file.LastWriteTime > finalTimeOfFileCreation).ToList();

						foreach (var fileInfo in totalFiles)
						{
							foreach (var entry in zip.Entries.Where(entry => entry.FileName == fileInfo.Name))
							{
								entriesToRemove.Add(entry);
							}
						}

						zip.RemoveEntries(entriesToRemove);

						foreach (var fileInfo in totalFiles)
						{
							zip.AddEntry(fileInfo.Name, File.ReadAllBytes(fileInfo.FullName));
						}
						zip.Save(zipTemp);
					}
				}
				else //Create new Zip file
				{
					File.Delete(zipTemp);
					using (var zip = new ZipFile(zipTemp))
					{
						var filesToAdd = allLog.Where(@file => file.LastWriteTime > finalTimeOfFileCreation).ToList();
						foreach (var fileInfo in filesToAdd)
						{
							zip.AddEntry(fileInfo.Name, File.ReadAllBytes(fileInfo.FullName));
						}
						zip.Save();
					}
				}
				#endregion Delete Files

				DeleteOldFilesInZip(zipTemp, days, maxFileSize);

				File.Delete(zipFileName);
				File.Move(zipTemp, zipFileName);

				#region Delete Old Log Files When they are in the Zip
				// Checks the full zip, not zipFileName. A loose .log is deleted only if an entry
				// with its name is in that zip and it isn't the file currently being written,
				// compared by full path ignoring case.
				if (cleanOldLogs && File.Exists(LogZipFileName))
				{
					using (var zip = new ZipFile(LogZipFileName))
					{
						var filesToDelete = allLog.ToList();
						foreach (var file in filesToDelete)
						{
							var foundInZip = zip.Any(f => f.FileName == file.Name);
							var isActiveLog = !string.IsNullOrWhiteSpace(_diagnosticsLogFilename)
								&& string.Equals(Path.GetFullPath(_diagnosticsLogFilename), file.FullName, StringComparison.OrdinalIgnoreCase);
							if (foundInZip && !isActiveLog)
							{
								File.Delete(file.FullName);
							}
						}
					}
				}

				#endregion Delete Old Log Files When they are in the Zip

				return true;
			}
			catch (IOException)
			{
				//Exception Likely Caused because the file was being used.
			}
			catch (UnauthorizedAccessException)
			{

			}
			catch (OverflowException ex)
			{
				ex.TrackException(alsoSendTelemetry: false);
				//Exception was likely caused by having a large file
				if (File.Exists(LogZipFileName))
				{
					try
					{
						Telemetry.Info($"Failed to read, file size: {new FileInfo(LogZipFileName).Length}");
					}
					catch
					{
					}
				}
			}
			catch (Exception ex)
			{
				ex.TrackException(alsoSendTelemetry: false);
			}
			return false;
		}

		/// <summary>
		/// Deletes a zip that can't be opened, unless access is denied, then creates an empty file
		/// if none exists.
		/// </summary>
		private static void validateZip(string zipFileName)
		{
			if (File.Exists(zipFileName))
			{
				try
				{
					using (var fs = new FileStream(zipFileName, FileMode.OpenOrCreate))
					{
						using (var zip = ZipFile.Read(fs))
						{
							if (zip.Entries.Count < 0)
							{
								File.Delete(zipFileName);
							}
						}
					}
				}
				catch (UnauthorizedAccessException)
				{
					//most likely opened by another user. ignoring
				}
				catch (Exception)
				{
					File.Delete(zipFileName);
				}
			}
			if (!File.Exists(zipFileName))
			{
				File.Create(zipFileName).Dispose();
			}
		}

		public static void Log(string text)
		{
			// While logging is inactive, text is dropped rather than queued.
			if (!IsLoggingActive)
			{
				return;
			}

			_logCache.Enqueue(text);
			tryStartLogProcessor();
		}

		/// <summary>
		/// The queue the background task is draining. NewLogFileName flushes it directly if the
		/// task is still running.
		/// </summary>
		public static ConcurrentQueue<string> logCacheForThread = new ConcurrentQueue<string>();

		private static void appendQueue(ConcurrentQueue<string> queue, string fileName)
		{
			if (queue.IsEmpty)
			{
				return;
			}

			using var stream = new StreamWriter(fileName, true, Encoding.UTF8, 65536);
			while (queue.TryDequeue(out string logText))
			{
				stream.WriteLine(logText);
			}

			stream.Flush();
		}
		private static void tryStartLogProcessor()
		{
			// Only one writer task runs at a time. After it ends, the next Log call starts a new
			// one.
			if (LogProcessingThread == null || LogProcessingThread.IsCompleted)
			{
				LogProcessingThread = Task.Run(() =>
				{
					Thread.CurrentThread.Name = "Diagnostics Logger Thread";
					try
					{
						// The file name and queue are captured at start, so a later swap by
						// NewLogFileName shows up as a mismatch.
						var currentFilename = CurrentLogFilename;
						logCacheForThread = _logCache;

						while (true)
						{
							// After a swap, the captured queue is appended to the captured file
							// and the task ends; the next Log call starts a task for the new file
							// and queue.
							if (currentFilename != CurrentLogFilename || logCacheForThread != _logCache)
							{
								appendQueue(logCacheForThread, currentFilename);
								return;
							}

							using (var stream = new StreamWriter(CurrentLogFilename, true, Encoding.UTF8, 65536))
							{
								//write data to files
								while (logCacheForThread.TryDequeue(out string logText))
								{
									stream.WriteLine(logText);
								}

								stream.Flush();
							}

							var fileInfo = new FileInfo(currentFilename);

							// Rolling over at 100 MB creates a new file and queue, so the check
							// below sees the swap and the task exits.
							if (fileInfo.Length >= MAX_LOGFILE_SIZE)
							{
								NewLogFileName(_currentProjectName);
							}

							if (currentFilename != CurrentLogFilename || logCacheForThread != _logCache)
							{
								appendQueue(logCacheForThread, currentFilename);
								return;
							}

							// Writes are batched: entries logged during the sleep wait up to 15
							// seconds before reaching disk.
							Thread.Sleep(TimeSpan.FromSeconds(15));
						}
					}
					catch (IOException ex)
					{
						ex.TrackException();
						Thread.Sleep(TimeSpan.FromSeconds(3));
					}
					catch (Exception ex)
					{
						ex.TrackException(alsoSendTelemetry: false);
						Thread.Sleep(TimeSpan.FromSeconds(3));
					}
				});
			}
		}
	}
}
