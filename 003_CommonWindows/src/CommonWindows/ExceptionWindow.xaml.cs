/*
 * Shows an error or user-report dialog, writes the exception to a log file in the background and,
 * on request, packs diagnostic files into a zip and hands it to an uploader. The static paths
 * (ErrorLogPath, ProjectFilename, SettingFile and the others) are shared by the whole process;
 * subscribers to SetFilePathsEvent can set them, and the constructor raises that event before
 * anything reads them. The Send report button validates the input and calls GetFilesForUpload,
 * which picks files under a 500 MB total. It then zips those files together with a letter and
 * passes the zip to EmailUtil.LogErrorReport, whose progress and completion callbacks drive the
 * busy indicator and close the window. Closing the window deletes every zip in the error log
 * folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommonLib;
using CommonLib.HelperCode;
using static CommonLib.HelperCode.FileHelpers;
using CommonLib.HelperCode.IO;
using CommonWindows.HelperCode;
using Ionic.Zip;
using NGettext.Wpf;

namespace CommonWindows
{
    /// <summary>
    /// Interaction logic for ExceptionWindow.xaml
    /// </summary>
    public partial class ExceptionWindow : HelperCode.WindowBase
    {
        // https://stackoverflow.com/questions/12046242/how-to-prevent-the-maximize-button-from-being-enabled-but-keep-the-minimize-but
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
        /// <summary>
        /// Index of the window style value and the style bit that OnSourceInitialized clears with
        /// GetWindowLong and SetWindowLong to remove the minimize button.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_MINIMIZEBOX = 0x20000; // Winuser.h

        /// <summary>
        /// Appended after a product or process name to form the error log name, e.g. "MyApp
        /// UnhandledException.log"; the name also matches the *.log pattern that GetFilesForUpload
        /// collects.
        /// </summary>
        public const string EXCEPTION_FILE_SUFFIX = "UnhandledException.log";
        /// <summary>
        /// GetFilesForUpload recreates this file with the file list, and buttonReport_Click then
        /// appends the report body, so both steps must use this same name.
        /// </summary>
        public const string LAST_LETTER_FILE_NAME = "LastLetter.txt";

        /// <summary>
        /// Set in the Loaded handler and cleared in Closed. The upload callbacks check it before
        /// touching the window. It is static, so it reflects the last window that loaded or closed.
        /// </summary>
        public static bool IsOpen { get; private set; } = false;

        /// <summary>
        /// Marks touch boundary feedback as handled, so the window does not move when a touch
        /// scroll reaches the end of a text box.
        /// </summary>
        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Needs the native handle, which exists only once the source is initialized. Reads the
        /// style, masks out WS_MINIMIZEBOX and writes the value back.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var value = GetWindowLong(hwnd, GWL_STYLE);
            SetWindowLong(hwnd, GWL_STYLE, (value & ~WS_MINIMIZEBOX));
        }

        /// <summary>
        /// These defaults are copied once from DiagnosticsLogger and CacheUtil when the type is
        /// first used; they are public fields and can be reassigned later.
        /// </summary>
        public static string LogPath = DiagnosticsLogger.LogDirectory;
        public static string ReportZipFileName = DiagnosticsLogger.ReportZipFileName;
        public static string LogZipFileName = DiagnosticsLogger.LogZipFileName;
        public static string CacheFileName = CacheUtil.CacheFileLocation;
        /// <summary>
        /// Folder for the error log, LastLetter.txt, LastException.txt, leftLogs.txt and the upload
        /// zip. It must be set before writeErrorLog, GetFilesForUpload or CleanFiles run, because
        /// Path.Combine and DirectoryInfo throw on null.
        /// </summary>
        public static string ErrorLogPath { get; set; }
        /// <summary>
        /// Manual-save project path. GetFilesForUpload fills an empty path from the auto-save one
        /// (and the other way round) and uploads whichever file was written last.
        /// </summary>
        public static string ProjectFilename { get; set; }

        public static string ProjectFilenameAutoSave { get; set; }

        /// <summary>
        /// Settings file, added to the upload when it exists.
        /// </summary>
        public static string SettingFile { get; set; }

        /// <summary>
        /// Raised by the constructor before any static path is read, so subscribers can set
        /// ErrorLogPath, ProjectFilename and the others first.
        /// </summary>
        public static event EmptyEventHandler SetFilePathsEvent;
        public static void FireSetFilePathsEvent()
        {
            SetFilePathsEvent?.Invoke();
        }

        //Bug Report fields
        public static readonly DependencyProperty BusyIndicationStatusProperty = DependencyProperty.Register("BusyIndicationStatus", typeof(BusyStatus), typeof(ExceptionWindow), new FrameworkPropertyMetadata(new BusyStatus())
        );

        /// <summary>
        /// Prefix for the progress text, e.g. "Sending..." followed by "42%". It is translated
        /// once, when the window is constructed.
        /// </summary>
        private readonly string _busyIndicationText = Translation._("Sending...");
        /// <summary>
        /// Static, so a second window also sees an upload that is already running. It is set at the
        /// start of buttonReport_Click and cleared on a validation failure, on an exception, or in
        /// webClientUploadCompleted.
        /// </summary>
        public static bool IsUploadingFiles { get; set; } = false;
        /// <summary>
        /// Bound by the BusyIndicator in the XAML. The default BusyStatus in the metadata is one
        /// instance, shared by every window that does not set its own.
        /// </summary>
        public BusyStatus BusyIndicationStatus
        {
            get => (BusyStatus)GetValue(BusyIndicationStatusProperty);
            set => SetValue(BusyIndicationStatusProperty, value);
        }

        public static readonly DependencyProperty ErrorTextProperty = DependencyProperty.Register(
            "ErrorText",
            typeof(string),
            typeof(ExceptionWindow), new UIPropertyMetadata(string.Empty));

        /// <summary>
        /// Shown read-only in the dialog, and it is also the text that Copy puts on the clipboard.
        /// </summary>
        public string ErrorText
        {
            get => (string)GetValue(ErrorTextProperty);
            set => SetValue(ErrorTextProperty, value);
        } 

        /// <summary>
        /// True when error text was passed in, false for a report the user started; it chooses the
        /// default description text and the report type.
        /// </summary>
        public bool IsErrorReport => (!String.IsNullOrEmpty(this.ErrorText));

        public static readonly DependencyProperty ErrorDetailProperty = DependencyProperty.Register(
            "ErrorDetail",
            typeof(string),
            typeof(ExceptionWindow), new UIPropertyMetadata(string.Empty));

        /// <summary>
        /// The user's description, bound two-way and updated on every keystroke;
        /// UserReportHelper.DetailMessage fills it first.
        /// </summary>
        public string ErrorDetail
        {
            get => (string)GetValue(ErrorDetailProperty);
            set => SetValue(ErrorDetailProperty, value);
        }

        public static readonly DependencyProperty TitleTextProperty = DependencyProperty.Register(
            "TitleText",
            typeof(string),
            typeof(ExceptionWindow), new UIPropertyMetadata(string.Empty));

        public string TitleText
        {
            get => (string)GetValue(TitleTextProperty);
            set => SetValue(TitleTextProperty, value);
        }

        public static readonly DependencyProperty UserNameProperty = DependencyProperty.Register(
            "UserName",
            typeof(string),
            typeof(ExceptionWindow), new UIPropertyMetadata(string.Empty));

        /// <summary>
        /// Filled from Telemetry at construction; reportValidationCheck requires it to be
        /// non-empty.
        /// </summary>
        public string UserName
        {
            get => (string)GetValue(UserNameProperty);
            set => SetValue(UserNameProperty, value);
        }

        public static readonly DependencyProperty UserMailProperty = DependencyProperty.Register(
            "UserMail",
            typeof(string),
            typeof(ExceptionWindow), new UIPropertyMetadata(string.Empty));

        /// <summary>
        /// reportValidationCheck requires a non-empty value with an @ followed by a non-space
        /// character.
        /// </summary>
        public string UserMail
        {
            get => (string)GetValue(UserMailProperty);
            set => SetValue(UserMailProperty, value);
        }

        /// <summary>
        /// Static copy of the error text, so the static GetFilesForUpload can write it to
        /// LastException.txt. The most recently constructed window overwrites it.
        /// </summary>
        private static string _errorTextForReproSteps = string.Empty;

        /// <summary>
        /// The order matters: the paths are set through the event before anything uses them, and
        /// the bound values are in place before Loaded assigns the DataContext. A null exception
        /// means no log file is written.
        /// </summary>
        public ExceptionWindow(string errorText, Exception exception, string titleText)
        {
            this.InitializeComponent();
            FireSetFilePathsEvent();

            this.ErrorText = errorText;
            _errorTextForReproSteps = errorText;
            this.TitleText = titleText;
            this.ErrorDetail = UserReportHelper.DetailMessage(this.IsErrorReport);
            this.UserName = Telemetry.CurrentUserName;
            this.UserMail = Telemetry.CurrentUserEmail;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;


            // Write error log file
            if (exception != null)
            {
                // Runs on a worker thread, so the window opens without waiting for file I/O or
                // retries.
                writeErrorLog(exception);
            }

            this.Loaded += windowMessage_Loaded;
            this.Closing += exceptionWindow_Closing;
            this.Closed += windowMessage_Closed;
        }

        /// <summary>
        /// Lock object for writeErrorLog, shared by all windows because it is static.
        /// </summary>
        private static readonly object lockObject = new object();

        private void writeErrorLog(Exception exception)
        {
            Task.Run(() =>
            {
                // TryEnter returns at once, so an exception that arrives while another log is
                // being written is dropped, not queued.
                if (!Monitor.TryEnter(lockObject))      // Only one error log can be created at a time.
                {
                    return;
                }
                try
                {
                    // Telemetry gets the exception before it is unwrapped, so it sees the original
                    // wrapper.
                    Telemetry.TrackException(exception);

                    // Remove unnecessary error message
                    if (exception is ThreadAbortException tae)
                    {
                        // Only one level is unwrapped per type, in this order. A
                        // ThreadAbortException holding an AggregateException therefore ends up at
                        // the aggregate's first inner exception.
                        exception = tae.InnerException;
                    }
                    if (exception is AggregateException age)
                    {
                        exception = age.InnerException;
                    }

                    // On IOException or UnauthorizedAccessException the write is retried one
                    // second later. Because retry must exceed 5 before the loop stops, there are
                    // six attempts at most. Any other exception ends the loop without writing.
                    var retry = 0;
                    var retryCount = 5;
                    while (true)
                    {
                        try
                        {
                            //We do this in the method itself so we can capture exceptions here and ignore it (even if the errror here is that we cant log the error)
                            var errorMessage = Environment.NewLine + "=============" + Environment.NewLine + DateTime.UtcNow.ToString("yyyy-MM-dd_HH:mm:ss") + " UTC" + Environment.NewLine + "=============" + Environment.NewLine;
                            // The version line is added only when there is an entry assembly,
                            // which can be null when managed code is called from unmanaged code.
                            if (System.Reflection.Assembly.GetEntryAssembly() != null)
                            {
                                errorMessage += Telemetry.ApplicationName.Description() + " ::v" + AssemblyInfoHelper.EntryAssemblyVersion + Environment.NewLine;
                            }
                            errorMessage += exception.ToString();

                            // The old name is built from the product name. If that file exists, it
                            // is moved to the name built from the process executable, replacing
                            // any file already there, so entries collect under one name.
                            var fileName = Path.Combine(ErrorLogPath, AssemblyInfoHelper.AssemblyProductRemote(System.Reflection.Assembly.GetExecutingAssembly()) + " " + EXCEPTION_FILE_SUFFIX);
                            var newFileName = Path.Combine(ErrorLogPath, Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName)) + " " + EXCEPTION_FILE_SUFFIX;
                            if (File.Exists(fileName))
                            {
                                File.Delete(newFileName);
                                File.Move(fileName, newFileName);
                            }
                            // Appends and creates the file if needed, so the log grows across
                            // runs; each entry starts with a UTC timestamp banner.
                            File.AppendAllText(newFileName, errorMessage);
                            break;
                        }
                        catch (Exception err)
                        {
                            if (err is IOException || err is UnauthorizedAccessException)
                            {
                                retry++;
                                if (retry > retryCount)
                                {
                                    break;
                                }
                                Thread.Sleep(1000);
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
                finally
                {
                    // Reached only after TryEnter succeeded, because the early return sits before
                    // the try.
                    Monitor.Exit(lockObject);
                }
            });
        }

        /// <summary>
        /// Deletes every top-level *.zip in ErrorLogPath, not only the zip this window made.
        /// </summary>
        private void exceptionWindow_Closing(object sender, CancelEventArgs e)
        {
            CleanFiles();
        }

        /// <summary>
        /// Lets the upload callbacks know not to touch or close this window.
        /// </summary>
        public void windowMessage_Closed(object sender, EventArgs e)
        {
            IsOpen = false;
        }

        /// <summary>
        /// The DataContext is set here, so the bindings resolve against this window only once it
        /// has loaded; focus goes to the description box.
        /// </summary>
        private void windowMessage_Loaded(object sender, RoutedEventArgs e)
        {
            IsOpen = true;
            this.DataContext = this;
            Telemetry.Info("Critical Error", ("ErrorText", this.ErrorText));
            this.tbxErrorDetail.Focus();
        }

        private void buttonCopy_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetDataObject(this.ErrorText);
        }

        /// <summary>
        /// Close raises Closing, which runs CleanFiles.
        /// </summary>
        private void buttonProceed_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Builds the upload list in a fixed order: project file, settings, cache, error logs,
        /// report zip or loose logs, left-log list, last exception, then LastLetter.txt. It records
        /// each outcome in fileInformation, which becomes the LastLetter.txt text. Each group has
        /// its own try/catch, so one failure skips only that group.
        /// </summary>
        public static List<string> GetFilesForUpload()
        {
            var fileInformation = new StringBuilder();
            fileInformation.AppendLine("======== File list ========");
            // 500 MB cap on the combined size. Files are checked in the order above, so later
            // groups are the ones refused when space runs out.
            const long fileMaxsize = 500L * 1024L * 1024L;
            var fileList = new List<string>();
            long totalFilesSize = 0;

            // Adds the file only if the running total plus its size stays strictly under the cap.
            // For example, with 499 MB already added, a 2 MB file is refused, but a later 512 KB
            // file still fits. A refusal is logged, not thrown.
            void addFileToList(FileInfo file)
            {
                if ((totalFilesSize + file.Length) < fileMaxsize)
                {
                    fileList.Add(file.FullName);
                    totalFilesSize += file.Length;
                    fileInformation.AppendLine($"Added {file.Name} ({file.Length}b)");
                }
                else
                {
                    fileInformation.AppendLine($"Failed to add {file.Name} ({file.Length}b)");
                }
            }

            //Project file
            try
            {
                // When only one path is set, it is copied into the other and written back to the
                // static properties, so both FileInfo objects get a path.
                if (string.IsNullOrEmpty(ProjectFilename) && string.IsNullOrEmpty(ProjectFilenameAutoSave))
                {
                    fileInformation.AppendLine("Project file is not selected.");
                }
                else
                {
                    ProjectFilename = string.IsNullOrEmpty(ProjectFilename) ? ProjectFilenameAutoSave : ProjectFilename;
                    ProjectFilenameAutoSave = string.IsNullOrEmpty(ProjectFilenameAutoSave) ? ProjectFilename : ProjectFilenameAutoSave;

                    var manualSaveFile = new FileInfo(ProjectFilename);
                    var autoSaveFile = new FileInfo(ProjectFilenameAutoSave);

                    // determine which file to check (manual save or auto save)
                    var theFileToCheck = (manualSaveFile.LastWriteTime >= autoSaveFile.LastWriteTime) ? manualSaveFile : autoSaveFile;

                    // The newer file by LastWriteTime is chosen, and a tie goes to the manual
                    // save. A missing file reports the fixed 1601 LastWriteTime, so an existing
                    // file wins over a missing one.
                    if (File.Exists(theFileToCheck.FullName))
                    {
                        addFileToList(theFileToCheck);
                    }
                    else
                    {
                        fileInformation.AppendLine("Project file is not selected.");
                    }
                }
            }
            catch (Exception ex)
            {
                fileInformation.AppendLine("Failed to add the project file.");
                Telemetry.Info("Failed to add a project file");
                Telemetry.TrackException(ex);
            }

            //Config / Setting file
            try
            {
                //Config / Setting file
                var configInfo = new FileInfo(SettingFile);
                // SettingFile and the cache share one catch, so if the settings step throws (for
                // example, on a null path), the cache file is skipped too.
                if (File.Exists(configInfo.FullName))
                {
                    addFileToList(configInfo);
                }

                //Cache file
                var cacheInfo = new FileInfo(CacheFileName);
                if (File.Exists(cacheInfo.FullName))
                {
                    addFileToList(cacheInfo);
                }
            }
            catch (Exception ex)
            {
                fileInformation.AppendLine("Failed to add the config/settings file.");
                Telemetry.Info("Failed to add a config file");
                Telemetry.TrackException(ex);
            }

            //Error log files
            var errorLog = new DirectoryInfo(ErrorLogPath);
            try
            {
                // Only top-level *.log files, which includes the unhandled-exception log written
                // by writeErrorLog.
                foreach (var file in errorLog.GetFiles("*.log", SearchOption.TopDirectoryOnly))
                {
                    addFileToList(file);
                }
            }
            catch (Exception ex)
            {
                fileInformation.AppendLine("Failed to add the error logs.");
                Telemetry.Info("Failed to add a Error Log File");
                Telemetry.TrackException(ex);
            }

            //Log files
            if (ReportZipFileName != null)
            {
                try
                {
                    var infoPlus = new FileInfo(ReportZipFileName);
                    var log = new DirectoryInfo(LogPath);
                    var logFiles = log.GetFiles("*.log", SearchOption.TopDirectoryOnly);

                    try
                    {
                        // For an existing report zip, each current log is copied in, and a name
                        // already present gets "_new" appended (app.log becomes app.log_new). The
                        // zip is then saved and trimmed by DeleteOldFilesInZip with -90 and
                        // MAXREPORTZIPFILESIZE.
                        if (File.Exists(ReportZipFileName))
                        {
                            using (var zip = ZipFile.Read(ReportZipFileName))
                            {
                                foreach (var fileInfo in logFiles)
                                {
                                    var exists = zip.Any(f => f.FileName == fileInfo.Name);
                                    zip.AddEntry(exists ? fileInfo.Name + "_new" : fileInfo.Name, File.ReadAllBytes(fileInfo.FullName));
                                }
                                zip.Save();
                                DiagnosticsLogger.DeleteOldFilesInZip(ReportZipFileName, -90, DiagnosticsLogger.MAXREPORTZIPFILESIZE);

                                // The FileInfo is rebuilt so that its Length is the size of the
                                // saved and trimmed file.
                                if (zip.Entries.Any())
                                {
                                    infoPlus = new FileInfo(ReportZipFileName);
                                    addFileToList(infoPlus);
                                }
                                else
                                {
                                    fileInformation.AppendLine("Logs zip skipped because it is empty.");
                                }
                            }
                        }
                    }
                    catch // If the file is open process by another process.
                    {
                        // Fallback when reading or updating the zip fails: the zip as it stands
                        // plus every loose log, each still under the size cap.
                        addFileToList(infoPlus);
                        foreach (var file in logFiles)
                        {
                            addFileToList(file);
                        }
                    }
                } 
                catch (Exception ex)
                {
                    fileInformation.AppendLine("Failed to add some or all log files (.zip)");
                    Telemetry.Info("Failed to add some or all log files (.zip)");
                    Telemetry.TrackException(ex);
                } 

                //Left logs
                try
                {
                    // Runs only when both the full log zip and the report zip exist. It writes
                    // leftLogs.txt, listing the entries of LogZipFileName that are missing from
                    // the report zip, then the loose logs that are not in it, in columns padded to
                    // 100 and 30 characters.
                    if (File.Exists(LogZipFileName) && File.Exists(ReportZipFileName))
                    {
                        //Left Log file
                        var filePath = Path.Combine(ErrorLogPath, "leftLogs.txt");
                        // Access is granted before the delete and again after the file is
                        // recreated, because a new file does not keep ACL entries set on the
                        // deleted one.
                        Permissions.GrantAccess(filePath, WellKnownSidType.AuthenticatedUserSid);
                        File.Delete(filePath);
                        File.Create(filePath).Dispose();
                        var fileInfo = new FileInfo(filePath);
                        using (StreamWriter writer = new StreamWriter(filePath, true))
                        {
                            // Make a file list in report zip.
                            List<string> logIncludedList = new List<string>();
                            // Opened read-only with FileShare.Read, so the listing can run while
                            // other readers hold the zip.
                            using (FileStream fs = new FileStream(ReportZipFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                using (var zipRead = ZipFile.Read(fs))
                                {
                                    foreach (var entry1 in zipRead.Entries)
                                    {
                                        logIncludedList.Add(entry1.FileName);
                                    }
                                }
                            }

                            // Compare the file list in report zip with full log list
                            // Write down files if there are logs that are not included in the report.
                            using (FileStream fs = new FileStream(LogZipFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                using (var zipRead = ZipFile.Read(fs))
                                {
                                    foreach (var entry in zipRead.Entries)
                                    {
                                        // Exact, case-sensitive match on entry names.
                                        if (!logIncludedList.Where(name => name == entry.FileName).Any())
                                        {
                                            writer.WriteLine($"{entry.FileName,-100} {entry.UncompressedSize,-30}");
                                        }
                                    }
                                    writer.WriteLine("============================================================================================================================================");
                                    writer.WriteLine("Unzipped and not included log file list");

                                    var log = new DirectoryInfo(LogPath);
                                    var logFiles = log.GetFiles("*.log", SearchOption.TopDirectoryOnly);
                                    foreach (var file in logFiles)
                                    {
                                        if (!logIncludedList.Contains(file.Name))
                                        {
                                            writer.WriteLine($"{file.Name,-100} {file.Length,-30}");
                                        }
                                    }
                                }
                            }
                        }

                        // Add the list to upload list
                        Permissions.GrantAccess(filePath, WellKnownSidType.AuthenticatedUserSid);
                        addFileToList(fileInfo);
                    }
                }
                catch (Exception ex)
                {
                    fileInformation.AppendLine("Failed to make a list of remaining logs");
                    Telemetry.Info("Failed to make a list of remaining logs");
                    Telemetry.TrackException(ex);
                }
            }

            //Last exception message to be used in Repro Steps
            try
            {
                // Skipped for user reports, where the error text is empty; the latest text is
                // always rewritten into a fresh file.
                if (!String.IsNullOrEmpty(_errorTextForReproSteps))
                { 
                    var filePath = Path.Combine(ErrorLogPath, "LastException.txt");
                    if (File.Exists(filePath)) File.Delete(filePath);
                    using (StreamWriter writer = new StreamWriter(filePath, true))
                    {
                        writer.WriteLine(_errorTextForReproSteps);
                    }
                    addFileToList(new FileInfo(filePath));
                }
            }
            catch (Exception ex)
            {
                Telemetry.Info("Failed to last exception file.");
                Telemetry.TrackException(ex);
            }

            //Message file
            try
            {
                // Recreated every time with the file list text; buttonReport_Click later appends
                // the report body. It is added straight to fileList, so the size cap does not
                // apply to it.
                var filePath = Path.Combine(ErrorLogPath, LAST_LETTER_FILE_NAME);
                Permissions.GrantAccess(filePath, WellKnownSidType.AuthenticatedUserSid);
                File.Delete(filePath);
                File.Create(filePath).Dispose();
                using (StreamWriter writer = new StreamWriter(filePath, true))
                {
                    writer.WriteLine(fileInformation.ToString());
                }
                Permissions.GrantAccess(filePath, WellKnownSidType.AuthenticatedUserSid);
                fileList.Add(filePath);
            }
            catch (Exception ex)
            {
                Telemetry.Info("Failed to make Body message.");
                Telemetry.TrackException(ex);
            }

            return fileList;
        }

        /// <summary>
        /// Deletes every top-level zip in ErrorLogPath. Failures are ignored per file, so one
        /// locked zip does not stop the rest.
        /// </summary>
        public void CleanFiles()
        {
            var errorLogFolder = new DirectoryInfo(ErrorLogPath);
            var createdFiles = errorLogFolder.GetFiles("*.zip", SearchOption.TopDirectoryOnly);
            foreach (var file in createdFiles)
            {
                if (File.Exists(file.FullName))
                {
                    try
                    {
                        Permissions.GrantAccess(file.FullName, WellKnownSidType.AuthenticatedUserSid);
                        File.Delete(file.FullName);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Checks in order and stops at the first failure: site reachable, name set, e-mail set,
        /// then an @ followed by a non-space character. Each failure shows a message and focuses
        /// its field. For example, "a@b" passes, while "a@ b" fails.
        /// </summary>
        public bool reportValidationCheck()
        {
            // Reachability is checked before any field, so an offline user sees only the
            // connection message.
            if (!CanReachReportSite())
            {
                System.Windows.MessageBox.Show(Translation._("Failed to connect to the Internet.") + "\n" + Translation._("Please check your Internet connection."));
                return false;
            }
            if (string.IsNullOrEmpty(UserName))
            {
                System.Windows.MessageBox.Show(Translation._("Type your Name."));
                tboxUserName.Focus();
                return false;
            }
            if (string.IsNullOrEmpty(UserMail))
            {
                System.Windows.MessageBox.Show(Translation._("Type your Email."));
                tboxUserMail.Focus();
                return false;
            }
            if (!Regex.IsMatch(UserMail.Trim(), @"@[^\s]", RegexOptions.IgnoreCase))
            {
                System.Windows.MessageBox.Show(Translation._("Type valid email address."));
                tboxUserMail.Focus();
                return false;
            }
            return true;
        }

        /// <summary>True when the address the report is sent to (EmailUtil.ErrorReportAddress) can be reached.</summary>
        public static bool CanReachReportSite() => WebHelpers.CanReachWebSite(EmailUtil.ErrorReportAddress);

        /// <summary>
        /// Signature of SetFilePathsEvent.
        /// </summary>
        public delegate void EmptyEventHandler();

        /// <summary>
        /// The percentage uses integer division, e.g. 3,000 of 12,000 bytes gives 25 and the text
        /// "Sending...25%". At 100, and only while the window is open, the text switches to a
        /// longer wait message.
        /// </summary>
        private void webClientUploadProgressChanged(object sender, System.Net.UploadProgressChangedEventArgs e)
        {
            BusyIndicationStatus.BusyIndicatorProgressValue = (int)((e.BytesSent * 100) / (e.TotalBytesToSend));
            BusyIndicationStatus.BusyIndicatorText = _busyIndicationText + (int)((e.BytesSent * 100) / (e.TotalBytesToSend)) + "%";
            if (BusyIndicationStatus.BusyIndicatorProgressValue == 100 && IsOpen)
            {
                BusyIndicationStatus.BusyIndicatorText = Translation._("Sending data now...") + Environment.NewLine + Translation._("It will take 1-5 minutes, depending on your Internet connection.");
            }
        }

        /// <summary>
        /// Runs when the upload ends, whether it succeeded or failed. It resets the indicator,
        /// shows a non-blocking result and clears IsUploadingFiles so another report can start. If
        /// the window is still open, it closes it, which also deletes the zips.
        /// </summary>
        private void webClientUploadCompleted(object sender, System.Net.UploadFileCompletedEventArgs e)
        {
            BusyIndicationStatus.FinishAndResetCancelled();
            if (e.Error != null)  // Failed and sending is finished
            {
                Telemetry.TrackException(e.Error);
                MessageBoxHelper.ShowNonblocking(Translation._("Failed to send report. Please try again or send us an email directly: support@solrora.example."), "", MessageBoxButton.OK, MessageBoxImage.None);
            }
            else
            {
                MessageBoxHelper.ShowNonblocking(Translation._("The report has been sent! :)"), "", MessageBoxButton.OK, MessageBoxImage.None);
            }

            IsUploadingFiles = false;

            if (IsOpen)
            {
                Close();
            }
        }

        /// <summary>
        /// What Send does once the fields pass: packs the report's files and the letter into a zip in
        /// ErrorLogPath and hands it to EmailUtil.LogErrorReport.
        /// </summary>
        public static void SendReport(string userName, string userMail, string errorDetail, string errorText,
            System.Net.UploadProgressChangedEventHandler uploadProgressChanged, System.Net.UploadFileCompletedEventHandler uploadCompleted)
        {
            // Created empty, then overwritten by zip.Save below. As a *.zip in ErrorLogPath,
            // CleanFiles deletes it when the window closes.
            var zipFileName = Path.Combine(ErrorLogPath, "UploadFiles_" + DateTime.UtcNow.ToString("yyyy-MM-dd-hhmmss") + ".zip");
            File.Create(zipFileName).Dispose();

            int cnt = 0;
            using (ZipFile zip = new ZipFile())
            {
                // Must run before the letter is written: it recreates LastLetter.txt with the
                // file list, and the body is then appended after that list.
                var files = GetFilesForUpload();

                using (StreamWriter writer = new StreamWriter(Path.Combine(ErrorLogPath, LAST_LETTER_FILE_NAME), true))
                {
                    //Write last letter
                    writer.WriteLine(UserReportHelper.MakeBody(userName, userMail, errorDetail, errorText));
                }

                foreach (string file in files)
                {
                    FileInfo fileinfo = new FileInfo(file);
                    // Empty files are skipped, so cnt counts only the files actually zipped
                    // and passed to the uploader.
                    if (fileinfo.Length > 0)
                    {
                        // Stored at the zip root, without folders.
                        zip.AddFile(file, "");
                        cnt++;
                    }
                }
                zip.Save(zipFileName);
            }

            // The report type is "User Report" when there is no error text; progress and
            // completion are reported through the two callbacks.
            EmailUtil.LogErrorReport(errorDetail, (errorText == "") ? "User Report" : "Error Report", userMail, userName, zipFileName, cnt, uploadProgressChanged, uploadCompleted);
        }

        /// <summary>
        /// A second click while an upload runs only shows a message. After a successful hand-off,
        /// IsUploadingFiles stays true until webClientUploadCompleted clears it.
        /// </summary>
        private void buttonReport_Click(object sender, RoutedEventArgs e)
        {
            if (IsUploadingFiles)
            {
                MessageBoxHelper.Show(Translation._("Report is being sent"), "", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            try
            {
                IsUploadingFiles = true;

                if (!reportValidationCheck())
                {
                    IsUploadingFiles = false;
                    return;
                }
                BusyIndicationStatus.Start(Translation._("Collecting data..."));

                SendReport(UserName, UserMail, ErrorDetail, ErrorText, webClientUploadProgressChanged, webClientUploadCompleted);
                BusyIndicationStatus.BusyIndicatorText = _busyIndicationText;
            }
            catch (Exception ex)
            {
                // Any failure while collecting or zipping lands here. The flag and the indicator
                // are reset so the user can retry, and the message is shown only if the window is
                // still open.
                IsUploadingFiles = false;
                BusyIndicationStatus.FinishAndResetCancelled();
                if (IsOpen)
                {
                    string errorMessage
                       = Translation._("Error sending report!")
                       + Environment.NewLine + Environment.NewLine
                       + Translation._("Could you send us an email with the error messages to {0} so we can fix it?", GlobalProperties.Instance.SupportEmail);
                    Xceed.Wpf.Toolkit.MessageBox.Show(this, errorMessage);
                }
                Telemetry.TrackException(ex);
            }
        }
    }
}
