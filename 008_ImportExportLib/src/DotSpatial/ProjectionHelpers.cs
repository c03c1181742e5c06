/*
 * Converts between WGS84 UTM zone numbers, hemisphere letters, EPSG codes (326xx north, 327xx
 * south) and proj4 definition strings, and builds DotSpatial projections from them. Zone numbers
 * come from longitude in 6-degree bands starting at -180, and the hemisphere comes from latitude,
 * with zero and negative latitudes treated as south. Each method is a standalone static
 * conversion; GetProjection chains the zone-and-hemisphere EPSG builder into
 * ProjectionInfo.FromEpsgCode.
 */
using DotSpatial.Projections;
using System;

namespace ImportExportLib.DotSpatial
{
    public partial class ProjectionHelpers
    {
        public static int GetWgs84UtmZoneNumberFromEpsgNumber(int epsg)
        {
            // Southern codes 32701–32760 map to zones 1–60, e.g. 32733 gives 33; codes outside
            // both ranges throw.
            if (epsg > 32700 && epsg < 32761)
            {
                return epsg - 32700;
            }

            if (epsg > 32600 && epsg < 32661)
            {
                return epsg - 32600;
            }

            throw new Exception("An EPSG value of '" + epsg + "' is invalid.");
        }

        public static string GetWgs84UtmHemisphereFromEpsgNumber(int epsg)
        {
            if (epsg > 32700 && epsg < 32761)
            {
                return "S";
            }

            if (epsg > 32600 && epsg < 32661)
            {
                return "N";
            }

            throw new Exception("An EPSG value of '" + epsg + "' is invalid.");
        }

        /// <summary>
        /// Example: longitude 15.5, latitude -20 gives zone floor(195.5 / 6) + 1 = 33 in the 327xx
        /// series, so the result is 32733.
        /// </summary>
        public static int GetWgs84UtmEpsgNumber(double longitude, double latitude)
        {

            int val = 32600;

            if (latitude <= 0)
            {
                val += 100;
            }

            int zone = (int)Math.Floor((longitude + 180) / 6d) + 1;

            return val + zone;
        }

        public static int GetWgs84UtmZoneNumber(double longitude)
        {
            return (int)Math.Floor((longitude + 180) / 6d) + 1;
        }

        public static ProjectionInfo GetProjection(int zone, string hemisphere = "")
        {
            return ProjectionInfo.FromEpsgCode(GetWgs84UtmEpgsNumberFromZoneAndHemisphere(zone, hemisphere));
        }

        public static int GetWgs84UtmEpgsNumberFromZoneAndHemisphere(int zone, string hemisphere = "")
        {
            int val = 32600;

            // Only "s" or "S" selects south; null, empty or any other text gives the northern
            // 326xx series, and the zone is added without a range check.
            if (!string.IsNullOrEmpty(hemisphere) && hemisphere.ToLowerInvariant() == "s")
            {
                val += 100;
            }

            return val + zone;
        }

        public static string GetWgs84UtmProj4DefFromEpsgString(string epsg)
        {
            // Expects text such as "EPSG:32733"; the part after the first colon is parsed, so a
            // string with no colon or a non-numeric code throws.
            var epsgVal = Convert.ToInt32(epsg.Split(':')[1]);
            var hemi = "";
            var zone = epsgVal - 32600;

            // A 327xx code leaves 100 or more after subtracting 32600, which marks the south:
            // 32733 gives 133, then zone 33 with +south.
            if (zone >= 100)
            {
                hemi = " +south";
                zone -= 100;
            }

            return "+proj=utm +zone=" + zone + hemi + " +ellps=WGS84 +datum=WGS84 +units=m +no_defs";
        }

        public static string GetWgs84UtmProj4DefFromZone(int zone, string hemisphere)
        {
            // A null hemisphere throws here, unlike the EPSG builder; only "S" or "s" adds +south.
            var south = hemisphere.ToUpperInvariant() == "S" ? " +south" : "";

            return "+proj=utm +zone=" + zone + south + " +ellps=WGS84 +datum=WGS84 +units=m +no_defs";
        }

        public static string GetWgs84UtmProj4Def(double longitude, double latitude)
        {
            var zone = GetWgs84UtmZoneNumber(longitude);
            // Latitude exactly zero counts as south, the same rule GetWgs84UtmEpsgNumber uses.
            var south = latitude <= 0 ? " +south" : "";

            return "+proj=utm +zone=" + zone + south + " +ellps=WGS84 +datum=WGS84 +units=m +no_defs";
        }

        internal static ProjectionInfo GetLLProjection()
        {
            return KnownCoordinateSystems.Geographic.World.WGS1984;
        }
    }
}
