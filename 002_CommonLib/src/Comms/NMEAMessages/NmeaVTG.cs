using System;
using CommonLib.Comms.GPSModels;

namespace CommonLib.Comms
{
    /// <summary>
    /// $--VTG,true track,T,magnetic track,M,knots,N,km/h,K,mode*CC
    /// </summary>
    public class NmeaVTG : ISerialMessage, IHasImplementIndex
    {
        public Implement ImplementIndex { get; set; }
        public DateTime LocalTimeOfReading { get; private set; }
        /// <summary>
        /// True track in degrees.
        /// </summary>
        public double Heading { get; private set; }
        /// <summary>
        /// Speed over ground in km/h.
        /// </summary>
        public double GroundSpeed { get; private set; }

        public static ISerialMessage TryParse(string line)
        {
            var f = NmeaFields.SplitWithImplement(line, "VTG", out var implement);
            if (f == null)
                return null;
            if (f.Length < 9)
                throw new ArgumentOutOfRangeException(nameof(line), "VTG has too few fields: " + line);

            return new NmeaVTG
            {
                ImplementIndex = implement,
                LocalTimeOfReading = DateTime.Now,
                Heading = NmeaFields.Double(f[1]),
                GroundSpeed = NmeaFields.Double(f[7]),
            };
        }
    }
}
