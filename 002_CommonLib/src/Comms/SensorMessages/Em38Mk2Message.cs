using System;
using System.Collections.Generic;

namespace CommonLib.Comms
{
    /// <summary>
    /// Geonics EM38-MK2 binary reading, 12 bytes: 'E', then four little-endian Int16: conductivity of the 1 m coil (0.1 mS/m),
    /// its in-phase (0.01 ppt), conductivity of the 0.5 m coil (0.1 mS/m), its in-phase (0.01 ppt); then a checksum
    /// (sum of the first 9 bytes, low 7 bits) and the end mark 0xFF 0xFF.
    /// </summary>
    public class Em38Mk2Message : SensorReading
    {
        private const int PayloadLength = 10;
        private const byte Marker = (byte)'E';

        public Em38Mk2Message() : base("150cm", "150cmInPhase", "75cm", "75cmInPhase")
        {
        }

        /// <summary>
        /// Every complete reading in the data: each end mark preceded by a payload with the marker and a right checksum.
        /// </summary>
        public static List<Em38Mk2Message> TryParse(IList<byte> data)
        {
            var messages = new List<Em38Mk2Message>();
            for (int end = PayloadLength; end + 1 < data.Count; end++)
            {
                if (data[end] != 0xFF || data[end + 1] != 0xFF)
                    continue;
                int start = end - PayloadLength;
                if (data[start] != Marker || data[end - 1] != Checksum(data, start))
                    continue;

                var message = new Em38Mk2Message();
                for (int i = 0; i < 4; i++)
                    message.Values[i] = (short)(data[start + 1 + 2 * i] | data[start + 2 + 2 * i] << 8) * (i % 2 == 0 ? 0.1 : 0.01);
                messages.Add(message);
            }
            return messages;
        }

        internal static byte Checksum(IList<byte> data, int start)
        {
            int sum = 0;
            for (int i = start; i < start + PayloadLength - 1; i++)
                sum += data[i];
            return (byte)(sum & 0x7F);
        }
    }
}
