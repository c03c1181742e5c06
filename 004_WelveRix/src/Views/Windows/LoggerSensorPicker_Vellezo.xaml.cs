/*
 * Records which sensor readings the survey will log by writing one SensorLoggingMode value into
 * AppModel.ProjectVariables, then closes the window as confirmed. Each button handler sets the
 * mode first and then sets DialogResult, so the opener can read the new mode as soon as ShowDialog
 * returns true. Every handler dereferences AppModel, so the opener must assign it before the
 * window is shown. The depth sounder choice also clears AppModel.GpsRtkRequired.
 */
using CommonWindows.HelperCode;
using WelveRix.Models;
using System.Windows;

namespace WelveRix.Views.Windows
{
    public partial class LoggerSensorPicker_Vellezo : NotifyableWindow
    {
        #region Dependency Properties
        /// <summary>
        /// Registered without metadata, so the value starts as null until the opener sets it in
        /// code or through a binding.
        /// </summary>
        public static readonly DependencyProperty AppModelProperty = DependencyProperty.Register(
                "AppModel",
                typeof(AppModel),
                typeof(LoggerSensorPicker_Vellezo));

        public AppModel AppModel
        {
            get { return (AppModel)GetValue(AppModelProperty); }
            set { SetValue(AppModelProperty, value); }
        }

        #endregion

        #region Constructor
        public LoggerSensorPicker_Vellezo()
        {
            InitializeComponent();
        }
        #endregion

#pragma warning disable IDE1006 // Naming Styles
        private void buttonLogElevation_Click(object sender, RoutedEventArgs e)
#pragma warning restore IDE1006 // Naming Styles
        {
            AppModel.ProjectVariables.SensorLoggingMode = CommonLib.HelperCode.SensorLoggingMode.ElevationMode;
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true; on a window opened with Show, WPF throws InvalidOperationException
            // instead.
            DialogResult = true;
        }

#pragma warning disable IDE1006 // Naming Styles
        private void buttonLogDualEm1S_Click(object sender, RoutedEventArgs e)
#pragma warning restore IDE1006 // Naming Styles
        {
            AppModel.ProjectVariables.SensorLoggingMode = CommonLib.HelperCode.SensorLoggingMode.DualEM1S;
            DialogResult = true;
        }

#pragma warning disable IDE1006 // Naming Styles
        private void buttonLogDualEm1HS_Click(object sender, RoutedEventArgs e)
#pragma warning restore IDE1006 // Naming Styles
        {
            AppModel.ProjectVariables.SensorLoggingMode = CommonLib.HelperCode.SensorLoggingMode.DualEM1HS;
            DialogResult = true;
        }

#pragma warning disable IDE1006 // Naming Styles
        private void buttonLogDualEm21S_Click(object sender, RoutedEventArgs e)
#pragma warning restore IDE1006 // Naming Styles
        {
            AppModel.ProjectVariables.SensorLoggingMode = CommonLib.HelperCode.SensorLoggingMode.DualEM21S;
            DialogResult = true;
        }

#pragma warning disable IDE1006 // Naming Styles
        private void buttonLogDualEm421S_Click(object sender, RoutedEventArgs e)
#pragma warning restore IDE1006 // Naming Styles
        {
            AppModel.ProjectVariables.SensorLoggingMode = CommonLib.HelperCode.SensorLoggingMode.DualEM421S;
            DialogResult = true;
        }

#pragma warning disable IDE1006 // Naming Styles
        private void buttonLogGeonicsEM38MK2_Click(object sender, RoutedEventArgs e)
#pragma warning restore IDE1006 // Naming Styles
        {
            AppModel.ProjectVariables.SensorLoggingMode = CommonLib.HelperCode.SensorLoggingMode.GeonicsEM38MK2;
            DialogResult = true;
        }

#pragma warning disable IDE1006 // Naming Styles
        private void buttonLogDepthSounder_Click(object sender, RoutedEventArgs e)
#pragma warning restore IDE1006 // Naming Styles
        {
            AppModel.ProjectVariables.SensorLoggingMode = CommonLib.HelperCode.SensorLoggingMode.Depth_Sounder;
            // No other handler in this dialog touches GpsRtkRequired, so choosing elevation or a
            // conductivity setup leaves whatever value it already had rather than setting it back
            // to true.
            AppModel.GpsRtkRequired = false;
            DialogResult = true;
        }
    }
}
