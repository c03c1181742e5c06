/*
 * Loads one of two bundled sample projects. It writes the embedded project bytes into an emptied
 * temporary folder and opens that file through AppModel. Each loaded project is checked against
 * the hemisphere, zone, elevation point count and drain count expected for that sample. On a
 * mismatch the project list is cleared and the process exits. On success, setUpForSampleUser stops
 * GPS, keeps the NMEA port from opening, and closes the container window.
 */
using CommonLib.HelperCode;
using WelveRix.Helpers;
using WelveRix.Models;
using NGettext.Wpf;
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Xceed.Wpf.Toolkit;
using static CommonLib.Telemetry;

namespace WelveRix.Views.Windows
{
    /// <summary>
    /// Interaction logic for LoadSampleProjectPage_Vellezo.xaml
    /// </summary>
    public partial class LoadSampleProjectPage_Vellezo
    {
        public static readonly DependencyProperty ContainerWindowProperty = DependencyProperty.Register("ContainerWindow", typeof(ChildWindow),
            typeof(LoadSampleProjectPage_Vellezo));

        /// <summary>ChildWindow to close when done. Leave null if not using ChildWindow</summary>
        public ChildWindow ContainerWindow
        {
            get => (ChildWindow)GetValue(ContainerWindowProperty);
            set => SetValue(ContainerWindowProperty, value);
        }

        private readonly AppModel _appModel;
        public LoadSampleProjectPage_Vellezo()
        {
            _appModel = AppModel.Instance;
            InitializeComponent();
            // Escape closes the container window from anywhere in the page.
            KeyUp += keyUp;
        }

        private void keyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                ContainerWindow?.Close();
            }
        }

        public void Show()
        {
            // Records a page view before the window opens.
            Obsolete_TrackPageView("Load Sample Projects Page");
            ContainerWindow.Show();

            ContainerWindow.Closing += (s, e) =>
            {
            };
        }

        private async void buttonSample1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clears the currently loaded projects before the sample replaces them.
                AppModel.ProjectVariablesList.Clear();
                byte[] files = Properties.Resources.Sample_Field;
                string convertedProjectFolder = GlobalProperties.SampleProjectTempFolder;
                // Deletes the temporary folder recursively and recreates it, so only the sample
                // file being opened is present there.
                if (Directory.Exists(convertedProjectFolder)) Directory.Delete(convertedProjectFolder, true);
                Directory.CreateDirectory(convertedProjectFolder);
                string tciFile = Path.Combine(convertedProjectFolder, "Sample_Field.tci");
                File.WriteAllBytes(tciFile, files);
                // Passing false as the last argument is the same choice for both samples. The
                // checks below read the project this call leaves in ProjectVariables.
                await _appModel.OpenProjectWithBusyIndicatorAsync(_appModel.BusyIndicationStatus, tciFile, false);

                // The field sample must be northern hemisphere, zone 15, with exactly 20061
                // elevation points and no drains. Any difference ends the application with
                // Environment.Exit(0) once the message is dismissed.
                if (_appModel.ProjectVariables.UtmNS != "N" || _appModel.ProjectVariables.UtmZone != 15
                    || _appModel.ProjectVariables.ElevationList.Count != 20061 || _appModel.ProjectVariables.Drains.Count != 0)
                {
                    MessageBoxHelper.Show(Translation._("Wrong project file!") + Environment.NewLine + Translation._("Reinstall program again."));
                    AppModel.ProjectVariablesList.Clear();
                    Environment.Exit(0);
                }

                setUpForSampleUser();
            }
            catch (Exception ex)
            {
                // A failure during writing or opening lands here. In that case setUpForSampleUser
                // is never called, so GPS is left as it was.
                MessageBoxHelper.ShowNonblocking(Translation._("Failed to read project.") + Environment.NewLine + Translation._("Details: ") + ex.Message,
                    Translation._("Alert"), MessageBoxButton.OK);
            }
        }

        private async void buttonSample2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AppModel.ProjectVariablesList.Clear();
                byte[] files = Properties.Resources.Sample_Drain;
                string convertedProjectFolder = GlobalProperties.SampleProjectTempFolder;
                if (Directory.Exists(convertedProjectFolder)) Directory.Delete(convertedProjectFolder, true);
                Directory.CreateDirectory(convertedProjectFolder);
                string tciFile = Path.Combine(convertedProjectFolder, "Sample_Drain.tci");
                File.WriteAllBytes(tciFile, files);
                await _appModel.OpenProjectWithBusyIndicatorAsync(_appModel.BusyIndicationStatus, tciFile, false);

                // The drain sample must be northern hemisphere, zone 14, with no elevation points
                // and exactly four drains.
                if (_appModel.ProjectVariables.UtmNS != "N" || _appModel.ProjectVariables.UtmZone != 14
                    || _appModel.ProjectVariables.ElevationList.Count != 0 || _appModel.ProjectVariables.Drains.Count != 4)
                {
                    MessageBoxHelper.Show(Translation._("Wrong project file!") + Environment.NewLine + Translation._("Reinstall program again."));
                    AppModel.ProjectVariablesList.Clear();
                    Environment.Exit(0);
                }

                setUpForSampleUser();
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowNonblocking(Translation._("Failed to read project.") + Environment.NewLine + Translation._("Details: ") + ex.Message,
                    Translation._("Alert"), MessageBoxButton.OK);
            }
        }

        private void setUpForSampleUser()
        {
            // The GPS notice is shown for every application name except the one compared here. GPS
            // is stopped in all cases.
            if (ApplicationName != CommonLib.HelperCode.SolroraSoftwareNames.ControlVellezoHD)
            {
                CommonLib.HelperCode.MessageBoxHelper.ShowNonblocking(Translation._("You can't use GPS in sample project.") + Environment.NewLine
                    + Translation._("Please use 'Test your GPS' menu in main page."));
            }

            AppModel.Instance.StopGps();
            // Stops the NMEA port from being reopened after GPS is stopped while the sample is
            // loaded.
            AppModel.Instance.NmeaPort.ForceNotOpen = true;
            ContainerWindow?.Close();
        }
    }
}
