/*
 * Transform with a UTM zone and hemisphere that converts a point either in place or into separate
 * outputs.
 */
using CommonLib.Models;

namespace GeoImageLib.Vec2Image.CoordinateTransform;

public interface ICoordinateTransform: IHasUtmZone
{
	void Transform(ref double x, ref double y);
	
	void Transform(double x, double y, out double outX, out double outY);

	Hemisphere Hemisphere { get; }
}
