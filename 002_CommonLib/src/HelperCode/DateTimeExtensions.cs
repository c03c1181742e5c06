using System;

namespace CommonLib.HelperCode
{
    public static class DateTimeExtensions
    {
        /// <summary> The time now in Queensland (AEST, UTC+10; Queensland keeps no daylight saving). </summary>
        public static DateTime QLDNow => DateTime.SpecifyKind(DateTime.UtcNow.AddHours(10), DateTimeKind.Unspecified);
    }
}
