/*
 * Holds one to three voltage readings from a "$JD,VOLTS" sentence, parsing them from text and
 * writing them back out. TryParse filters by prefix and checks any checksum before FromString
 * splits the fields. GetVoltageReading lets GPSStateWithBladeYaw pick a reading by index.
 */
using System;
using System.Globalization;

namespace CommonLib.Comms.NMEAMessages
{
    public class NmeaJdVolts : ISerialMessage
    {
        //$JD,VOLTS,v1,v2,v3*CC<cr><lf>
        public double Voltage1 { get; set; }
        public double? Voltage2 { get; set; }
        public double? Voltage3 { get; set; }

        /// <summary>
        /// Writes each voltage with two decimals, includes only the voltages present, and adds no
        /// checksum.
        /// </summary>
        public override string ToString() =>
            $"$JD,VOLTS,{Voltage1.ToString("0.00", CultureInfo.InvariantCulture)}{(Voltage2.HasValue ? "," + Voltage2.Value.ToString("0.00", CultureInfo.InvariantCulture) : "")}{(Voltage3.HasValue ? "," + Voltage3.Value.ToString("0.00", CultureInfo.InvariantCulture) : "")}";

        public double GetVoltageReading(int selectedReading)
        {
            switch (selectedReading)
            {
                case 1: return Voltage1;
                // An absent optional reading reads as 0.
                case 2: return Voltage2.GetValueOrDefault();
                case 3: return Voltage3.GetValueOrDefault();
                default: throw new NotImplementedException($"We do not support selecting voltage reading {selectedReading}.");
            }
        }

        public static NmeaJdVolts TryParse(string line)
        {
            // Returns null for other sentences, while a mismatched checksum throws instead.
            if (!line.StartsWith("$JD,VOLTS,")) return null;

            if (line.Length > 5 && line[line.Length - 3] == '*' && !SerialPortReader.HasCorrectNmeaChecksum(line))
                throw new BadChecksumException(line);

            return FromString(line);
        }

        public static NmeaJdVolts FromString(string nmeaString)
        {
            // A '*' third from the end marks a two-character checksum, which Split turns into one
            // extra field. "$JD,VOLTS,1.2*CC" gives four parts and "$JD,VOLTS,1.2" gives three,
            // with each extra voltage adding one part.
            bool hasChecksum = nmeaString.Length > 5 && nmeaString[nmeaString.Length - 3] == '*';
            string[] parts = nmeaString.Split(',', '*');
            if (hasChecksum && (parts.Length < 4 || parts.Length > 6) || !hasChecksum && (parts.Length < 3 || parts.Length > 5))
                throw new Exception("Error parsing JD Volts message (incorrect number of fields): '" + nmeaString + "'");

            var msg = new NmeaJdVolts { Voltage1 = double.Parse(parts[2], CultureInfo.InvariantCulture) };
            // For example, "$JD,VOLTS,1.2,3.4" has four parts and no checksum, so Voltage2 becomes
            // 3.4 and Voltage3 stays null.
            if ((hasChecksum && parts.Length >= 5) || (!hasChecksum && parts.Length >= 4)) msg.Voltage2 = double.Parse(parts[3], CultureInfo.InvariantCulture);
            if ((hasChecksum && parts.Length >= 6) || (!hasChecksum && parts.Length >= 5)) msg.Voltage3 = double.Parse(parts[4], CultureInfo.InvariantCulture);
            
            return msg;
        }
    }
}
