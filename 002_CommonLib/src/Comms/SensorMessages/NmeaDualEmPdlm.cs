using System;
using System.Linq;
using CommonLib.HelperCode;

namespace CommonLib.Comms
{
    /// <summary>
    /// DUALEM conductivity of one coil array: $PDLMn,hhmmss.s,HCP conductivity,HCP in-phase,PRP conductivity,PRP in-phase*CC
    /// where n is 1, 2 or 4 (metres) or H (half a metre; string index 3). Conductivities in mS/m.
    /// </summary>
    public class NmeaDualEmPdlm : SensorReading
    {
        public NmeaDualEmPdlm() : base("HCP", "PRP")
        {
        }

        public int StringIndex { get; private set; }
        public string MessageTime { get; private set; }

        public static ISerialMessage TryParse(string line)
        {
            if (line.Length < 7 || !line.StartsWith("$PDLM", StringComparison.Ordinal) || line[6] != ',')
                return null;
            int index = "12H4".IndexOf(line[5]) + 1;
            if (index == 0)
                return null;
            var f = NmeaFields.Split(line);
            if (f.Length < 6)
                throw new ArgumentOutOfRangeException(nameof(line), "PDLM has too few fields: " + line);

            var pdlm = new NmeaDualEmPdlm { StringIndex = index, MessageTime = f[1] };
            pdlm.Values[0] = NmeaFields.Double(f[2], double.NaN);
            pdlm.Values[1] = NmeaFields.Double(f[4], double.NaN);
            return pdlm;
        }
    }

    /// <summary>
    /// DUALEM auxiliary data: $PDLMA,voltage (V),temperature (°C),pitch (°),roll (°)*CC
    /// </summary>
    public class NmeaDualEmPdlmA : SensorReading
    {
        internal static readonly string[] Columns = { "Voltage", "Temperature", "Pitch", "Roll" };

        public NmeaDualEmPdlmA() : base(Columns)
        {
        }

        public static ISerialMessage TryParse(string line)
        {
            var f = NmeaFields.Split(line, "$PDLMA");
            if (f == null)
                return null;
            var a = new NmeaDualEmPdlmA();
            for (int i = 0; i < Columns.Length && i + 1 < f.Length; i++)
                a.Values[i] = NmeaFields.Double(f[i + 1], double.NaN);
            return a;
        }
    }

    /// <summary>
    /// DUALEM motion data: $PDLMB,acceleration x,y,z,magnetic field x,y,z,temperature*CC
    /// </summary>
    public class NmeaDualEmPdlmB : SensorReading
    {
        internal static readonly string[] Columns = { "AccelerationX", "AccelerationY", "AccelerationZ", "MagneticFieldX", "MagneticFieldY", "MagneticFieldZ", "TemperatureAlt" };

        public NmeaDualEmPdlmB() : base(Columns)
        {
        }

        public static ISerialMessage TryParse(string line)
        {
            var f = NmeaFields.Split(line, "$PDLMB");
            if (f == null)
                return null;
            var b = new NmeaDualEmPdlmB();
            for (int i = 0; i < Columns.Length && i + 1 < f.Length; i++)
                b.Values[i] = NmeaFields.Double(f[i + 1], double.NaN);
            return b;
        }
    }

    /// <summary>
    /// One DUALEM reading joined from the sentences of one instant: the HCP/PRP conductivities of up to three coil arrays
    /// (1-2, 3-4, 5-6) and the auxiliary and motion data.
    /// </summary>
    public class PdlmReading : SensorReading
    {
        public PdlmReading(SensorLoggingMode mode)
            : base(new[] { "HCP1", "PRP1", "HCP2", "PRP2", "HCP3", "PRP3" }.Concat(NmeaDualEmPdlmA.Columns).Concat(NmeaDualEmPdlmB.Columns).ToArray())
        {
            Mode = mode;
        }

        public SensorLoggingMode Mode { get; }
        public string MessageTime { get; private set; }
        public bool HasValues => !double.IsNaN(Values[0]);

        private PdlmReading copyTo(int index, NmeaDualEmPdlm sentence)
        {
            MessageTime = sentence.MessageTime;
            Values[index] = sentence.Values[0];
            Values[index + 1] = sentence.Values[1];
            return this;
        }

        public PdlmReading CopyTo12(NmeaDualEmPdlm sentence) => copyTo(0, sentence);
        public PdlmReading CopyTo34(NmeaDualEmPdlm sentence) => copyTo(2, sentence);
        public PdlmReading CopyTo56(NmeaDualEmPdlm sentence) => copyTo(4, sentence);

        public PdlmReading CopyInPart(NmeaDualEmPdlmA auxiliary)
        {
            if (auxiliary != null)
                Array.Copy(auxiliary.Values, 0, Values, 6, NmeaDualEmPdlmA.Columns.Length);
            return this;
        }

        public PdlmReading CopyInPart(NmeaDualEmPdlmB motion)
        {
            if (motion != null)
                Array.Copy(motion.Values, 0, Values, 6 + NmeaDualEmPdlmA.Columns.Length, NmeaDualEmPdlmB.Columns.Length);
            return this;
        }
    }
}
