using System;
using CommonLib.Comms.GPSModels;

namespace CommonLib.Comms
{
    /// <summary>
    /// The grade controller's attitude of the implement's receiver: $JD,ATT,yaw,pitch,roll*CC (degrees).
    /// </summary>
    public class NmeaAttitude : ISerialMessage, IHasImplementIndex
    {
        public Implement ImplementIndex { get; set; } = Implement.Implement1;
        public double Yaw { get; private set; }
        public double Pitch { get; private set; }
        public double Roll { get; private set; }

        public static ISerialMessage TryParse(string line)
        {
            var f = NmeaFields.Split(line, "$JD,ATT");
            if (f == null)
                return null;
            if (f.Length < 5)
                throw new ArgumentOutOfRangeException(nameof(line), "Attitude has too few fields: " + line);

            return new NmeaAttitude { Yaw = NmeaFields.Double(f[2]), Pitch = NmeaFields.Double(f[3]), Roll = NmeaFields.Double(f[4]) };
        }
    }
}
