namespace CommonLib.Comms
{
    /// <summary>
    /// A message parsed from a serial port by <see cref="SerialPortReader"/>: an NMEA sentence, or a sensor reading.
    /// </summary>
    public interface ISerialMessage
    {
    }
}
