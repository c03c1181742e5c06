namespace CommonLib.Comms
{
    /// <summary>
    /// The grade controller's status report: $JD,IGRADESTATUS,…*CC
    /// </summary>
    public class NmeaJdiGradeStatus : ISerialMessage
    {
        public static ISerialMessage TryParse(string line) => NmeaFields.Split(line, "$JD,IGRADESTATUS") == null ? null : new NmeaJdiGradeStatus();
    }
}
