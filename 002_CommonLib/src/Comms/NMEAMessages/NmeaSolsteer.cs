using System;
using System.Globalization;

namespace CommonLib.Comms
{
    /// <summary>
    /// The T3RRA controller's version: $T3,VERSION,serial,firmware,total hours*CC
    /// </summary>
    public class NmeaSolsteerVersion : ISerialMessage
    {
        public string Serial { get; private set; }
        public string Firmware { get; private set; }
        public string TotalHours { get; private set; }

        public static ISerialMessage TryParse(string line)
        {
            var f = NmeaFields.Split(line, "$T3,VERSION");
            if (f == null)
                return null;
            if (f.Length < 5)
                throw new ArgumentOutOfRangeException(nameof(line), "T3 version has too few fields: " + line);
            return new NmeaSolsteerVersion { Serial = f[2], Firmware = f[3], TotalHours = f[4] };
        }
    }

    /// <summary>
    /// The T3RRA controller's challenge: $T3,AUTH1,eight four-digit hex values*CC, answered with $T3,RESP1.
    /// </summary>
    public class NmeaSolsteerAuth1 : ISerialMessage
    {
        public ushort[] SeedData { get; private set; }

        public static ISerialMessage TryParse(string line)
        {
            var f = NmeaFields.Split(line, "$T3,AUTH1");
            if (f == null)
                return null;
            if (f.Length < 3 || f[2].Length != 4 * GPSManager.AUTH_ARGS_LENGTH)
                throw new ArgumentOutOfRangeException(nameof(line), "T3 challenge is malformed: " + line);

            var seed = new ushort[GPSManager.AUTH_ARGS_LENGTH];
            for (int i = 0; i < seed.Length; i++)
                seed[i] = ushort.Parse(f[2].Substring(4 * i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new NmeaSolsteerAuth1 { SeedData = seed };
        }
    }

    /// <summary>
    /// The T3RRA controller's verdict on our response: $T3,AUTH2,1*CC (accepted) or $T3,AUTH2,0*CC.
    /// </summary>
    public class NmeaSolsteerAuth2 : ISerialMessage
    {
        public bool IsSuccess { get; private set; }

        public static ISerialMessage TryParse(string line)
        {
            var f = NmeaFields.Split(line, "$T3,AUTH2");
            if (f == null)
                return null;
            return new NmeaSolsteerAuth2 { IsSuccess = f.Length > 2 && f[2] == "1" };
        }
    }
}
