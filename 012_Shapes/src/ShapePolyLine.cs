/*
 * Holds an open polyline and caches a bounding box that covers every point, padded by half the
 * line width. Replacing Points or changing LineWidth makes the next read rebuild the box and raise
 * BoundingBoxChanged. Points changed inside the same list are not seen until one of those happens.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    public class ShapePolyLine : Shape
    {
        public IList<Point> Points
        {
            get { return _points; }
            set
            {
                _points = value;
                // The field is cleared directly because this class overrides only the getter, and
                // the inherited setter discards the value.
                _boundingBox = Rect.Empty;
            }
        }
        public float Tension;
        public Color LineColor = Colors.Black;
        public double LineWidth = 1.0;
        public DashStyle Dash = DashStyles.Solid;
        public PenLineCap EndCap;
        private Rect _boundingBox = Rect.Empty;
        private double _boundingBoxLineWidth;

        public override Rect BoundingBox
        {
            get
            {
                // With a null list or fewer than two points nothing is computed and Rect.Empty is
                // returned, so MinX and the other bounds take Empty's infinite values.
                if ((_boundingBox.IsEmpty || _boundingBoxLineWidth != LineWidth) && _points != null && _points.Count > 1)
                {
                    _boundingBoxLineWidth = LineWidth;
                    // The box starts as a LineWidth square at the first point and grows to take in
                    // each later point. E.g. points (0,0) and (10,5) with width 2 start at
                    // (0,0,2,2), widen to 10 by 5, and are then padded to Rect(-1,-1,12,7).
                    _boundingBox = new Rect(_points[0], new Size(LineWidth, LineWidth));
                    for (int i = 1; i < _points.Count; i++)
                    {
                        if (_points[i].X < _boundingBox.X)
                        {
                            _boundingBox.Width = _boundingBox.Width + _boundingBox.X - _points[i].X;
                            _boundingBox.X = _points[i].X;
                        }

                        if (_points[i].X > (_boundingBox.X + _boundingBox.Width))
                        {
                            _boundingBox.Width = _points[i].X - _boundingBox.X;
                        }

                        if (_points[i].Y < _boundingBox.Y)
                        {
                            _boundingBox.Height = _boundingBox.Height + _boundingBox.Y - _points[i].Y;
                            _boundingBox.Y = _points[i].Y;
                        }

                        if (_points[i].Y > _boundingBox.Y + _boundingBox.Height)
                        {
                            _boundingBox.Height = _points[i].Y - _boundingBox.Y;
                        }
                    }
                    _boundingBox = new Rect(new Point(_boundingBox.X - LineWidth / 2, _boundingBox.Y - LineWidth / 2), new Size(_boundingBox.Width + LineWidth, _boundingBox.Height + LineWidth));
                    RaiseBoundsChanged();
                }
                return _boundingBox;
            }
        }

        private IList<Point> _points;
        public ShapePolyLine()
        {

        }
        public ShapePolyLine(IList<Point> points, Color lineColor, double lineWidth, string name=null)
        {
            Points = points;
            LineColor = lineColor;
            LineWidth = lineWidth;
            ShapeName = name;
        }

		public ShapePolyLine(IList<Point> points, Color lineColor, double lineWidth,
			DashStyle dash, PenLineCap endCap, string name, int id = 0)
		: this(points, lineColor, lineWidth, name)
		{
			Dash = dash;
			EndCap = endCap;
            Id = id;
        }
    }
}
