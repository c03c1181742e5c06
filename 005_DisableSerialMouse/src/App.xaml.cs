/*
 * Everything happens in the App constructor before any window opens. It registers global exception
 * handlers, then either relaunches the app elevated or, if already elevated, calls
 * RegistryHelper.DisableSerialMouse. Either way it shuts the application down. Exceptions from the
 * dispatcher, tasks or the app domain all go through handleThrownException, which shows message
 * boxes on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using CommonLib;
using CommonLib.HelperCode;

namespace DisableSerialMouse {
    public partial class App : Application {
        public App() {
            Telemetry.TelemetryKey = "YOUR_TELEMETRY_KEY";

            // Handlers are attached before the admin check so failures during relaunch or the
            // registry change are reported.
            Current.DispatcherUnhandledException += application_DispatcherUnhandledException;

            // This subscribes the same handler to the same event a second time; the Handled check
            // in the handler keeps the second call from showing boxes again.
            DispatcherUnhandledException += application_DispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += taskScheduler_UnobservedTaskException;
            AppDomain.CurrentDomain.UnhandledException += currentDomain_UnhandledException;

            // The non-elevated instance only relaunches itself, and the elevated instance only
            // changes the registry.
            if (!isRunAsAdmin())
                RelaunchAsAdmin();
            else
                RegistryHelper.DisableSerialMouse();

            // Shutdown runs on both paths, so the app never shows a main window.
            Current.Shutdown();
        }

        #region Methods
        public static void RelaunchAsAdmin() {
            // The event is sent before the UAC prompt, so it is recorded even if elevation is
            // refused.
            Telemetry.Event("Launch-DisableSerialMouse");

            //Create a new instance using the same instance file (the currently running app)
            ProcessStartInfo processInfo = new ProcessStartInfo(Assembly.GetEntryAssembly().Location) {
                Verb = "runas",
                FileName = Environment.ProcessPath,
                UseShellExecute = true
            };

            // With UseShellExecute and the "runas" verb, Windows shows the UAC prompt; declining
            // it makes Start throw, which the catch below reports.
            try {
                Process restart = new Process {
                    StartInfo = processInfo,
                    EnableRaisingEvents = true
                };

                restart.Start();
                // This blocks until the elevated copy finishes, and only then does the constructor
                // reach Shutdown.
                restart.WaitForExit();
            } catch (Exception ex) {
                Telemetry.TrackException(ex);

                //The user cancelled the UAC, or there was some other issue. 
                MessageBox.Show("Wasn't able to gain permissions to  disable serial mouse." + Environment.NewLine +
                "For any support staff: Push 'Window key' + 'R' and type 'regedit' to open Registry Editor." + Environment.NewLine +
                "Set HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\sermouse Start to 4.");
            }
        }

        /// <summary>
        /// This checks the current process token; under UAC, an administrator running non-elevated
        /// gets false here.
        /// </summary>
        private bool isRunAsAdmin() {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();

            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        private void currentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            // ExceptionObject need not be an Exception; the as-cast then yields null, which
            // handleThrownException ignores.
            handleThrownException(e.ExceptionObject as Exception);
        }
        private void taskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e) {
            handleThrownException(e.Exception);

            //prevents the app from throwing unhandledexception accross app threads.
            //ref:
            //https://docs.microsoft.com/en-us/dotnet/api/system.threading.tasks.taskscheduler.unobservedtaskexception?view=netcore-3.1
            e.SetObserved();
        }
        private void application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
            // The first handler call sets Handled, so the second subscription returns without
            // doing anything.
            if (!e.Handled) {
                handleThrownException(e.Exception);

                //prevents the app from throwing unhandledexception accross app threads
                //ref: https://stackoverflow.com/a/2186818
                //also prevents the app for closing
                e.Handled = true;
            }
        }
        private void handleThrownException(Exception exception) {
            // The message check below is an exact, case-sensitive string comparison.
            if (exception == null)
                return;

            //don't get a messagebox for following exception
            if (exception.Message == "The operation completed successfully")
                return;

            // Invoke is synchronous, so a background-thread caller waits until the user closes the
            // boxes.
            Current.Dispatcher.Invoke(() => {
                // COM errors get this extra box first, and the generic box below still follows, so
                // the user sees two.
                if (exception is COMException) {
                    //https://docs.microsoft.com/en-us/windows/desktop/w32err/windows-error-codes--2200-2800-
                    MessageBoxHelper.Show(
                        "There has been an error outside of our control. The only known fix is to update Windows" + Environment.NewLine +
                        "Start -> Settings -> Update & Security -> Windows Update -> Check for updates", "Windows error");
                }

                MessageBoxHelper.Show(
                    "There was an error disabling the serial mouse. Probably best to contact support.\n" +
                    "Error Message:\n" + exception.Message, "Error disabing serial mouse");
            });
        }
        #endregion
    }
}
