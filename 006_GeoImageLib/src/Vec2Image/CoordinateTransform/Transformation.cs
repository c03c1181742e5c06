/*
 * Direction of a coordinate conversion: lat/lon to UTM, UTM to lat/lon, or none.
 */
namespace GeoImageLib.Vec2Image.CoordinateTransform;

public enum Transformation
{
	LatLon2Utm,
	Utm2LatLon,
	Null
}
