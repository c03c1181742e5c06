using System;
using CommonLib.Comms.GPSModels;

namespace CommonLib.Comms
{
    /// <summary>
    /// $--GSA,mode,fix type,12 satellite ids,PDOP,HDOP,VDOP*CC
    /// </summary>
    public class NmeaGSA : ISerialMessage, IHasImplementIndex
    {
        public Implement ImplementIndex { get; set; }
        public double VDOP { get; private set; }

        public static ISerialMessage TryParse(string line)
        {
            var f = NmeaFields.SplitWithImplement(line, "GSA", out var implement);
            if (f == null)
                return null;
            if (f.Length < 18)
                throw new ArgumentOutOfRangeException(nameof(line), "GSA has too few fields: " + line);

            return new NmeaGSA { ImplementIndex = implement, VDOP = NmeaFields.Double(f[17]) };
        }
    }
}
