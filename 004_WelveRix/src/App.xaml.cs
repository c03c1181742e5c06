/*
 * Starts the program: names the application for telemetry and the settings files, loads the
 * settings and the UI language, applies the licence found on disk, and then lets the main window
 * open (it finishes start-up, opening the GPS ports and offering autosave recovery, once shown).
 * The display theme recolours the windows; an unhandled error opens the error-report window.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows;
using WelveRix.Models;

namespace WelveRix
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            Telemetry.SetApplication(SolroraSoftwareNames.WelveRix);
            Telemetry.SetCodeBuildTime(Buildtime.CompilationTimestampUtc);
            base.OnStartup(e);

            SetUpTranslation();
            var appModel = AppModel.Instance;
            var settings = appModel.ApplicationSettings;
            settings.SelectCulture(settings.Language);
            appModel.Permissions.ApplyUnlock();
            // the error report gathers the logs, the settings and the open project from here
            ExceptionWindow.SetFilePathsEvent += () =>
            {
                ExceptionWindow.ErrorLogPath = LorvaLioSettings.ErrorLogsPath;
                ExceptionWindow.SettingFile = System.IO.Path.Combine(AppModel.SettingsPath, AppModel.SettingsFileV2);
                ExceptionWindow.ProjectFilename = appModel.ProjectVariables?.Temp.ProjectFilename;
                ExceptionWindow.ProjectFilenameAutoSave = appModel.ProjectVariables?.Temp.ProjectFilenameAutoSave;
            };
            appModel.PropertyChanged += (s, args) =>
            {
                if (args.PropertyName == nameof(AppModel.DisplayTheme))
                    applyTheme(appModel.DisplayTheme);
            };
        }

        /// <summary>Texts follow the chosen language from the catalogues in Locale beside the program.</summary>
        internal static void SetUpTranslation() => NGettext.Wpf.Translation.Localizer = new NGettext.Wpf.Localizer(new NGettext.Wpf.CultureTracker(), "WelveRix");

        /// <summary>Day is dark text on white, night light text on dark grey, high contrast yellow on black.</summary>
        private void applyTheme(DisplayThemes theme)
        {
            var (text, background) = theme == DisplayThemes.Night ? (Colors.WhiteSmoke, Color.FromRgb(32, 32, 32))
                : theme == DisplayThemes.HighContrast ? (Colors.Yellow, Colors.Black)
                : (Colors.Black, Colors.White);
            Resources["TextBrush"] = new SolidColorBrush(text);
            Resources["WindowBackgroundBrush"] = new SolidColorBrush(background);
            foreach (Window window in Windows)
            {
                window.Foreground = (Brush)Resources["TextBrush"];
                window.Background = (Brush)Resources["WindowBackgroundBrush"];
            }
        }

        private void app_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Telemetry.TrackException(e.Exception);
            e.Handled = true;
            if (!ExceptionWindow.IsOpen)
                new ExceptionWindow(e.Exception.Message, e.Exception, NGettext.Wpf.Translation._("Something went wrong")).ShowDialog();
        }
    }
}
