/*
 * Converts between WPF colours and OLE colour integers, which hold red in the low byte, then
 * green, then blue. Alpha is dropped going out and set opaque coming back, so 0x0000FF reads as
 * red.
 */
using System.Windows.Media;

namespace CommonLib.HelperCode
{
    public static class ColorTranslator
    {
        const int REDSHIFT = 0;
        const int GREENSHIFT = 8;
        const int BLUESHIFT = 16;

        public static Color FromOle(this int oleColor)
        {
            return Color.FromRgb((byte) ((oleColor >> 0) & 0xFF),
                (byte) ((oleColor >> 8) & 0xFF),
                (byte) ((oleColor >> 16) & 0xFF));
        }

        public static int ToOle(Color wpfColor)
        {
            return wpfColor.R | (wpfColor.G << 8) | (wpfColor.B << 16);
        }
    }
}
