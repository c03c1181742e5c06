using System.Linq;
using CommonLib.Comms;
using CommonLib.HelperCode;
using Xunit;

namespace WelveRix.Tests.Comms
{
    public class SensorReadingTests
    {
        private static string Sentence(string body) => "$" + body + "*" + SerialPortReader.GetNMEAChecksum(body) + "\r\n";

        // The shared configuration is set before any manager subscribes to its changes (see GPSManagerTests). Other
        // sensors' readings pass the DualEM joining unchanged.
        static SensorReadingTests()
        {
            GPSManager.Config.IsUsingSensor = true;
            GPSManager.Config.SensorMode = SensorLoggingMode.DualEm1S;
        }

        private static (SerialPortReader, GPSManager) NewManager()
        {
            var sensorPort = new SerialPortReader();
            // its own configuration: a project opened by a test beside this one turns the shared one's sensor off
            return (sensorPort, new GPSManager(new SerialPortReader(), sensorPort, new GPSManager.GPSConfiguration { IsUsingSensor = true, SensorMode = SensorLoggingMode.DualEm1S }));
        }

        [Fact]
        public void SensorMessagesBecomeAveragedReadingsWithTheirColumns()
        {
            var (port, manager) = NewManager();
            port.AddDataStringForTests(Sentence("SDDPT,2.0,0.5"));
            port.AddDataStringForTests(Sentence("SDDPT,3.0,0.5"));
            var depth = Assert.IsType<NmeaSDDPT>(manager.Implement1.AggregateAndAverageLastSensorData(false));
            Assert.Equal(2.5, depth.DepthInMeters);
            Assert.Equal(new[] { "DepthInMeters", "OffsetFromTranducer" }, depth.ToColumns().Select(c => c.Name));
            Assert.Null(manager.Implement1.AggregateAndAverageLastSensorData(false));

            port.AddDataStringForTests(Sentence("PDLM1,101500.0,25.3,1.2,18.7,0.9"));
            port.AddDataStringForTests(Sentence("PDLMA,12.6,24.0,1.0,-2.0"));
            var dualEm = Assert.IsType<PdlmReading>(manager.Implement1.AggregateAndAverageLastSensorData(false));
            Assert.Equal(25.3, dualEm.Reading1);
            Assert.Equal(new object[] { 25.3, 18.7, 12.6, 24.0, 1.0, -2.0 }, dualEm.ToColumns().Select(c => c.Value));
            // the motion sentence after it joins that reading, which is not given again
            port.AddDataStringForTests(Sentence("PDLMB,0.1,0.2,9.8,20,30,40,25"));
            Assert.Null(manager.Implement1.AggregateAndAverageLastSensorData(false));

            // EM38-MK2 frame: 'E', four Int16 (0.1 mS/m, 0.01 ppt), checksum (sum & 0x7F), end mark.
            var (sensor2, em38Manager) = NewManager();
            var frame = new byte[] { (byte)'E', 0x2C, 0x01, 0x0A, 0x00, 0xC8, 0x00, 0xFB, 0xFF, 0, 0xFF, 0xFF };
            frame[9] = (byte)(frame.Take(9).Sum(b => b) & 0x7F);
            sensor2.AddDataPrimary(frame);
            var em = Assert.IsType<Em38Mk2Message>(em38Manager.Implement1.AggregateAndAverageLastSensorData(false));
            Assert.Equal(30.0, em.Reading1, 9);
            Assert.Equal(-0.05, (double)em.ToColumns().Single(c => c.Name == "75cmInPhase").Value, 9);
        }
    }
}
