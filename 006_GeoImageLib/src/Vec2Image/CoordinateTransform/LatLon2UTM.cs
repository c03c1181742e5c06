/*
 * Coordinate transform from longitude/latitude (x, y) to UTM easting/northing, with the math
 * delegated to CoordsConvert. Either the constructor fixes the zone, or the first transformed
 * point picks it and every later point is projected into that same zone. The hemisphere is
 * likewise fixed by the first point's latitude.
 */
using CommonLib.Models;

namespace GeoImageLib.Vec2Image.CoordinateTransform
{
    public class LatLon2Utm : ICoordinateTransform, IHasUtmZone
    {
        bool _autoZone;

        public LatLon2Utm()
        {
            _autoZone = true;
        }

        public LatLon2Utm(int zone)
        {
            UtmZone = zone;
            _autoZone = false;
        }
        private static readonly CommonLib.HelperCode.CoordsConvert cCon = new();

        public static int GetUtmZone(double lon, double lat)
        {
            // Parameters arrive as (lon, lat), but the converter takes (lat, lon).
            return CommonLib.HelperCode.CoordsConvert.IGetUtmZone(lat, lon);
        }

        public void Transform(ref double x, ref double y)
        {
            Transform(x, y, out var outX, out var outY);
            x = outX;
            y = outY;
        }

        public void Transform(double x, double y, out double outX, out double outY)
        {
            outX = 0;
            outY = 0;
            // Only the first call chooses the zone; later points, however far away, are projected
            // into it.
            if (_autoZone)
            {
                UtmZone = CommonLib.HelperCode.CoordsConvert.IGetUtmZone(y, x);
                _autoZone = false;
            }

            cCon.UTMZone = UtmZone;
            CommonLib.HelperCode.CoordsConvert.ConvertLlToUtm(y, x, out outX, out outY, UtmZone);
            
            if (Hemisphere == Hemisphere.Unknown)
            {
                // Latitude 0 counts as North.
                if (y >= 0)
                {
                    Hemisphere = Hemisphere.North;
                }
                else
                {
                    Hemisphere = Hemisphere.South;
                }
            }
        }

        public int UtmZone { get; set; }
        public Hemisphere Hemisphere { get; private set; }
    }
}
