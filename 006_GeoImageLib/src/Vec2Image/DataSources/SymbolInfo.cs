/*
 * Drawing style for a feature: line colour and width, fill colour, and marker shape and size. Each
 * constructor sets only the members its kind of shape uses and leaves the rest at their defaults.
 * The DEFAULT_ constants are packed 32-bit colour values and sizes for callers to use; no
 * constructor here applies them.
 */
using System.Drawing;

namespace GeoImageLib.Vec2Image.DataSources
{
    public class SymbolInfo
    {
        public const uint DEFAULT_LINE_COLOR = 0xFF202020;
        public const uint DEFAULT_LINE_WIDTH = 1;

        public const uint DEFAULT_FILL_COLOR = 0xFF00FFFF;

        public const uint DEFAULT_MARKER_COLOR = 0xFFFF0000;
        public const int DEFAULT_MARKER_SIZE = 7;
        public const MarkerShape DEFAULT_MARKER_SHAPE = MarkerShape.Circle;

        public Color LineColor { get; set; }
        public Color FillColor { get; set; }
        public int LineWidth { get; set; }

        public MarkerShape MarkerShape { get; set; }
        public int MarkerSize { get; set; }

        public SymbolInfo()
        {

        }

        public SymbolInfo(Color fill)
        {
            FillColor = fill;
        }

        public SymbolInfo(Color fillColor, Color outlineColor, int width)
        {
            FillColor = fillColor;
            LineColor = outlineColor;
            // Zero is allowed; only a negative width is rejected, and by then the colours are
            // already assigned.
            if (width < 0)
            {
                throw new System.ArgumentException("Invalid value for width.", nameof(width));
            }
            LineWidth = width;
        }

        public SymbolInfo(Color lineColor, int width)
        {
            LineColor = lineColor;
            if (width < 0)
            {
                throw new System.ArgumentException("Invalid value for width.", nameof(width));
            }
            LineWidth = width;
        }

        public SymbolInfo(MarkerShape shape, Color color, int size)
        {
            // Markers take their colour in FillColor; there is no separate marker-colour property.
            MarkerShape = shape;
            FillColor = color;
            if (size < 0)
            {
                throw new System.ArgumentException("Invalid value for size.", nameof(size));
            }
            MarkerSize = size;
        }
    }
}
