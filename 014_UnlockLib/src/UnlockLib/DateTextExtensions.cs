using System;
using System.Globalization;

namespace UnlockLib
{
    internal static class DateTextExtensions
    {
        /// <summary>
        /// Reads a date and time such as "2024-05-01T09:30:00+00:00" as UTC; null when the text is not a date
        /// (e.g. "T:00+00:00" when the server sent no date).
        /// </summary>
        internal static DateTime? TryParseUtc(this string text)
        {
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var result)
                ? result
                : (DateTime?)null;
        }
    }
}
