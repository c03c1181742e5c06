/*
 * Maps a number to an opaque color by linear blending. RangeColorMap blends between two colors
 * across one interval and clamps values outside it. ColorMap chains such intervals and keeps the
 * overall lowest and highest endpoints, with their colors, up to date as each range is added. A
 * lookup returns the first range whose half-open interval holds the value.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace ThreeD
{
    public class RangeColorMap : IColorProvider
    {
        private readonly double _valueRange;

        public RangeColorMap(double minValue, double maxValue, Color minColor, Color maxColor)
        {
            // Endpoints and colors are swapped together, so each color stays tied to its value.
            if (minValue <= maxValue)
            {
                MinValue = minValue;
                MaxValue = maxValue;
                MinColor = minColor;
                MaxColor = maxColor;
            }
            else
            {
                MinValue = maxValue;
                MaxValue = minValue;
                MinColor = maxColor;
                MaxColor = minColor;
            }

            _valueRange = MaxValue - MinValue;
        }

        public double MinValue { get; }
        public double MaxValue { get; }
        public Color MinColor { get; }
        public Color MaxColor { get; }

        public bool IsInRange(double value)
        {
            // The interval is half-open, so a shared boundary matches only the range that starts
            // there.
            return value >= MinValue && value < MaxValue;
        }

        public Color GetColor(double value)
        {
            // Example: range 0 to 10 from Red (255,0,0) to Yellow (255,255,0) with value 2.5 gives
            // percent 0.25, so g = 255 * 0.25 = 63.75, which the byte cast truncates to 63.
            var percent = (value - MinValue) / _valueRange;
            if (percent < 0)
            {
                percent = 0;
            }
            else if (percent > 1.0)
            {
                percent = 1.0;
            }

            // The difference can be negative, but with percent clamped to 0..1 the sum stays
            // between the two channel values.
            var r = (byte)((MaxColor.R - MinColor.R) * percent + MinColor.R);
            var g = (byte)((MaxColor.G - MinColor.G) * percent + MinColor.G);
            var b = (byte)((MaxColor.B - MinColor.B) * percent + MinColor.B);
            return Color.FromArgb(255, r, g, b);
        }
    }

    public class ColorMap : IColorProvider
    {
        public static List<Color> DEFAULT_COLORS = new List<Color>
        {
            Colors.Red, Colors.Yellow, Colors.Green, Colors.Cyan, Colors.Blue
        };

        private System.Windows.Media.Color _minColor;
        private System.Windows.Media.Color _maxColor;

        private readonly List<RangeColorMap> _rangeColorMaps = new List<RangeColorMap>();
        /// <summary>
        /// These start at opposite extremes so that a first finite range replaces them; with no
        /// ranges added, most values fall below _minValue and get the unset default color.
        /// </summary>
        private double _minValue = double.MaxValue;
        private double _maxValue = double.MinValue;

        public ColorMap()
        {
        }

        public ColorMap(double minValue, double maxValue) : this(minValue, maxValue, DEFAULT_COLORS)
        {
        }

        public ColorMap(double minValue, double maxValue, List<Color> colors)
        {
            if (minValue > maxValue)
            {
                var temp = maxValue;
                maxValue = minValue;
                minValue = temp;
            }

            double startValue = minValue;
            // Example: 0 to 100 with the five default colors gives step 25 and ranges [0,25),
            // [25,50), [50,75) and [75,100).
            double step = (maxValue - minValue) / (colors.Count - 1);
            for (int i = 0; i < colors.Count - 1; i++)
            {
                AddRangeMap(startValue, startValue + step, colors[i], colors[i + 1]);
                startValue += step;
            }
        }

        public void AddRangeMap(double min, double max, Color colorMin, Color colorMax)
        {
            var range = new RangeColorMap(min, max, colorMin, colorMax);
            _rangeColorMaps.Add(range);

            if (range.MinValue < _minValue)
            {
                _minValue = range.MinValue;
                _minColor = range.MinColor;
            }

            if (range.MaxValue > _maxValue)
            {
                _maxValue = range.MaxValue;
                _maxColor = range.MaxColor;
            }
        }

        public bool ShowOutOfRangeAsBlack { get; set; }

        public Color GetColor(double value)
        {
            if (value < _minValue)
            {
                // Below every range, the result is black or the color at the lowest endpoint.
                return ShowOutOfRangeAsBlack ? Colors.Black : _minColor;
            }

            if (value > _maxValue)
            {
                return ShowOutOfRangeAsBlack ? Colors.Black : _maxColor;
            }

            // When ranges overlap, the one added first wins.
            foreach (var range in _rangeColorMaps)
            {
                if (range.IsInRange(value))
                {
                    return range.GetColor(value);
                }
            }

            // The exact top value lies outside every half-open range, so it is handled here; black
            // covers gaps between ranges, whatever ShowOutOfRangeAsBlack is set to.
            if (value == _maxValue)
            {
                return _maxColor;
            }
            return Colors.Black;
        }
    }
}
