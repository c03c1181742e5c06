namespace CommonLib.Comms
{
    /// <summary>
    /// The grade controller's position of the second implement without its altitude: $JD,GLL2,ddmm.mm,N,dddmm.mm,E,hhmmss.ss,A*CC
    /// </summary>
    public class NmeaJdGLL2 : ISerialMessage
    {
        public static ISerialMessage TryParse(string line) => NmeaFields.Split(line, "$JD,GLL2") == null ? null : new NmeaJdGLL2();
    }
}
