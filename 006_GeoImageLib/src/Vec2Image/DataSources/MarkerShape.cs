/*
 * The three marker symbols: circle, square and triangle.
 */
namespace GeoImageLib.Vec2Image.DataSources;

public enum MarkerShape
{
	Circle,
	Square,
	Triangle
}
