/*
 * Identity transform for use where no reprojection is wanted: every overload returns its input
 * unchanged, the hemisphere is always Unknown, and the UTM zone reads 0 while writes to it are
 * ignored.
 */
using CommonLib.Models;

namespace GeoImageLib.Vec2Image.CoordinateTransform
{
    public class NullTransform : ICoordinateTransform, IHasUtmZone
    {
        public void Transform(ref double x, ref double y)
        {

        }

        public void Transform(double x, double y, out double outX, out double outY)
        {
            outX = x;
            outY = y;
        }

        public void Transform(float x, float y, out float outX, out float outY)
        {
            outX = x;
            outY = y;
        }

        public Hemisphere Hemisphere
        {
            get { return Hemisphere.Unknown; }
        }
        int IHasUtmZone.UtmZone
        {
            get { return 0; }
            set { }
        }
    }
}
