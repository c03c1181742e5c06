using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonLib.HelperCode;

namespace CommonLib.Comms
{
    /// <summary>
    /// Finds the serial port and baud rate of a GPS receiver: listens on each port at each rate and reports each try,
    /// ranked by the best fix quality heard. Ends early, with <see cref="NmeaPortExplorerFoundRTK"/>, on an RTK fix.
    /// </summary>
    public static class NmeaPortExploration
    {
        private static readonly int[] BaudRates = { 115200, 57600, 38400, 19200, 9600, 4800 };
        private static readonly TimeSpan ListenTime = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Whether the system lists the port, or the port is a device path (a pseudo-terminal on Linux) that exists.
        /// </summary>
        public static bool ComPortExists(string portName) =>
            !string.IsNullOrEmpty(portName)
            && (SerialPort.GetPortNames().Contains(portName) || portName.StartsWith("/", StringComparison.Ordinal) && File.Exists(portName));

        public static async Task DiscoverNmeaPorts(Action<NmeaPortExplorationStatus> updateToBest, CancellationToken token)
        {
            var ports = SerialPort.GetPortNames();
            for (int p = 0; p < ports.Length; p++)
            {
                for (int b = 0; b < BaudRates.Length; b++)
                {
                    token.ThrowIfCancellationRequested();
                    var fix = await ListenFor(ports[p], BaudRates[b], ListenTime, token);
                    bool heardNmea = fix != FixQuality.Unknown;
                    updateToBest(new NmeaPortExplorationStatus
                    {
                        PortName = ports[p],
                        Baud = BaudRates[b],
                        FixQuality = fix,
                        Progress = 100.0 * (p + (heardNmea ? 1.0 : (b + 1.0) / BaudRates.Length)) / ports.Length,
                    });
                    if (fix == FixQuality.FixedRealTimeKinematic)
                        throw new NmeaPortExplorerFoundRTK(ports[p], BaudRates[b]);
                    if (heardNmea)
                        break;
                }
            }
        }

        /// <summary>
        /// The best fix quality in the GGA sentences heard on the port within the time: NoFix for other NMEA only, Unknown
        /// for nothing (or a port that can't be opened).
        /// </summary>
        internal static async Task<FixQuality> ListenFor(string portName, int baud, TimeSpan listenTime, CancellationToken token)
        {
            var best = FixQuality.Unknown;
            var reader = new SerialPortReader();
            reader.OnMessageReceived += (sender, message) =>
            {
                lock (reader)
                {
                    var fix = message is NmeaGGA gga ? gga.FixQuality : FixQuality.NoFix;
                    if (NmeaPortExplorationStatus.Rank(fix) > NmeaPortExplorationStatus.Rank(best))
                        best = fix;
                }
            };
            reader.SelectedComPort = portName;
            reader.SelectedBaudRate = baud;
            try
            {
                await Task.Run(() => reader.OpenPort(true), token);
                reader.StopPollingForPortChanges();
                var until = DateTime.Now + listenTime;
                while (DateTime.Now < until && best != FixQuality.FixedRealTimeKinematic)
                    await Task.Delay(100, token);
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                Telemetry.Info("Port exploration could not open a port", ("Port", portName), ("Error", e.Message));
            }
            finally
            {
                reader.StopPollingForPortChanges();
                await Task.Run(() => reader.ClosePort());
            }
            lock (reader)
                return best;
        }
    }

    /// <summary>
    /// Progress of a port scan and the best port found so far.
    /// </summary>
    public class NmeaPortExplorationStatus : NotifyPropertyChanged
    {
        private double _progress;
        private int _portCount;
        private string _portName;
        private int _baud;
        private FixQuality _fixQuality = FixQuality.Unknown;

        /// <summary>
        /// Percent of the scan done.
        /// </summary>
        public double Progress
        {
            get => _progress;
            set => setValue(ref _progress, value);
        }

        public int PortCount
        {
            get => _portCount;
            set => setValue(ref _portCount, value);
        }

        public string PortName
        {
            get => _portName;
            set => setValue(ref _portName, value);
        }

        public int Baud
        {
            get => _baud;
            set => setValue(ref _baud, value);
        }

        public FixQuality FixQuality
        {
            get => _fixQuality;
            set => setValue(ref _fixQuality, value);
        }

        /// <summary>
        /// Takes the progress of a finished try, and its port when it heard a better fix than the best so far.
        /// </summary>
        public void UpdateToBest(NmeaPortExplorationStatus tried)
        {
            Progress = tried.Progress;
            if (Rank(tried.FixQuality) > Rank(FixQuality))
            {
                PortName = tried.PortName;
                Baud = tried.Baud;
                FixQuality = tried.FixQuality;
            }
        }

        internal static int Rank(FixQuality fix)
        {
            switch (fix)
            {
                case FixQuality.FixedRealTimeKinematic: return 9;
                case FixQuality.FloatRealTimeKinematic: return 8;
                case FixQuality.DifferentialGpsFix: return 7;
                case FixQuality.PulsePerSecond: return 6;
                case FixQuality.GpsFix: return 5;
                case FixQuality.Estimated: return 4;
                case FixQuality.ManualInput: return 3;
                case FixQuality.Simulated: return 2;
                case FixQuality.NoFix: return 1;
                default: return 0;
            }
        }
    }

    /// <summary>
    /// Ends a port scan early: an RTK receiver was found (the status already holds it).
    /// </summary>
    public class NmeaPortExplorerFoundRTK : Exception
    {
        public NmeaPortExplorerFoundRTK(string portName, int baud) : base($"RTK receiver found on {portName} at {baud} baud")
        {
        }
    }
}
