/*
 * Holds a closed polygon with separate line and fill colors and caches its bounding box. Assigning
 * Points clears the cache through the protected setter, which raises BoundingBoxChanged at once.
 * The next read with two or more points rebuilds the box and raises the event again.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    public class ShapePolygon : Shape
    {
        public IList<Point> Points
        {
            get { return _points; }
            set
            {
                _points = value;
                BoundingBox = Rect.Empty;
            }
        }

        public Color LineColor = Colors.Black;

        public Color FillColor = Colors.Transparent;
        public Brush FillBrush = new SolidColorBrush();

        public double LineWidth = 1.0;

        public DashStyle Dash = DashStyles.Solid;

        private Rect _boundingBox = Rect.Empty;
        private double _boundingBoxLineWidth;

        public override Rect BoundingBox
        {
            get
            {
                // With a null list the cached value is returned, which is Rect.Empty after Points
                // was set to null.
                if ((_boundingBox.IsEmpty || _boundingBoxLineWidth != LineWidth) && _points != null)
                {
                    _boundingBoxLineWidth = LineWidth;
                    // With exactly one point the box is an unpadded LineWidth square at that point
                    // and no event is raised. Later reads reuse it until Points or LineWidth
                    // change.
                    _boundingBox = new Rect(Points[0], new Size(LineWidth, LineWidth));
                    if (Points.Count > 1)
                    {
                        for (int i = 1; i < Points.Count; i++)
                        {
                            if (Points[i].X < _boundingBox.X)
                            {
                                _boundingBox.Width = _boundingBox.Width + _boundingBox.X - Points[i].X;
                                _boundingBox.X = Points[i].X;
                            }
                            if (Points[i].X > (_boundingBox.X + _boundingBox.Width))
                            {
                                _boundingBox.Width = Points[i].X - _boundingBox.X;
                            }
                            if (Points[i].Y < _boundingBox.Y)
                            {
                                _boundingBox.Height = _boundingBox.Height + _boundingBox.Y - Points[i].Y;
                                _boundingBox.Y = Points[i].Y;
                            }
                            if (Points[i].Y > _boundingBox.Y + _boundingBox.Height)
                            {
                                _boundingBox.Height = Points[i].Y - _boundingBox.Y;
                            }
                        }
                        // Padding adds half the width on each side. E.g. points (2,2) and (6,3)
                        // with width 0, as the three-argument constructor gives, stay
                        // Rect(2,2,4,1).
                        _boundingBox = new Rect(new Point(_boundingBox.X - LineWidth / 2, _boundingBox.Y - LineWidth / 2), new Size(_boundingBox.Width + LineWidth, _boundingBox.Height + LineWidth));
                        RaiseBoundsChanged();
                    }
                }
                return _boundingBox;
            }
            protected set
            {
                _boundingBox = value;
                RaiseBoundsChanged();
            }
        }



        private IList<Point> _points;

        public ShapePolygon()
        {

        }

        /// <summary>
        /// Passes width 0 and a default Color for the line, so the box is not padded.
        /// </summary>
        public ShapePolygon(IList<Point> points, Color fillColor, string name=null)
        : this(points, fillColor, new Color(), 0, DashStyles.Solid, name)
        {
        }

        public ShapePolygon(IList<Point> points, Color fillColor, Color lineColor, double lineWidth, DashStyle dash, string name)
        {
            Points = points;
            FillColor = fillColor;
            // FillColor and FillBrush are both public fields, so changing one afterwards does not
            // update the other.
            FillBrush = new SolidColorBrush(fillColor);
            LineColor = lineColor;
            LineWidth = lineWidth;
            ShapeName = name;
            Dash = dash;
        }
    }
}
