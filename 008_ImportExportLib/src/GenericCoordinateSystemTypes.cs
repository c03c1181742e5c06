/*
 * Byte-backed coordinate system kinds, valued with gaps; only Proj4System carries a display
 * Description.
 */
using System.ComponentModel;

namespace ImportExportLib
{
    public enum GenericCoordinateSystemTypes : byte
    {
        UTM = 1,
        LatLon = 2,
        NamedSystem = 10,
        LocalSystem = 20,
        [Description("Proj4 String")]
        Proj4System = 30,
    }
}
