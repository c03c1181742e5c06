using System;

namespace CommonLib.Comms
{
    /// <summary>
    /// Depth sounder: $SDDPT,depth below the transducer (m),offset from the transducer (m)[,range]*CC
    /// </summary>
    public class NmeaSDDPT : SensorReading
    {
        public NmeaSDDPT() : base("DepthInMeters", "OffsetFromTranducer")
        {
        }

        public double DepthInMeters => Values[0];
        public double OffsetFromTranducer => Values[1];

        public static ISerialMessage TryParse(string line)
        {
            var f = NmeaFields.Split(line, "$SDDPT");
            if (f == null)
                return null;
            if (f.Length < 3)
                throw new ArgumentOutOfRangeException(nameof(line), "DPT has too few fields: " + line);

            var dpt = new NmeaSDDPT();
            dpt.Values[0] = NmeaFields.Double(f[1], double.NaN);
            dpt.Values[1] = NmeaFields.Double(f[2]);
            return dpt;
        }
    }
}
