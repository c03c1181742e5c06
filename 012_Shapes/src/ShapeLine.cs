/*
 * Holds a straight segment with pen settings and caches its bounding box. Setting either end point
 * clears the cache through the protected setter. A change to the public LineWidth field is caught
 * by comparing it with the width used for the cached box. In both cases the next read recomputes
 * the box and raises BoundingBoxChanged.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    public class ShapeLine : Shape
    {
        private Point _startPoint;

        public Point StartPoint
        {
            get { return _startPoint; }
            set
            {
                _startPoint = value;
                // Clearing to Empty is what makes the getter rebuild; clearing raises no event by
                // itself.
                BoundingBox = Rect.Empty;
            }
        }

        private Point _endPoint;

        public Point EndPoint
        {
            get { return _endPoint; }
            set
            {
                _endPoint = value;
                BoundingBox = Rect.Empty;
            }
        }

        public Color LineColor = Colors.Black;

        public double LineWidth = 1.0;

        public DashStyle Dash = DashStyles.Solid;

        public PenLineCap EndCap = PenLineCap.Square;

        private Rect _boundingBox = Rect.Empty;
        private double _boundingBoxLineWidth;
        public override Rect BoundingBox
        {
            get
            {
                if (_boundingBox.IsEmpty || _boundingBoxLineWidth != LineWidth)
                {
                    _boundingBoxLineWidth = LineWidth;
                    double x1 = StartPoint.X < EndPoint.X ? StartPoint.X : EndPoint.X;
                    double y1 = StartPoint.Y < EndPoint.Y ? StartPoint.Y : EndPoint.Y;
                    double w = Math.Abs(EndPoint.X - StartPoint.X);
                    double h = Math.Abs(EndPoint.Y - StartPoint.Y);

                    // The box spans both ends and is padded by half the width on each side, e.g.
                    // start (10,4), end (2,8) and width 2 give Rect(1,3,10,6).
                    _boundingBox = new Rect(x1 - LineWidth / 2, y1 - LineWidth / 2, w + LineWidth, h + LineWidth);
                    RaiseBoundsChanged();
                }
                return _boundingBox;
            }

            protected set
            {
                _boundingBox = value;
            }
        }

        public ShapeLine()
        {
        }

        public ShapeLine(Point startPoint, Point endPoint, Color lineColor, double lineWidth, DashStyle dash, PenLineCap endCap, string name, int id = 0)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
            LineColor = lineColor;
            LineWidth = lineWidth;
            ShapeName = name;
            Dash = dash;
            EndCap = endCap;
            Id = id;
        }
    }
}
