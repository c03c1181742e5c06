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

	public enum Direction
	{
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
