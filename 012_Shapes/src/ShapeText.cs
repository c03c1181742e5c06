/*
 * Holds a text label at a point and builds its FormattedText and outline Geometry lazily. Changing
 * Text, Typeface or Size drops both caches, and building a new FormattedText drops the geometry,
 * so the geometry matches the current text settings. The bounding box is a zero-size rect at
 * Location, set once.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    public class ShapeText : Shape
    {
        private const double DEFAULT_FONT_SIZE = 12;

        public Point Location;
        public Color TextColor;
        public double TextAngle;
        public double Offset;
        public double OffsetAngle;

        private string _text = String.Empty;

        public string Text
        {
            get
            {
                return _text;
            }

            set
            {
                if (_text == value) return;

                // Null is stored as an empty string, so Text never returns null.
                _text = value ?? String.Empty;
                _formattedText = null;
                _geometry = null;
            }
        }

        private Typeface _typeface = DEFAULTTYPEFACE;

        public Typeface Typeface
        {
            get
            {
                return _typeface;
            }

            set
            {
                _typeface = value;
                _formattedText = null;
                _geometry = null;
            }
        }

        private double _size = 12;

        public double Size
        {
            get
            {
                return _size;
            }

            set
            {
                if (_size == value) return;

                _size = value;
                _formattedText = null;
                _geometry = null;
            }
        }
        /// <summary>
        /// This is separate from ShapeName; the constructors set this field and leave ShapeName
        /// null.
        /// </summary>
        public string Name = string.Empty;

        private Rect _boundingBox = Rect.Empty;

        public ShapeText(Point location, string text, Color textColor, string name) :
            this(location, text, textColor, name, 0.0, DEFAULT_FONT_SIZE, DEFAULTTYPEFACE)
        {
        }

        public ShapeText(Point location, string text, Color textColor, string name, double size, int id)
            : this(location, text, textColor, name, size)
        {
            Id = id;
        }

        public ShapeText(Point location, string text, Color textColor, string name, double size)
        : this(location, text, textColor, name, 0.0, size, DEFAULTTYPEFACE)
        {
            // Nothing
        }

        public ShapeText(Point location, string text, Color textColor, string name, double angle, double size, Typeface typeface)
        {
            Location = location;
            Text = text;
            Name = name;
            TextColor = textColor;
            TextAngle = angle;
            // The offset direction starts at right angles to the text angle, e.g. angle 30 gives
            // 120.
            OffsetAngle = angle + 90.0;
            Size = size;
            Typeface = typeface;
        }

        private FormattedText _formattedText;

        public FormattedText FormattedText
        {
            get
            {
                if (_formattedText == null)
                {
                    // Measured with the current culture, left-to-right flow and a black brush;
                    // TextColor is not used here.
                    _formattedText = new FormattedText(Text, System.Globalization.CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight, Typeface, Size, Brushes.Black);
                    _geometry = null;
                }
                return _formattedText;
            }
        }

        private Geometry _geometry;

        public Geometry Geometry
        {
            get
            {
                if (_geometry == null)
                {
                    // Built with its origin at (0,0), so the geometry is in the text's own
                    // coordinates, not at Location.
                    _geometry = FormattedText.BuildGeometry(new Point(0, 0));
                }
                return _geometry;
            }
        }
        
        /// <summary>
        /// Static, so it is set before any instance initializer such as _typeface reads it.
        /// </summary>
        private static readonly Typeface DEFAULTTYPEFACE = new Typeface("Arial");

        public override Rect BoundingBox
        {
            get
            {
                // Computed only while the cache equals Rect.Empty, so later changes to Location or
                // to the text do not move or resize the box, and the event is raised once.
                if (_boundingBox == Rect.Empty)
                {
                    _boundingBox = new Rect(Location.X, Location.Y, 0, 0);
                    RaiseBoundsChanged();
            }
                return _boundingBox;
        }
        }
    }
}
