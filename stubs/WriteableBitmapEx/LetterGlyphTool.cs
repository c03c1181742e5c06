// Stand-in for WriteableBitmapEx (not served): text on a WriteableBitmap. The text is laid out by
// WPF (FormattedText), rendered into a Pbgra32 RenderTargetBitmap and blended over the bitmap's pixels.
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace System.Windows.Media.Imaging
{
    /// <summary>A font by name, size in pixels and style.</summary>
    public class PortableFontDesc
    {
        public PortableFontDesc(string name = "Arial", int emsize = 12, bool isbold = false, bool isitalic = false, bool cleartype = false)
        {
            FontName = name;
            EmSize = emsize;
            IsBold = isbold;
            IsItalic = isitalic;
            IsClearType = cleartype;
        }

        internal string FontName { get; }
        internal int EmSize { get; }
        internal bool IsBold { get; }
        internal bool IsItalic { get; }
        internal bool IsClearType { get; }

        internal string Key => $"{FontName}|{EmSize}|{IsBold}|{IsItalic}|{IsClearType}";
    }

    /// <summary>A font ready to measure and draw text with.</summary>
    public class GlyphFont
    {
        private readonly Typeface _typeface;
        private readonly double _size;
        internal readonly bool ClearType;

        internal GlyphFont(PortableFontDesc desc)
        {
            _typeface = new Typeface(new FontFamily(desc.FontName), desc.IsItalic ? FontStyles.Italic : FontStyles.Normal,
                desc.IsBold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
            _size = desc.EmSize;
            ClearType = desc.IsClearType;
        }

        internal FormattedText Format(string text, Color color)
            => new FormattedText(text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, _typeface, _size,
                new SolidColorBrush(color), 1.0);

        /// <summary>Width of the text in pixels.</summary>
        public int GetTextWidth(string text) => (int)Math.Ceiling(Format(text, Colors.Black).WidthIncludingTrailingWhitespace);
    }

    public static class LetterGlyphTool
    {
        private static readonly Dictionary<string, GlyphFont> _fonts = new Dictionary<string, GlyphFont>();

        public static GlyphFont GetFont(PortableFontDesc typeface)
        {
            lock (_fonts)
            {
                if (!_fonts.TryGetValue(typeface.Key, out var font))
                    _fonts[typeface.Key] = font = new GlyphFont(typeface);
                return font;
            }
        }

        public static void DrawString(WriteableBitmap bmp, int x, int y, Color fontColor, PortableFontDesc typeface, string text)
        {
            bmp.DrawString(x, y, fontColor, Colors.Transparent, GetFont(typeface), text);
        }

        /// <summary>Draws text with its top left corner at (x, y) over a box of the background colour.</summary>
        public static void DrawString(this WriteableBitmap bmp, int x, int y, Color fontColor, Color backgroundColor, GlyphFont font, string text)
        {
            var formatted = font.Format(text, fontColor);
            int width = (int)Math.Ceiling(formatted.WidthIncludingTrailingWhitespace);
            int height = (int)Math.Ceiling(formatted.Height);
            if (width <= 0 || height <= 0)
                return;

            var visual = new DrawingVisual();
            TextOptions.SetTextRenderingMode(visual, font.ClearType ? TextRenderingMode.ClearType : TextRenderingMode.Grayscale);
            using (var dc = visual.RenderOpen())
            {
                dc.DrawRectangle(new SolidColorBrush(backgroundColor), null, new Rect(0, 0, width, height));
                dc.DrawText(formatted, new Point(0, 0));
            }
            var rendered = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            rendered.Render(visual);
            int[] text32 = WriteableBitmapExtensions.ReadPixels(rendered);

            using (var buffer = new PixelBuffer(bmp))
            {
                for (int row = 0; row < height; row++)
                {
                    int ty = y + row;
                    if (ty < 0 || ty >= bmp.PixelHeight)
                        continue;
                    for (int col = 0; col < width; col++)
                    {
                        int tx = x + col;
                        if (tx < 0 || tx >= bmp.PixelWidth)
                            continue;
                        int src = text32[row * width + col];
                        int alpha = (src >> 24) & 0xFF;
                        if (alpha == 0)
                            continue;
                        buffer[tx, ty] = over(src, buffer[tx, ty], alpha);
                    }
                }
            }
        }

        // premultiplied "source over destination"
        private static int over(int src, int dst, int alpha)
        {
            int result = 0;
            for (int shift = 0; shift < 32; shift += 8)
            {
                int s = (src >> shift) & 0xFF, d = (dst >> shift) & 0xFF;
                result |= Math.Min(255, s + d * (255 - alpha) / 255) << shift;
            }
            return result;
        }
    }
}
