/*
 * Defines the shape contract and a base class whose MinX, MinY, MaxX and MaxY are read from
 * BoundingBox. Subclasses therefore only override BoundingBox and call RaiseBoundsChanged when its
 * value changes. The base box is Rect.Empty, and its protected setter discards the value, so a
 * subclass that caches a box keeps it in its own field. The enums tag shape kinds, point markers
 * and compass corners.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Shapes
{
    public interface IShape
    {
        int Id { get; set; }

        String ShapeName { get; set; }

        List<Tuple<string, string>> Attributes { get; set; }

        bool DisplayLabel { get; set; }

        double MinX
        {
            get;
        }

        double MinY
        {
            get;
        }

        double MaxX
        {
            get;
        }

        double MaxY
        {
            get;
        }

        Rect BoundingBox { get; }

        event EventHandler BoundingBoxChanged;
    }

    public abstract class Shape : IShape
    {
        public int Id { get; set; }

        public String ShapeName { get; set; }

        public List<Tuple<string, string>> Attributes { get; set; } = new List<Tuple<string, string>>();

        public bool DisplayLabel { get; set; }

        /// <summary>
        /// Each of these four reads goes through the virtual getter, which in a subclass may
        /// rebuild a cached box and raise BoundingBoxChanged.
        /// </summary>
        public double MinX => BoundingBox.Left;

        public double MinY => BoundingBox.Top;

        public double MaxX => BoundingBox.Right;

        public double MaxY => BoundingBox.Bottom;

        public virtual Rect BoundingBox
        {
            get { return Rect.Empty; }
            protected set { }
        }

        public event EventHandler BoundingBoxChanged;

        protected void RaiseBoundsChanged()
        {
            BoundingBoxChanged?.Invoke(this, EventArgs.Empty);
        }
    }

	public enum Direction
	{
        /// <summary>
        /// Only NW is given a value; NE, SW and SE follow as 1, 2 and 3.
        /// </summary>
        NW = 0, 
        NE, 
        SW, 
        SE
	};
	
	public enum ShapeTypes
    {
        Box,
        Point,
        Circle,
        CircleArc,
        Square,
        Rect,
        Line,
        Polyline,
        Polygon,
        PolygonFromPolyLine,
        PolygonWithHolesFromPolyLine,
        FilledPolygonFromPolyLine,
        Text
    }

    public enum PointTypes
    {
        None,
        Circle,
        Box,
        Triangle,
        Cross,
        Plus
    }
}
