using System;
using CommonLib.Comms.GPSModels;

namespace CommonLib.Comms
{
    /// <summary>
    /// $--GGA,hhmmss.ss,ddmm.mm,N,dddmm.mm,E,quality,satellites,hdop,altitude,M,geoid,M,age of differential,station*CC
    /// </summary>
    public class NmeaGGA : ISerialMessage, ICanUpdatePositionAndHeading, IHasImplementIndex
    {
        public Implement ImplementIndex { get; set; }
        public DateTime GpsTime { get; private set; }
        public DateTime LocalTimeOfReading { get; private set; }
        public double LatitudeDD { get; private set; }
        public double LongitudeDD { get; private set; }
        public FixQuality FixQuality { get; private set; }
        public int NumberOfSatellites { get; private set; }
        /// <summary>
        /// Metres above mean sea level.
        /// </summary>
        public double Altitude { get; private set; }
        /// <summary>
        /// Seconds since the last differential correction, NaN when the receiver gives none.
        /// </summary>
        public double DifferentialTime { get; private set; }

        public static ISerialMessage TryParse(string line)
        {
            var f = NmeaFields.SplitWithImplement(line, "GGA", out var implement);
            if (f == null)
                return null;
            if (f.Length < 14)
                throw new ArgumentOutOfRangeException(nameof(line), "GGA has too few fields: " + line);

            return new NmeaGGA
            {
                ImplementIndex = implement,
                LocalTimeOfReading = DateTime.Now,
                GpsTime = NmeaFields.UtcTime(f[1]),
                LatitudeDD = NmeaFields.Degrees(f[2], f[3]),
                LongitudeDD = NmeaFields.Degrees(f[4], f[5]),
                FixQuality = (FixQuality)(int)NmeaFields.Double(f[6]),
                NumberOfSatellites = (int)NmeaFields.Double(f[7]),
                Altitude = NmeaFields.Double(f[9]),
                DifferentialTime = NmeaFields.Double(f[13], double.NaN),
            };
        }
    }
}
