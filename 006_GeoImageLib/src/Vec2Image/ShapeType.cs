/*
 * Geometry kinds for vector shapes: point, line, polygon, or Multiple.
 */
namespace GeoImageLib.Vec2Image;

public enum ShapeType
{
	Point,
	Line,
	Polygon,
	Multiple
}
