// Stand-in for QuestPDF (the package is not to be used): colours written as "#RRGGBB" or "#AARRGGBB".
using System;
using System.Globalization;
using PdfSharp.Drawing;

namespace QuestPDF.Helpers
{
    internal static class ColorParser
    {
        internal static XColor Parse(string hex)
        {
            var digits = hex?.TrimStart('#');
            if (digits == null || (digits.Length != 6 && digits.Length != 8)
                || !uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
                throw new ArgumentException("A colour is written #RRGGBB or #AARRGGBB: " + hex, nameof(hex));
            return XColor.FromArgb(digits.Length == 6 ? value | 0xFF000000 : value);
        }
    }
}
