/*
 * Describes a circle by its center, radius and brushes, and turns it into points on its outline.
 * The bounding box is rebuilt from X, Y, Radius and BoundaryWidth on every read and compared with
 * the last one. BoundingBoxChanged therefore fires on the first read after one of these changes,
 * not when it is set.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
	public class ShapeCircle : Shape
	{
		public double X { get; set; }
		public double Y { get; set; }

		public Point Center
		{
			get
			{
				return new Point(X, Y);
			}
			set
			{
				if (Center != value)
				{
					X = value.X;
					Y = value.Y;
				}
			}
		}

		public float Radius { get; set; }

		//  This is true when Radius is in UTM coordinates, i.e., when everything is in UTM coordinates.
		public bool RadiusIsUtm { get; set; }

        private Rect _boundingBox = Rect.Empty;

        public SolidColorBrush FillBrush { get; set; }
        public SolidColorBrush BoundaryBrush { get; set; }
        public float BoundaryWidth { get; set; }

        public ShapeCircle()
        {
			X = 0.0;
			Y = 0.0;
			Radius = 3;
            FillBrush = new SolidColorBrush(Colors.Gray);
            ShapeName = string.Empty;
        }

        // With ShapeName
        public ShapeCircle(Point center, Point edge, SolidColorBrush fillBrush, string name)
			: this(center, (float)(center - edge).Length, fillBrush, name)
        {
            // Nothing
        }

		public ShapeCircle(Point center, double radius, Color color, string name = null)
			: this(center, (float)radius, new SolidColorBrush(color), name)
		{
			// Nothing
		}

        // With name
        public ShapeCircle(Point center, float radius, SolidColorBrush fillBrush, string name = null)
        {
			X = center.X;
			Y = center.Y;
			Radius = radius;
            FillBrush = fillBrush;
            ShapeName = name;
        }

		public ShapeCircle(double x, double y, float radius, SolidColorBrush fillBrush, string name)
		{
			X = x;
			Y = y;
			Radius = radius;
			FillBrush = fillBrush;
			ShapeName = name;
		}


		// With name, boundary
		public ShapeCircle(Point center, Point edge, SolidColorBrush boundaryBrush, float boundaryWidth, string name)
            : this(center, (float)(center - edge).Length, boundaryBrush, boundaryWidth, name)
        {
            // Nothing
        }

        /// <summary>
        /// Leaves FillBrush null. Through the edge overload above, the radius is the distance from
        /// center to edge, e.g. (0,0) and (3,4) give 5.
        /// </summary>
        public ShapeCircle(Point center, float radius, SolidColorBrush boundaryBrush, float boundaryWidth, string name)
        {
            Center = center;
            Radius = radius;
            BoundaryBrush = boundaryBrush;
            BoundaryWidth = boundaryWidth;
            ShapeName = name;
        }

        // With id, name, fill, boundary
        public ShapeCircle(Point center, float radius, SolidColorBrush fillBrush, SolidColorBrush boundaryBrush, float boundaryWidth, string name, int id)
        {
            Center = center;
            Radius = radius;
            FillBrush = fillBrush;
            BoundaryBrush = boundaryBrush;
            BoundaryWidth = boundaryWidth;
            ShapeName = name;
            Id = id;
        }

        /// <summary>
        /// Center and Radius are taken when ToPoints is called, but the points are only computed as
        /// the result is enumerated.
        /// </summary>
        public IEnumerable<Point> ToPoints(double dAngle)
        {
            return GetCirclePoints(dAngle, Center, Radius);
        }
			
		/// <summary>
		/// Yields a point every dAngle degrees from 0 up to but not including 360, so the last
		/// point does not repeat the first. dAngle is kept within (0, 45]: 0 or less becomes 1 and
		/// gives 360 points, 90 becomes 45 and gives 8, and 7 gives angles 0 to 357, which is 52
		/// points.
		/// </summary>
		public static IEnumerable<Point> GetCirclePoints(double dAngle, Point center, double radius)
		{
			// Ensure that dAngle is appropriate.
			if (dAngle <= 0)
			{
				dAngle = 1;
			}
			else
			{
				if (dAngle > 45)
				{
					dAngle = 45;
				}
			}

			double angle = 0;
			while (angle < 360)
			{
				// Y is subtracted because WPF y grows downward, so rising angles turn
				// counterclockwise on screen; angle 90 with center (10,10) and radius 5 gives
				// about (10,5).
				double theta = angle * Math.PI / 180.0;
				yield return new Point
				{
					X = center.X + Math.Cos(theta) * radius,
					Y = center.Y - Math.Sin(theta) * radius
				};

				angle += dAngle;
			} // while
		}

        public override Rect BoundingBox
        {
            get
            {
                // The full boundary width is added to the radius, e.g. X 10, Y 10, Radius 3 and
                // BoundaryWidth 1 give a box from (6,6) of size 8 by 8.
                var h = Radius + BoundaryWidth;
                var box = new Rect(X - h, Y - h, 2 * h, 2 * h);
                // A handler that reads the box again gets the cached value and no second event,
                // because the cache already holds the new box.
                if (_boundingBox != box)
                {
                    _boundingBox = box;
                    RaiseBoundsChanged();
                }
                return _boundingBox;
            }
        }
	}
}
