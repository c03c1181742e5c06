namespace CommonLib.Comms
{
    /// <summary>
    /// The grade controller's backup altitude report: $JD,BACKALT,…*CC
    /// </summary>
    public class NmeaJdBackalt : ISerialMessage
    {
        public static ISerialMessage TryParse(string line) => NmeaFields.Split(line, "$JD,BACKALT") == null ? null : new NmeaJdBackalt();
    }
}
