/*
 * Measures blade clearance as the difference between two GPS heights, taken with the blade at its
 * top and bottom, and writes the result into a caller's text box. Show must be called first. It
 * hooks the window's Closed event, stores the model and target, and sets the buttons so that
 * maximum, then minimum, then OK become available in turn. It then opens the serial ports. Each
 * measurement reads the first implement's zero-calibrated altitude and recomputes BladeClearance,
 * which the XAML binds to the displayed text. On close, the NMEA port is shut only if it was
 * closed when the dialog opened.
 */
using CommonLib.Comms.GPSModels;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;
using CommonLib.HelperCode;
using WelveRix.Models;
using MapLib;
using NGettext.Wpf;
using System;

namespace WelveRix.Views.Windows
{
    /// <summary>
    /// Interaction logic for MeasureBladeHeightClearancePage_Vellezo.xaml
    /// </summary>
    public partial class MeasureBladeHeightClearancePage_Vellezo : UserControl
    {
        /// <summary>
        /// Heights and clearance default to 0, so the clearance shown after the first measurement
        /// equals the maximum height until the minimum is read.
        /// </summary>
        public static readonly DependencyProperty MinimumHeightProperty =
            DependencyProperty.Register(nameof(MinimumHeight), typeof(double), typeof(MeasureBladeHeightClearancePage_Vellezo), new PropertyMetadata(0.0));

        public static readonly DependencyProperty MaximumHeightProperty =
            DependencyProperty.Register(nameof(MaximumHeight), typeof(double), typeof(MeasureBladeHeightClearancePage_Vellezo), new PropertyMetadata(0.0));

        public static readonly DependencyProperty BladeClearanceProperty =
            DependencyProperty.Register(nameof(BladeClearance), typeof(double), typeof(MeasureBladeHeightClearancePage_Vellezo), new PropertyMetadata(0.0));

        public static readonly DependencyProperty ContainerWindowProperty =
            DependencyProperty.Register(nameof(ContainerWindow), typeof(ChildWindow), typeof(MeasureBladeHeightClearancePage_Vellezo));

        public static readonly DependencyProperty TargetTextBoxProperty =
            DependencyProperty.Register(nameof(TargetTextBox), typeof(System.Windows.Controls.TextBox), typeof(MeasureBladeHeightClearancePage_Vellezo));

        /// <summary>
        /// Holds the NMEA port state from before Show opened the ports, so closing can restore it.
        /// </summary>
        public static readonly DependencyProperty WasNmeaPortOpenProperty =
            DependencyProperty.Register(nameof(WasNmeaPortOpen), typeof(bool), typeof(MeasureBladeHeightClearancePage_Vellezo));

        public static readonly DependencyProperty _appModelProperty =
            DependencyProperty.Register(nameof(_appModel), typeof(AppModel), typeof(MeasureBladeHeightClearancePage_Vellezo));

        public MeasureBladeHeightClearancePage_Vellezo()
        {
            this.InitializeComponent();
        }
        
        public double MinimumHeight
        {
            get { return (double)GetValue(MinimumHeightProperty); }
            set { SetValue(MinimumHeightProperty, value); }
        }

        public double MaximumHeight
        {
            get { return (double)GetValue(MaximumHeightProperty); }
            set { SetValue(MaximumHeightProperty, value); }
        }

        public double BladeClearance
        {
            get { return (double)GetValue(BladeClearanceProperty); }
            set { SetValue(BladeClearanceProperty, value); }
        }

        public ChildWindow ContainerWindow
        {
            get { return (ChildWindow)GetValue(ContainerWindowProperty); }
            set { SetValue(ContainerWindowProperty, value); }
        }

        public System.Windows.Controls.TextBox TargetTextBox
        {
            get { return (System.Windows.Controls.TextBox)GetValue(TargetTextBoxProperty); }
            set { SetValue(TargetTextBoxProperty, value); }
        }

        public bool WasNmeaPortOpen
        {
            get { return (bool)GetValue(WasNmeaPortOpenProperty); }
            set { SetValue(WasNmeaPortOpenProperty, value); }
        }

        public AppModel _appModel
        {
            get { return (AppModel)GetValue(_appModelProperty); }
            set { SetValue(_appModelProperty, value); }
        }

        private void containerWindow_Closed(object sender, EventArgs e)
        {
            // Close port if it was not open
            if (!WasNmeaPortOpen)
            {
                // Relies on _appModel having been set by Show before the window closes.
                _appModel.NmeaPort.ClosePort();
            }
        }

        public void Show(AppModel appModel, System.Windows.Controls.TextBox textBox)
        {
            // Removing before adding keeps exactly one Closed handler, however many times Show is
            // called on the same window.
            ContainerWindow.Closed -= containerWindow_Closed;
            ContainerWindow.Closed += containerWindow_Closed;

            _appModel = appModel;
            TargetTextBox = textBox;
            ClearValue(MinimumHeightProperty);
            ClearValue(MaximumHeightProperty);
            ClearValue(BladeClearanceProperty);

            // Forces the order maximum, then minimum, then OK. Each successful click disables its
            // own button and enables the next.
            buttonMeasureMaximumBladeHeight.IsEnabled = true;
            buttonMeasureMinimumBladeHeight.IsEnabled = false;
            buttonOk.IsEnabled = false;

            ContainerWindow.Show();
            // Read after the window is shown but before OpenSerialPorts, so it records whether the
            // port was already open.
            WasNmeaPortOpen = _appModel.NmeaPort.IsOpen;
            appModel.OpenSerialPorts();
        }

        private void buttonMeasureMaximumBladeHeight_Click(object sender, RoutedEventArgs e)
        {
            // A GPS error aborts the reading and leaves the button states unchanged, so the same
            // step can be retried.
            if (_appModel.GpsCurrentErrorOrWarning?.IsError ?? false)
            {
                MessageBoxHelper.ShowNonblocking(Translation._("Please check your GPS settings."), Translation._("Failed to read GPS data."));
                return;
            }

            MaximumHeight = _appModel.GPSManager.Implement1.AltitudeZeroCalibrated;

            buttonMeasureMaximumBladeHeight.IsEnabled = false;
            buttonMeasureMinimumBladeHeight.IsEnabled = true;

            // With maximum 1.25 and minimum still 0, the clearance reads 1.25 until the minimum is
            // taken.
            BladeClearance = MaximumHeight - MinimumHeight;
        }

        private void buttonMeasureMinimumBladeHeight_Click(object sender, RoutedEventArgs e)
        {
            if (_appModel.GpsCurrentErrorOrWarning?.IsError ?? false)
            {
                MessageBoxHelper.ShowNonblocking(Translation._("Please check your GPS settings."), Translation._("Failed to read GPS data."));
                return;
            }
            MinimumHeight = _appModel.GPSManager.Implement1.AltitudeZeroCalibrated;

            buttonMeasureMinimumBladeHeight.IsEnabled = false;
            buttonOk.IsEnabled = true;

            // Maximum 1.25 and minimum 0.40 give 0.85. A minimum above the maximum makes the
            // clearance negative.
            BladeClearance = MaximumHeight - MinimumHeight;
        }

        private void buttonCancelWindow_Click(object sender, RoutedEventArgs e)
        {
            // Closing fires containerWindow_Closed, which returns the port to its earlier state.
            ContainerWindow.Close();
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // A negative clearance keeps the dialog open and leaves the target text unchanged.
            if (BladeClearance < 0)
            {
                MessageBoxHelper.ShowNonblocking(Translation._("Wrong maximum blade clearance value."), "");
                return;
            }

            // Copies the displayed text, which is bound to BladeClearance in the XAML, rather than
            // the number. The target therefore gets the same formatting the user saw.
            TargetTextBox.Text = textBlockBladeClearance.Text;
            ContainerWindow.Close();
        }
    }
}
