using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonLib.Comms;
using Xunit;

namespace WelveRix.Tests.Comms
{
    public class SerialPortTests
    {
        [SkippableFact]
        public void ReceiverStandInFeedsTheGpsManagerThroughARealSerialPort()
        {
            var socat = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                .Select(d => Path.Combine(d, "socat")).FirstOrDefault(File.Exists);
            Skip.If(socat == null, "socat is not installed: no pseudo-terminal pair for a serial port");

            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string receiverEnd = Path.Combine(dir, "gpsA"), programEnd = Path.Combine(dir, "gpsB");
            using var pair = Process.Start(new ProcessStartInfo(socat, $"pty,raw,echo=0,link={receiverEnd} pty,raw,echo=0,link={programEnd}"));
            try
            {
                Assert.True(SpinWait.SpinUntil(() => File.Exists(receiverEnd) && File.Exists(programEnd), 5000));
                Assert.True(NmeaPortExploration.ComPortExists(programEnd));

                var reader = new SerialPortReader { SelectedComPort = programEnd, SelectedBaudRate = 115200 };
                var manager = new GPSManager(reader, new GPSManager.GPSConfiguration { UtmZone = 56, UtmNS = "S" });
                reader.OpenPort(true);
                reader.StopPollingForPortChanges();
                var receiver = Task.Run(() => GpsReceiver.Program.Main(new[] { "--port", receiverEnd, "--start", "-27.5,151.9,400",
                    "--heading", "90", "--speed", "8", "--rate", "10", "--count", "20", "--fix", "4" }));

                Assert.True(SpinWait.SpinUntil(() => manager.Implement1.IsPopulated && manager.Implement1.Speed > 0, 10000));
                Assert.Equal(0, receiver.Result);
                reader.ClosePort();

                Assert.Equal(-27.5, manager.Implement1.Latitude, 6);
                Assert.InRange(manager.Implement1.Longitude, 151.9, 151.9005);
                Assert.Equal(8, manager.Implement1.Speed);
                Assert.True(manager.Implement1.IsFixQualityOk());
            }
            finally
            {
                pair.Kill();
                Directory.Delete(dir, true);
            }
        }
    }
}
