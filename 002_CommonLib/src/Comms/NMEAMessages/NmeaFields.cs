using System;
using System.Globalization;
using CommonLib.Comms.GPSModels;

namespace CommonLib.Comms
{
    /// <summary>
    /// Splits NMEA 0183 sentences into fields for the message classes.
    /// </summary>
    internal static class NmeaFields
    {
        /// <summary>
        /// Fields of the sentence (field 0 is the header without '$'), or null when it doesn't start with <paramref name="header"/>
        /// followed by a comma. A sentence with a checksum must carry the right one.
        /// </summary>
        internal static string[] Split(string line, string header)
        {
            if (!line.StartsWith(header + ",", StringComparison.Ordinal))
                return null;
            return Split(line);
        }

        internal static string[] Split(string line)
        {
            bool hasChecksum = line.Length > 5 && line[line.Length - 3] == '*';
            if (hasChecksum && !SerialPortReader.HasCorrectNmeaChecksum(line))
                throw new BadChecksumException(line);
            return (hasChecksum ? line.Substring(1, line.Length - 4) : line.Substring(1)).Split(',');
        }

        /// <summary>
        /// Fields of a standard sentence with any two-letter talker ($GPGGA, $GNGGA …) whose type may be followed by the
        /// implement's number ($GPGGA2). A type without a number comes from the tractor receiver.
        /// </summary>
        internal static string[] SplitWithImplement(string line, string sentenceType, out Implement implement)
        {
            implement = Implement.Tractor;
            int comma = line.IndexOf(',');
            if (comma < 6 || line[0] != '$' || string.CompareOrdinal(line, 3, sentenceType, 0, 3) != 0)
                return null;
            if (comma == 7 && line[6] >= '1' && line[6] <= '3')
                implement = (Implement)(line[6] - '0');
            else if (comma != 6)
                return null;
            return Split(line);
        }

        internal static double Double(string field, double whenEmpty = 0) =>
            string.IsNullOrWhiteSpace(field) ? whenEmpty : double.Parse(field, CultureInfo.InvariantCulture);

        /// <summary>
        /// (d)ddmm.mmmm and hemisphere to decimal degrees.
        /// </summary>
        internal static double Degrees(string value, string hemisphere)
        {
            double v = Double(value);
            double degrees = Math.Floor(v / 100);
            double dd = degrees + (v - degrees * 100) / 60;
            return hemisphere == "S" || hemisphere == "W" ? -dd : dd;
        }

        /// <summary>
        /// hhmmss.ss (UTC) on today's UTC date.
        /// </summary>
        internal static DateTime UtcTime(string field)
        {
            var today = DateTime.UtcNow.Date;
            if (string.IsNullOrWhiteSpace(field) || field.Length < 6)
                return today;
            return today.AddHours(int.Parse(field.Substring(0, 2), CultureInfo.InvariantCulture))
                .AddMinutes(int.Parse(field.Substring(2, 2), CultureInfo.InvariantCulture))
                .AddSeconds(double.Parse(field.Substring(4), CultureInfo.InvariantCulture));
        }
    }
}
