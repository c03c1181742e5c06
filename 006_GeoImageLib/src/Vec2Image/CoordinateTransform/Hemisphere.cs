/*
 * Hemisphere marker: North is 1, South is -1, and 0 means not known.
 */
namespace GeoImageLib.Vec2Image.CoordinateTransform;

public enum Hemisphere
{
	North = 1,
	Unknown = 0,
	South = -1
}
