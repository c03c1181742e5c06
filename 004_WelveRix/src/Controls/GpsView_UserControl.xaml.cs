/*
 * Connects a GPS receiver and an optional sensor port to a WPF panel that shows their live
 * traffic, a filtered table of fixes and lines that could not be understood. Becoming visible
 * starts everything: brushes are reset, the manager's port events are subscribed and the ports are
 * opened. Becoming hidden or unloaded reverses it: events are unsubscribed, any running port scan
 * is cancelled and the chosen port settings are copied into the application settings and saved.
 * Serial callbacks arrive through the port events and hand all UI work to the dispatcher, with
 * time-based throttles so that bursts of data do not flood it. A port scan closes the GPS port
 * while it runs, reports the best candidate into PortExplorationStatus, and a separate button
 * applies that candidate.
 */
using CommonLib.Comms;
using CommonLib.Comms.GPSModels;
using CommonLib.HelperCode;
using CommonWindows;
using WelveRix.Models;
using WelveRix.Singleton;
using MvvmLib;
using NGettext.Wpf;
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace WelveRix.Controls
{
    /// <summary>
    /// Interaction logic for GPSView_usercontrol.xaml
    /// </summary>
    public partial class GpsView_UserControl : UserControl
    {
        public static readonly DependencyProperty nameProperty = DependencyProperty.Register(nameof(AppModel), typeof(AppModel), typeof(GpsView_UserControl));
        public AppModel AppModel
        {
            get => GetValue(nameProperty) as AppModel;
            set => SetValue(nameProperty, value);
        }

        /// <summary>
        /// A new manager moves the event subscriptions across, but subscriptions are only added
        /// while the control is visible.
        /// </summary>
        public static readonly DependencyProperty GpsManagerProperty = DependencyProperty.Register(nameof(GPSManager), typeof(GPSManager), typeof(GpsView_UserControl),
            new PropertyMetadata((s, e) => ((GpsView_UserControl)s).gpsManagerChanged(e.OldValue as GPSManager, e.NewValue as GPSManager)));
        public GPSManager GPSManager
        {
            get => (GPSManager)GetValue(GpsManagerProperty);
            set => SetValue(GpsManagerProperty, value);
        }

        /// <summary>
        /// The default status object is a single instance shared by every control that never sets
        /// its own; the scan button replaces it with a fresh one.
        /// </summary>
        public static readonly DependencyProperty PortExplorationStatusProperty = DependencyProperty.Register(nameof(PortExplorationStatus), typeof(NmeaPortExplorationStatus), typeof(GpsView_UserControl),
            new PropertyMetadata(new NmeaPortExplorationStatus()));
        public NmeaPortExplorationStatus PortExplorationStatus
        {
            get => (NmeaPortExplorationStatus)GetValue(PortExplorationStatusProperty);
            set => SetValue(PortExplorationStatusProperty, value);
        }

        public static readonly DependencyProperty OutputDataGPSProperty = DependencyProperty.Register(nameof(OutputDataGPS), typeof(string), typeof(GpsView_UserControl),
            new PropertyMetadata(Translation._("No data sent")));
        public string OutputDataGPS
        {
            get => (string)GetValue(OutputDataGPSProperty);
            set => SetValue(OutputDataGPSProperty, value);
        }

        public static readonly DependencyProperty IncomingDataGPSProperty = DependencyProperty.Register(nameof(IncomingDataGPS), typeof(string), typeof(GpsView_UserControl),
            new PropertyMetadata(Translation._("No data received")));
        public string IncomingDataGPS
        {
            get => (string)GetValue(IncomingDataGPSProperty);
            set => SetValue(IncomingDataGPSProperty, value);
        }

        public static readonly DependencyProperty IncomingDataSensorProperty = DependencyProperty.Register(nameof(IncomingDataSensor), typeof(string), typeof(GpsView_UserControl),
            new PropertyMetadata(Translation._("No data received")));
        public string IncomingDataSensor
        {
            get => (string)GetValue(IncomingDataSensorProperty);
            set => SetValue(IncomingDataSensorProperty, value);
        }

        public static readonly DependencyProperty ShowSensorProperty = DependencyProperty.Register(nameof(ShowSensor), typeof(bool), typeof(GpsView_UserControl));
        public bool ShowSensor
        {
            get => (bool)GetValue(ShowSensorProperty);
            set => SetValue(ShowSensorProperty, value);
        }

        /// <summary>
        /// The command opens the ports unconditionally; its can-execute method decides whether the
        /// button is enabled.
        /// </summary>
        public ICommand OpenPortCommand => new RelayCommand(openPortCommandHandler, openPortCommandCanExecute);

        private void openPortCommandHandler()
        {
            GPSManager.Port.OpenPort(false);
            GPSManager.SensorPort?.OpenPort(false);
        }

        /// <summary>
        /// Enabled when at least one port could be opened now: its selected COM port exists, it is
        /// closed and it is not marked ForceNotOpen. The sensor port counts only when the project
        /// is using a sensor.
        /// </summary>
        private bool openPortCommandCanExecute()
        {
            var gpsManager = AppModel?.GPSManager;
            if (gpsManager?.Port == null)
                return false;

            var port = gpsManager.Port;
            var rightNow =
                ((port != null) && NmeaPortExploration.ComPortExists(port.SelectedComPort) && !port.IsOpen)
                && !port.ForceNotOpen;

            port = gpsManager.SensorPort;
            var sensor =
                AppModel.ProjectVariables.IsUsingSensor
                && (port != null) && NmeaPortExploration.ComPortExists(port.SelectedComPort) && !port.IsOpen
                && !port.ForceNotOpen;

            return rightNow || sensor;
        }

        /// <summary>
        /// StopGps on the app model does the actual closing; this control only decides when the
        /// button is enabled.
        /// </summary>
        public ICommand ClosePortCommand => new RelayCommand(closePortCommandHandler, closePortCommandCanExecute);

        private void closePortCommandHandler()
        {
            AppModel.StopGps();
        }

        /// <summary>
        /// Enabled when the GPS manager has a port and either the main port's selected COM port
        /// exists and is open or the sensor term below holds.
        /// </summary>
        private bool closePortCommandCanExecute()
        {
            var gpsManager = AppModel?.GPSManager;
            if (gpsManager?.Port == null)
                return false;

            var port = gpsManager.Port;
            var rightNow =
                ((port != null) && NmeaPortExploration.ComPortExists(port.SelectedComPort) && port.IsOpen);

            port = gpsManager.SensorPort;
            var sensor =
                (AppModel.ProjectVariables.IsUsingSensor
                && ((port != null) && NmeaPortExploration.ComPortExists(port.SelectedComPort) && port.IsOpen));

            return rightNow || sensor;
        }

        /// <summary>
        /// Fades an activity arrow's brush from full to faint opacity over half a second, so each
        /// data burst shows as a brief flash.
        /// </summary>
        private readonly DoubleAnimation _arrowAnimation = new DoubleAnimation()
        {
            From = 1,
            To = 0.1,
            Duration = TimeSpan.FromSeconds(0.5),
        };
        /// <summary>
        /// MinValue lets the first receive, transmit or grid refresh through at once. While a UI
        /// update is queued, the field holds MaxValue so no second update is queued.
        /// </summary>
        private DateTime _lastReceiveAnimation = DateTime.MinValue;
        private DateTime _lastTransmitAnimation = DateTime.MinValue;
        private DateTime _lastUpdateOfGPSUI = DateTime.MinValue;

        /// <summary>
        /// Visibility drives the lifecycle, so the panel can be shown and hidden repeatedly.
        /// Unloaded also saves settings.
        /// </summary>
        public GpsView_UserControl()
        {
            InitializeComponent();

            IsVisibleChanged += isVisibleChanged;
            Unloaded += (s, e) => closed();
        }

        private void isVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue as bool? == true) { show(); return; }
            closed();
        }

        /// <summary>
        /// Rebuilds the four arrow brushes from the theme's TextBrush colour at opacity 0.1. Each
        /// gets its own unfrozen brush, so the receive and transmit arrows animate independently.
        /// </summary>
        private void show()
        {
            var textBrush = (SolidColorBrush)FindResource("TextBrush");
            var receive = textBrush.Color;
            var transmit = textBrush.Color;

            ReceiveImageSensor.Brush = new SolidColorBrush(receive) { Opacity = 0.1 };
            TransmitImageSensor.Brush = new SolidColorBrush(transmit) { Opacity = 0.1 };
            ReceiveImagePort.Brush = new SolidColorBrush(receive) { Opacity = 0.1 };
            TransmitImagePort.Brush = new SolidColorBrush(transmit) { Opacity = 0.1 };

            // Redo the GridView column size so that it is auto-sized automatically in the new layout (it gets reset when we hide this UI)
            refreshGpsDataGrid(null, null);
            subscribeToGpsManagerEvents(GPSManager);
            // Showing the panel always tries to open the configured ports; the can-execute checks
            // are not consulted here.
            openPortCommandHandler();

            // Pinning each auto-sized column to its current width and then setting it back to NaN
            // forces WPF to measure it again. Without this, columns keep the widths they had when
            // the panel was hidden.
            foreach (var item in GPSTableGridView.Columns)
            {
                if (double.IsNaN(item.Width))
                    item.Width = item.ActualWidth;
                item.Width = double.NaN;
            }
        }
        /// <summary>
        /// Requires AppModel and its GPS port to be set. The sensor settings are copied only when a
        /// sensor port exists, so earlier saved sensor values stay untouched otherwise.
        /// </summary>
        private void closed()
        {
            UnsubscribeToGpsManagerEvents(GPSManager);
            var settings = AppModel.ApplicationSettings;
            var port = AppModel.GPSManager.Port;
            settings.SelectedComPort = port.SelectedComPort;
            settings.SelectedBaudRate = port.SelectedBaudRate;
            settings.SelectedDataBits = port.SelectedDataBits;
            settings.SelectedParity = port.SelectedParity;
            settings.SelectedStopBits = port.SelectedStopBits;
            settings.SelectedHandshake = port.SelectedHandshake;
            if (AppModel.GPSManager.SensorPort != null)
            {
                var sensor = AppModel.GPSManager.SensorPort;
                settings.SelectedSensorComPort = sensor.SelectedComPort;
                settings.SelectedSensorBaudRate = sensor.SelectedBaudRate;
                settings.SelectedSensorDataBits = sensor.SelectedDataBits;
                settings.SelectedSensorParity = sensor.SelectedParity;
                settings.SelectedSensorStopBits = sensor.SelectedStopBits;
                settings.SelectedSensorHandshake = sensor.SelectedHandshake;
            }
            AppModel.SaveSettings();
        }

        private void gpsManagerChanged(GPSManager gpsManagerOld, GPSManager gpsManagerNew)
        {
            if (gpsManagerOld != null)
            {
                UnsubscribeToGpsManagerEvents(gpsManagerOld);
            }

            subscribeToGpsManagerEvents(gpsManagerNew);
        }

        /// <summary>
        /// Does nothing while hidden; show subscribes again later. The main port gets two sent
        /// handlers, one for the output text and one for the transmit arrow.
        /// </summary>
        private void subscribeToGpsManagerEvents(GPSManager GpsManager)
        {
            if (IsVisible)
            {
                GpsManager.Port.OnDataSent += port_OnDataSent;
                GpsManager.Port.StartPollingForPortChanges();
                GpsManager.Port.OnDataReceived += OnDataReceived;
                GpsManager.Port.OnDataSent += OnDataSent;

                if (GpsManager.SensorPort != null)
                {
                    GpsManager.SensorPort.StartPollingForPortChanges();
                    GpsManager.SensorPort.OnDataReceived += OnDataReceived;
                    GpsManager.SensorPort.OnDataSent += OnDataSent;
                }

                GpsManager.ImplementUpdated += refreshGpsDataGrid;
            }
        }

        /// <summary>
        /// Appends outgoing GPS text to the output box, trimmed by ConcatAndLimitLength so the box
        /// does not grow without end.
        /// </summary>
        private void port_OnDataSent(SerialPortReader sender, string e)
        {
            DispatcherHelper.RunOnUIAsync(() =>
                    OutputDataGPS = OutputDataGPS.ConcatAndLimitLength(e, 1000, 8)
                );
        }

        /// <summary>
        /// Undoes the subscriptions in subscribeToGpsManagerEvents and also cancels any port scan,
        /// so hiding the panel stops a scan in progress.
        /// </summary>
        public void UnsubscribeToGpsManagerEvents(GPSManager GPSManager)
        {
            GPSManager.Port.StopPollingForPortChanges();
            GPSManager.Port.OnDataReceived -= OnDataReceived;
            GPSManager.Port.OnDataSent -= OnDataSent;
            GPSManager.Port.OnDataSent -= port_OnDataSent;
            if (GPSManager.SensorPort != null)
            {
                GPSManager.SensorPort.StopPollingForPortChanges();
                GPSManager.SensorPort.OnDataReceived -= OnDataReceived;
                GPSManager.SensorPort.OnDataSent -= OnDataSent;
            }
            GPSManager.ImplementUpdated -= refreshGpsDataGrid;
            cancelPortScan();
        }

        /// <summary>
        /// These two handlers differ only in the second argument to ShowCalculator: 1 versus 0.1.
        /// </summary>
        private void showUpDownWindowWith0Decimals(object sender, RoutedEventArgs e) => CommunicationsHub.ShowCalculator(sender as TextBox, 1d, double.MinValue, double.MaxValue);

        private void showUpDownWindowWith1Decimals(object sender, RoutedEventArgs e) => CommunicationsHub.ShowCalculator(sender as TextBox, 0.1, double.MinValue, double.MaxValue);

        /// <summary>
        /// Handles data from both the GPS and sensor ports; the sender decides which arrow flashes
        /// and which text box grows. Runs on the port's thread, so all UI work is queued to the
        /// dispatcher at background priority.
        /// </summary>
        internal void OnDataReceived(SerialPortReader sender, byte[] bytes, string dataAsString)
        {
            // Throttles the arrow flash to one every 0.3 seconds. If the last flash was at t=0,
            // data at t=0.1 gives t-0.3 = -0.2, which is not after 0, so no flash; data at t=0.4
            // gives 0.1 and flashes. Setting MaxValue blocks further flashes until the queued one
            // records its real time.
            var isALittleAfterLastAnimation = DateTime.Now.AddSeconds(-0.3) > _lastReceiveAnimation;
            if (isALittleAfterLastAnimation)
                _lastReceiveAnimation = DateTime.MaxValue;
            DispatcherHelper.RunOnUIAsync(() =>
            {
                if (isALittleAfterLastAnimation)
                {
                    var arrow = sender == GPSManager.Port ? ReceiveImagePort : ReceiveImageSensor;
                    // Theme brushes may be frozen, and animating a frozen brush throws, so a
                    // thawed copy at the starting opacity replaces it first.
                    if (arrow.Brush.IsFrozen)
                        arrow.Brush = new SolidColorBrush((arrow.Brush as SolidColorBrush).Color) { Opacity = 0.1 };
                    arrow.Brush.BeginAnimation(SolidColorBrush.OpacityProperty, _arrowAnimation);
                    _lastReceiveAnimation = DateTime.Now;
                }
                // BitConverter gives byte messages as hyphen-separated hex such as "01-FF". The
                // trailing hyphen lets consecutive chunks join into one continuous sequence.
                var realText = (sender.IsReadingByteMessage == true) ? BitConverter.ToString(bytes) + '-' : dataAsString;

                if (sender == GPSManager.Port)
                    IncomingDataGPS = IncomingDataGPS.ConcatAndLimitLength(realText, 1000, 8);
                else
                {
                    if (sender.IsReadingByteMessage == true)
                    {
                        var text = IncomingDataSensor + realText;
                        // Puts a line break after every "FF-FF" pair across the whole accumulated
                        // text. For example "01-FF-FF-02-" becomes "01-FF-FF\n02-". A pair already
                        // split this way is followed by a newline rather than a hyphen, so it is
                        // not matched again on later calls.
                        text = string.Join("FF-FF" + '\n', text.Split(new[] { "FF-FF-" }, StringSplitOptions.None));
                        // The trimming is applied after splitting, because the line breaks are
                        // inserted into the full text first.
                        IncomingDataSensor = text.ConcatAndLimitLength("", 1000, 8);
                    }
                    else
                        IncomingDataSensor = IncomingDataSensor.ConcatAndLimitLength(realText, 1000, 8);
                }
            }, DispatcherPriority.Background);
        }

        private void buttonClearGpsOutputData_Click(object sender, RoutedEventArgs e)
        {
            OutputDataGPS = "";
        }
        private void buttonClearGpsData_Click(object sender, RoutedEventArgs e)
        {
            IncomingDataGPS = "";
        }
        private void buttonClearSensorData_Click(object sender, RoutedEventArgs e)
        {
            IncomingDataSensor = "";
        }

        /// <summary>
        /// Same 0.3 second throttle as receive, applied before queuing. Here the timestamp is
        /// recorded when the dispatcher runs the flash, not after the animation starts.
        /// </summary>
        internal void OnDataSent(SerialPortReader sender, string e)
        {
            if (_lastTransmitAnimation < DateTime.Now.AddSeconds(-0.3))
            {
                _lastTransmitAnimation = DateTime.MaxValue;
                DispatcherHelper.RunOnUIAsync(() =>
                {
                    _lastTransmitAnimation = DateTime.Now;
                    var arrow = sender == GPSManager.Port ? TransmitImagePort : TransmitImageSensor;
                    if (arrow.Brush.IsFrozen)
                        arrow.Brush = new SolidColorBrush((arrow.Brush as SolidColorBrush).Color) { Opacity = 0.1 };
                    arrow.Brush.BeginAnimation(SolidColorBrush.OpacityProperty, _arrowAnimation);
                }, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Called on every implement update, but refreshes at most once per second. MaxValue holds
        /// further refreshes off until the queued one finishes. The filter keeps only GPSState rows
        /// whose IsPopulated is true; other items and nulls are hidden.
        /// </summary>
        internal void refreshGpsDataGrid(GPSManager sender, GPSState gps)
        {
            if (_lastUpdateOfGPSUI < DateTime.Now.AddSeconds(-1))
            {
                _lastUpdateOfGPSUI = DateTime.MaxValue;
                // Uses Application.Current's dispatcher directly. The null-conditional skips the
                // refresh when no dispatcher is available, but then the timestamp stays at
                // MaxValue.
                System.Windows.Application.Current.Dispatcher?.InvokeAsync(() =>
                {
                    var view = (CollectionView)CollectionViewSource.GetDefaultView(GPSTable.ItemsSource);
                    if (view != null)
                        view.Filter = item =>
                        {
                            return ((item as GPSState)?.IsPopulated ?? false);
                        };
                    _lastUpdateOfGPSUI = DateTime.Now;
                });
            }
        }

        /// <summary>
        /// Clearing the selection on every change keeps the table display-only; rows can never stay
        /// selected.
        /// </summary>
        private void gPSTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            GPSTable.SelectedItems.Clear();
        }

        /// <summary>
        /// With no unknown lines, shows a message and returns. Otherwise opens a modal list owned
        /// by the main window.
        /// </summary>
        private void unhandledDataClick(object sender, MouseButtonEventArgs e)
        {
            if (GPSManager.UnknownData == null || !GPSManager.UnknownData.Any())
            {
                MessageBoxHelper.Show("If you had any unknown data you would now be shown a list of them. But there's nothing to show!");
                return;
            }
            new WindowListBoxWithButton(Translation._("Last 10 lines that we couldn't understand:") + '\n',
                Translation._("Bad/Unknown/Unhandled GPS data"),
                GPSManager.UnknownData,
                MessageBoxButton.YesNo,
                result =>
                {
                    // The dialog's buttons are relabelled, so No is the "Copy to clipboard" button
                    // and Yes only closes.
                    if (result == MessageBoxResult.No)
                        Clipboard.SetText(Translation._("Last 10 lines that we couldn't understand:") + "\n" + string.Join("\n", GPSManager.UnknownData));
                })
            {
                Owner = Window.GetWindow(Application.Current.MainWindow),
                NoText = Translation._("Copy to clipboard"),
                YesText = Translation._("Close"),
            }
            .ShowDialog();
        }

        /// <summary>
        /// Starting a scan always cancels a previous one first, so at most one scan owns
        /// _portScanCanceler. The GPS port is closed during the scan, presumably so the scan can
        /// use it, and reopened in finally only if it was open before.
        /// </summary>
        private async void buttonScanPorts_Click(object sender, RoutedEventArgs e)
        {
            cancelPortScan();
            var canceler = _portScanCanceler = new();
            var token = _portScanCanceler.Token;

            // A fresh status object, shown by its small non-zero progress, replaces the old one so
            // leftover best-port results are not reused. PortCount is the number of serial port
            // names the system reports now.
            PortExplorationStatus = new()
            {
                Progress = 0.01,
                PortCount = System.IO.Ports.SerialPort.GetPortNames().Length
            };
            var isOpen = GPSManager.Port.IsOpen || _reopenPortAfterScan;
            _reopenPortAfterScan = isOpen;
            if (isOpen)
                GPSManager.Port.ClosePort();
            try
            {
                try
                {
                    // The explorer reports candidates through UpdateToBest on the status object.
                    // Cancelling ends the scan quietly through the OperationCanceledException
                    // handler.
                    await NmeaPortExploration.DiscoverNmeaPorts(PortExplorationStatus.UpdateToBest, token);
                }
                catch (OperationCanceledException) { }
                catch (NmeaPortExplorerFoundRTK)
                {
                    // The explorer throws NmeaPortExplorerFoundRTK to end the scan early; that
                    // case is treated as a finished scan.
                    PortExplorationStatus.Progress = 100;
                }
            }
            finally
            {
                if (_portScanCanceler == null || _portScanCanceler == canceler)
                {
                    _reopenPortAfterScan = false;
                    if (isOpen)
                        GPSManager.Port.OpenPort(false);
                }
            }
        }

        private CancellationTokenSource _portScanCanceler;
        private bool _reopenPortAfterScan;
        /// <summary>
        /// Safe to call with no scan running: null checks skip the token work. Progress always
        /// returns to 0.
        /// </summary>
        private void cancelPortScan()
        {
            _portScanCanceler?.Cancel();
            _portScanCanceler?.Dispose();
            _portScanCanceler = null;

            if (PortExplorationStatus != null)
                PortExplorationStatus.Progress = 0;
        }

        private void buttonCancelScanPorts_Click(object sender, RoutedEventArgs e)
        {
            cancelPortScan();
        }

        /// <summary>
        /// Applies the scanned port name and baud rate to the GPS port. The port is closed first so
        /// reopening picks up the new settings, and progress returns to 0 afterwards.
        /// </summary>
        private void buttonScanConnectBest_Click(object sender, RoutedEventArgs e)
        {
            var port = GPSManager.Port;
            // ForceNotOpen marks a port that must never be opened, as in the sample project, so
            // nothing is changed.
            if (port.ForceNotOpen)
            {
                MessageBoxHelper.Show(Translation._("You can't use GPS in sample project."));
                return;
            }
            if (port != null && PortExplorationStatus != null)
            {
                port.ClosePort();
                port.SelectedComPort = PortExplorationStatus.PortName;
                port.SelectedBaudRate = PortExplorationStatus.Baud;
                port.OpenPort(false);
                PortExplorationStatus.Progress = 0;
            }
        }
    }
}
