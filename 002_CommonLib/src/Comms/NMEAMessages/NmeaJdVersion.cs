using System;
using System.Collections.Generic;

namespace CommonLib.Comms
{
    /// <summary>
    /// The grade controller's version, one line per item: $JD,VERSION,HW,x*CC  $JD,VERSION,SW,x*CC  $JD,VERSION,SN,x*CC
    /// </summary>
    public class NmeaJdVersion : ISerialMessage
    {
        public string HardwareVersion { get; private set; }
        public string SoftwareVersion { get; private set; }
        public string Serial { get; private set; }

        public static bool IsVersionString(string line) => line.StartsWith("$JD,VERSION,", StringComparison.Ordinal);

        public static NmeaJdVersion FromString(IEnumerable<string> lines)
        {
            var version = new NmeaJdVersion();
            foreach (var line in lines)
            {
                var f = NmeaFields.Split(line, "$JD,VERSION");
                if (f == null || f.Length < 4)
                    continue;
                switch (f[2])
                {
                    case "HW": version.HardwareVersion = f[3]; break;
                    case "SW": version.SoftwareVersion = f[3]; break;
                    case "SN": version.Serial = f[3]; break;
                }
            }
            return version;
        }
    }
}
