using System.Collections.Generic;
using System.Globalization;
using CommonLib.Comms;
using CommonLib.HelperCode;
using Xunit;

namespace WelveRix.Tests.Comms
{
    public class GPSManagerTests
    {
        internal static string Sentence(string body) => "$" + body + "*" + SerialPortReader.GetNMEAChecksum(body) + "\r\n";

        // The zone (and receiver type) are set before the manager subscribes to the configuration's changes: raising
        // them reads Application.Current, which WPF can't start on Linux.
        internal static (SerialPortReader, GPSManager) NewManager(GpsType type = GpsType.Auto)
        {
            var reader = new SerialPortReader();
            return (reader, new GPSManager(reader, new GPSManager.GPSConfiguration { UtmZone = 56, UtmNS = "S", GPSType = type }));
        }

        [Fact]
        public void StreamOfSentencesGivesPositionSpeedAndFixQualityChecks()
        {
            var (reader, manager) = NewManager();
            int updates = 0;
            manager.ImplementUpdated += (s, gps) => updates++;

            reader.AddDataStringForTests(Sentence("GPGGA,101500.00,2730.0000000,S,15154.0000000,E,4,12,0.8,400.000,M,0.0,M,1.0,0001")
                + Sentence("GPVTG,90.00,T,90.00,M,4.320,N,8.000,K,D") + Sentence("GPGSA,A,3,01,02,03,04,05,06,07,08,09,10,11,12,1.5,0.8,1.2"));

            var gps = manager.Implement1;
            Assert.Equal(1, updates);
            Assert.Equal(-27.5, gps.Latitude, 9);
            Assert.Equal(151.9, gps.Longitude, 9);
            Assert.Equal(400, gps.UtmPositionZeroCalibrated.Z, 6);
            Assert.Equal(8, gps.Speed);
            Assert.InRange(gps.Heading, 1, 90);
            Assert.Equal(1.2, gps.VDOP);
            Assert.True(gps.IsFixQualityOk());

            reader.AddDataStringForTests(Sentence("GPGGA,101500.20,2730.0000000,S,15154.0002701,E,5,12,0.8,400.000,M,0.0,M,1.0,0001"));
            Assert.Equal(FixQuality.FloatRealTimeKinematic, gps.FixQuality);
            Assert.False(gps.IsFixQualityOk());
        }

        [Fact]
        public void GraderBladeYawFollowsVoltageBetweenCalibratedEnds()
        {
            var (reader, manager) = NewManager();
            var blade = manager.Implement1;
            blade.GraderFullLeftDegrees = -30;
            blade.GraderFullLeftVoltage = 1;
            blade.GraderFullRightDegrees = 30;
            blade.GraderFullRightVoltage = 4;

            reader.AddDataStringForTests(Sentence("JD,VOLTS,1.75"));
            Assert.Equal(-15, blade.GraderYawDegrees, 9);
            reader.AddDataStringForTests(Sentence("JD,VOLTS,4.60"));
            Assert.Equal(30, blade.GraderYawDegrees, 9);
        }

        [Fact]
        public void GradeControllerAttitudeSetsImplementOrientation()
        {
            var (reader, manager) = NewManager(GpsType.iGrade2);

            reader.AddDataStringForTests(Sentence("JD,ATT,2.0,1.5,-3.0"));

            Assert.Equal(2.0, manager.Implement1.Yaw);
            Assert.Equal(1.5, manager.Implement1.Pitch);
            Assert.Equal(-3.0, manager.Implement1.Roll);
        }

        [Fact]
        public void ChangingTheZoneRecomputesThePositionInTheNewZone()
        {
            var (reader, manager) = NewManager();
            reader.AddDataStringForTests(Sentence("GPGGA,101500.00,2730.0000000,S,15154.0000000,E,4,12,0.8,400.000,M,0.0,M,1.0,0001"));

            manager.GPSConfig.UtmZone = 55;

            var expected = CoordsConvert.ConvertLlToUtm(-27.5, 151.9, 55, "S");
            Assert.Equal(expected.X, manager.Implement1.UtmPositionRaw.X, 3);
            Assert.Equal(expected.Y, manager.Implement1.UtmPositionRaw.Y, 3);
        }

        [Fact]
        public void JunkBeforeASentenceIsReportedOnceAndTheSentenceStillRead()
        {
            var (reader, manager) = NewManager();
            var unhandled = new List<string>();
            reader.OnUnhandledDataReceived += (s, e) => unhandled.Add(e);

            reader.AddDataStringForTests("xx" + Sentence("GPGGA,101500.00,2730.0000000,S,15154.0000000,E,4,12,0.8,400.000,M,0.0,M,1.0,0001"));

            Assert.Single(unhandled);
            Assert.Equal(-27.5, manager.Implement1.Latitude, 9);
        }

        [Fact]
        public void ControllerHardwareVersionIsReadTheSameInEveryCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                var (reader, manager) = NewManager(GpsType.iGrade2);

                reader.AddDataStringForTests(Sentence("JD,VERSION,HW,2.1"));

                Assert.Equal(2.1, manager.GPSConfig.ControllerHardwareVersion, 9);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
