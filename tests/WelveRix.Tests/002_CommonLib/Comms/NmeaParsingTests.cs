using System.Collections.Generic;
using CommonLib.Comms;
using CommonLib.Comms.GPSModels;
using Xunit;

namespace WelveRix.Tests.Comms
{
    public class NmeaParsingTests
    {
        [Fact]
        public void GoodChecksumsParseAndBadChecksumsAreReportedUnhandled()
        {
            var reader = new SerialPortReader { KeepAllData = true };
            var messages = new List<ISerialMessage>();
            var unhandled = new List<string>();
            reader.OnMessageReceived += (s, m) => messages.Add(m);
            reader.OnUnhandledDataReceived += (s, line) => unhandled.Add(line);

            reader.AddDataStringForTests(
                "$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47\r\n" +
                "$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*48\r\n" +
                "$GPVTG,054.7,T,034.4,M,005.5,N,010.2,K*48\r\n" +
                "$GPGGA2,123520,4807.038,S,01131.000,W,4,12,0.9,545.4,M,46.9,M,1.5,0001*" + SerialPortReader.GetNMEAChecksum("GPGGA2,123520,4807.038,S,01131.000,W,4,12,0.9,545.4,M,46.9,M,1.5,0001") + "\r\n");

            Assert.Equal(new[] { "$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*48" }, unhandled);
            Assert.Equal(3, messages.Count);
            var gga = Assert.IsType<NmeaGGA>(messages[0]);
            Assert.Equal(48.1173, gga.LatitudeDD, 9);
            Assert.Equal(11.516666667, gga.LongitudeDD, 6);
            Assert.Equal(FixQuality.GpsFix, gga.FixQuality);
            Assert.Equal(8, gga.NumberOfSatellites);
            Assert.Equal(545.4, gga.Altitude);
            Assert.True(double.IsNaN(gga.DifferentialTime));
            Assert.Equal(new System.TimeSpan(12, 35, 19), gga.GpsTime.TimeOfDay);
            var vtg = Assert.IsType<NmeaVTG>(messages[1]);
            Assert.Equal(54.7, vtg.Heading);
            Assert.Equal(10.2, vtg.GroundSpeed);
            var second = Assert.IsType<NmeaGGA>(messages[2]);
            Assert.Equal(Implement.Implement2, second.ImplementIndex);
            Assert.Equal(-48.1173, second.LatitudeDD, 9);
            Assert.Equal(1.5, second.DifferentialTime);
        }
    }
}
