/*
 * Converts WGS 84 latitude/longitude to UTM easting/northing and back with transverse Mercator
 * series, and maps between UTM zones, hemisphere letters, central meridians and SRID numbers. Most
 * entry points are static overloads that take a Point (X is longitude or easting, Y is latitude or
 * northing) or raw numbers. They lead into the static ConvertLlToUtm with out parameters for the
 * forward direction and into the numeric IUTM2LatLon for the inverse; text forms such as "32N" are
 * first split by parseUtmZoneNS. IGetUtmZone supplies the zone whenever none is given. The
 * instance method ILatLon2UTM instead reads the settable UTMZone and CentralMeridian properties,
 * so a shared instance such as CCON carries state from one call to the next.
 */
using System;
using NGettext.Wpf;

namespace CommonLib.HelperCode
{
    public class CoordsConvert
    {
        /// <summary>
        /// Multiplying degrees by this value (π/180) gives radians; dCvtRad2Deg is its inverse,
        /// 180/π.
        /// </summary>
        public static readonly double dCvtDeg2Rad = 1 * (Math.PI / 180);

        // for Radians to Degree conversion
        public static readonly double dCvtRad2Deg = 1 / (Math.PI / 180);

        /// <summary>
        /// Eccentricity squared
        /// </summary>
        public static readonly double eccSquared = 0.00669438;

        /// <summary>
        /// Equatorial radius
        /// </summary>
        public static readonly double dEquatorialRadius = 6378137;

        /// <summary>
        /// Scale factor on the central meridian: forward results are multiplied by it, and the
        /// inverse divides the northing and the easting offset by it.
        /// </summary>
        public static readonly double dScaleFactor = 0.9996;

        /// <summary>
        /// Denominator of the ellipsoid flattening, so f = 1 / this value; the series below use
        /// eccSquared instead.
        /// </summary>
        public static readonly double dDenominatorOfFlatteningRatio = 298.257223563;

        /// <summary>
        /// Shared instance. Because UTMZone and CentralMeridian can be set, a caller that changes
        /// them on CCON changes them for every other user of CCON.
        /// </summary>
        public static readonly CoordsConvert CCON = new CoordsConvert();

        /// <summary>
        /// double.MinValue marks the meridian as not set, and ILatLon2UTM then derives it from the
        /// zone. Any other value overrides the zone's own meridian. Each assignment to UTMZone
        /// overwrites it, so a custom meridian must be set after the zone.
        /// </summary>
        public double CentralMeridian { get; set; } = double.MinValue;

     

        public int UTMZone
        {
            get => _uTMZone;
            set
            {
                _uTMZone = value;
                // Keeps CentralMeridian in step with the zone: -1 resets it to the not-set marker,
                // and any other zone n gives 6n - 183, e.g. zone 32 gives 9 degrees.
                CentralMeridian = value == -1 ? double.MinValue : DSet_CentralMeridian_from_UtmZone(UTMZone);
            }

        }
        /// <summary>
        /// -1 means no fixed zone, so ILatLon2UTM picks the zone from each position.
        /// </summary>
        private int _uTMZone = -1;


        // Hemisphere letter (N or S) of a latitude
        private string sUtmLetterNS(double dLat)
        {
            return dLat >= 0 ? "N" : "S";
        }

        #region Coords utility functions
        /// <summary>
        /// The Point overloads read Y as latitude and X as longitude.
        /// </summary>
        public static int GetUtmZone(System.Windows.Point llPoint) => IGetUtmZone(llPoint.Y, llPoint.X);
        public static int GetUtmZone(double lat_Y, double lon_X) => IGetUtmZone(lat_Y, lon_X);

        public static Tuple<int, string> GetUtmZoneWithNS(System.Windows.Point llPoint) => GetUtmZoneWithNS(llPoint.Y, llPoint.X);
        /// <summary>
        /// Latitude 0 counts as northern, as in every hemisphere test in this class.
        /// </summary>
        public static Tuple<int, string> GetUtmZoneWithNS(double lat_Y, double lon_X)
        {
            return Tuple.Create(GetUtmZone(lat_Y, lon_X), lat_Y >= 0 ? "N" : "S");
        }

        public static string GetUtmNS(System.Windows.Point llPoint) => GetUtmNS(llPoint.Y);
        /// <summary>
        /// The letter depends on the latitude alone: 0 and above gives N.
        /// </summary>
        public static string GetUtmNS(double lat_Y, double lon_X = 0)
        {
            return lat_Y >= 0 ? "N" : "S";
        }
        public static System.Windows.Point ConvertLlToUtm(System.Windows.Point llPoint)
        {
            return ConvertLlToUtm(llPoint.Y, llPoint.X);
        }
        /// <summary>
        /// The zone comes from the position, including the Norway and Svalbard exceptions in
        /// IGetUtmZone.
        /// </summary>
        public static System.Windows.Point ConvertLlToUtm(double lat_Y, double lon_X)
        {
            var zone = IGetUtmZone(lat_Y, lon_X);
            return ConvertLlToUtm(lat_Y, lon_X, zone);
        }
        public static System.Windows.Point ConvertLlToUtm(System.Windows.Point llPoint, int utmZone, string utmNS = "") => 
            ConvertLlToUtm(llPoint.Y, llPoint.X, utmZone, utmNS);
        /// <summary>
        /// The returned Point holds easting in X and northing in Y; the out-parameter overload
        /// decides the hemisphere from the sign of the latitude.
        /// </summary>
        public static System.Windows.Point ConvertLlToUtm(double lat_Y, double lon_X, int utmZone, string utmNS = "")
        {
            ConvertLlToUtm(lat_Y, lon_X, out var easting_X, out var northing_Y, utmZone);
            return new System.Windows.Point(easting_X, northing_Y);
        }

        public static System.Collections.Generic.List<System.Windows.Point> ConvertArrayLlToUtm(
            System.Collections.Generic.IList<System.Windows.Point> llPoints, int utmZone)
        {
            // Null or empty input returns null rather than an empty list, so callers must check
            // for null.
            if ((llPoints == null) || (llPoints.Count <= 0)) return null;

            var temp = new System.Collections.Generic.List<System.Windows.Point>(llPoints.Count);
            // Every point is projected into the same utmZone, so a track that crosses a zone
            // boundary stays continuous. A zone outside 1..60 makes each point use its own zone
            // instead.
            for (int i = 0; i < llPoints.Count; i++)
            {
                ConvertLlToUtm(llPoints[i].Y, llPoints[i].X, out var easting_X, out var northing_Y, utmZone);
                temp.Add(new System.Windows.Point(easting_X, northing_Y));
            }
            return temp;
        }
        #endregion

        #region Coords Conversion
        public static System.Windows.Point ConvertUtmToLl(System.Windows.Point utmPoint, string utmZoneNs)
        {
            double lat_Y = 0, lon_X = 0;
            // IUTM2LatLon parses text such as "32N". A zone part that is not a number gives NaN
            // coordinates after a message box instead of an exception.
            IUTM2LatLon(utmPoint.Y, utmPoint.X, utmZoneNs, ref lat_Y, ref lon_X);
            // The result is X = longitude and Y = latitude, the same layout ConvertLlToUtm expects
            // as input.
            return new System.Windows.Point(lon_X, lat_Y);
        }
        public static System.Windows.Point ConvertUtmToLl(double utmX, double utmY, int utmZone, string utmNS)
        {
            double lat_Y = 0, lon_X = 0;
            // The inverse core takes northing first, so Y and X are passed in swapped order.
            IUTM2LatLon(utmY, utmX, utmZone, utmNS, ref lat_Y, ref lon_X);
            return new System.Windows.Point(lon_X, lat_Y);
        }
        public static System.Windows.Point ConvertUtmToLl(System.Windows.Point utmPoint, int utmZone, string utmNS)
        {
            // An empty hemisphere is rejected here because the core would treat it as southern.
            if (string.IsNullOrWhiteSpace(utmNS))
            {
                throw new ArgumentException($@"'{nameof(utmNS)}' cannot be null or whitespace.", nameof(utmNS));
            }

            double lat_Y = 0, lon_X = 0;
            IUTM2LatLon(utmPoint.Y, utmPoint.X, utmZone, utmNS, ref lat_Y, ref lon_X);
            return new System.Windows.Point(lon_X, lat_Y);
        }

        public static XYZPoint ConvertUtmToLl(XYZPoint utmPoint, string utmZoneNs)
        {
            double lat_Y = 0, lon_X = 0;
            IUTM2LatLon(utmPoint.Y, utmPoint.X, utmZoneNs, ref lat_Y, ref lon_X);
            // Z is carried over unchanged; only X and Y are converted.
            return new XYZPoint(lon_X, lat_Y, utmPoint.Z);
        }
        public static System.Windows.Point ConvertUtmToLl(XYZPoint utmPoint, int utmZone, string utmNS)
        {
            double lat_Y = 0, lon_X = 0;
            // The result is a 2D Point, so the Z of the input is dropped.
            IUTM2LatLon(utmPoint.Y, utmPoint.X, utmZone, utmNS, ref lat_Y, ref lon_X);
            return new System.Windows.Point(lon_X, lat_Y);
        }
        public static System.Collections.Generic.List<System.Windows.Point> ConvertUtmToLl(System.Collections.Generic.IEnumerable<System.Windows.Point> array, int utmZone, string utmNs)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }

            if (string.IsNullOrEmpty(utmNs))
            {
                throw new ArgumentException($@"'{nameof(utmNs)}' cannot be null or empty.", nameof(utmNs));
            }

            var result = new System.Collections.Generic.List<System.Windows.Point>();
            foreach (var sample in array)
            {
                // Each sample goes through the Point overload, which repeats the hemisphere check,
                // and the output keeps the input order.
                result.Add(ConvertUtmToLl(sample, utmZone, utmNs));
            }

            return result;
        }
        public static System.Collections.Generic.List<System.Windows.Point> ConvertUtmToLl(
            System.Collections.Generic.IEnumerable<System.Windows.Point> array, string utmZoneNS)
        {
            if (string.IsNullOrEmpty(utmZoneNS))
            {
                throw new ArgumentException($@"'{nameof(utmZoneNS)}' cannot be null or empty.", nameof(utmZoneNS));
            }

            // Parse exceptions propagate from here, e.g. FormatException for "XXN", whereas the
            // single-point text overload catches them.
            parseUtmZoneNS(utmZoneNS, out var zone, out var ns);
            return ConvertUtmToLl(array, zone, ns.ToString());
        }





        public static int GetWGS84UtmSRID(int zone, string hemisphere)
        {
            // Builds the code from the letter: N adds the zone to 32600 and S adds it to 32700,
            // e.g. zone 33 with S gives 32733. Only upper-case N or S is accepted; null or any
            // other text throws with a translated message.
            var result = hemisphere switch
            {
                { } h when h.CompareTo("N") == 0 => 32600 + zone,
                { } h when h.CompareTo("S") == 0 => 32700 + zone,
                _ => throw new ArgumentException(Translation._("The hemisphere: '{0}' is not recognized.", hemisphere))
            };
            return result;
        }
        public static int GetUtmZoneFromSRID(SRIDCode srid) => GetUtmZoneFromSRID((int)srid);
        public static int GetUtmZoneFromSRID(int srid)
        {
            var zone = -1;
            // Only codes 32601 through 32760 are accepted; any other code returns -1.
            if ((srid <= 32600) || (srid > 32760)) return zone;

            // The zone is the last two digits, e.g. 32633 and 32733 both give 33. The hemisphere
            // must come from GetUtmNSFromSRID.
            var fl = Math.Floor((double)srid / 100);
            zone = srid - 100 * (int)fl;
            return zone;
        }

        public static string GetUtmNSFromSRID(SRIDCode srid) => GetUtmNSFromSRID((int)srid);
        public static string GetUtmNSFromSRID(int srid)
        {
            // A code outside the range returns a sentence describing it instead of a letter, so a
            // caller that compares the result with "N" or "S" gets neither.
            if ((srid <= 32600) || (srid > 32760))
                return @"The srid: '" + srid.ToString() + "' is not valid.";

            // Codes below 32700 are northern, e.g. 32633 gives N and 32733 gives S.
            return srid < 32700 ? "N" : "S";
        }
        /// <summary>
        /// Parses the UTM zone and hemisphere letter as provided by the ui
        /// </summary>
        /// <param name="utmZoneNs"></param>
        /// <param name="utmNs"></param>
        /// <returns></returns>
        public static int ParseUtmZoneNs(string utmZoneNs, out string utmNs)
        {
            // utmNs stays null only for null or empty input, which returns zone 0.
            utmNs = null;
            if (string.IsNullOrEmpty(utmZoneNs))
            {
                return 0;
            }

            // Any last character other than n or N is reported as S.
            if (utmZoneNs.EndsWith("N", StringComparison.InvariantCultureIgnoreCase))
            {
                utmNs = "N";
            }
            else
            {
                utmNs = "S";
            }

            // The zone is every character except the last, so "33N" gives 33. A failed parse
            // leaves 0, and text with no letter loses its last digit, e.g. "33" gives 3 and S.
            int.TryParse(utmZoneNs.Substring(0, utmZoneNs.Length - 1), out var result);
            return result;
        }
        #endregion

        #region Verbose unlist code
        #region LLtoUTM+IUTMtoLL code

        /// <summary>
        /// Converts a latitude/longitude to UTM easting and northing.
        /// When no valid zone is given, the zone is taken from the position.
        /// </summary>
        public static void ConvertLlToUtm(double dLat, double dLon, out double utmEasting, out double utmNorthing, int utmZone = -1)
        {
            double dLatRadians = dLat * dCvtDeg2Rad;
            //normalize Lon to range from -180 to 180
            double normLon = dLon + 180 - ((int)((dLon + 180) / 360)) * 360 - 180;
            // normLon comes from shifting by whole turns, e.g. 190 gives 190 + 180 - 360 - 180 =
            // -170.
            double dLonRadians = normLon * dCvtDeg2Rad;

            int iZone = utmZone;
            // A zone outside 1..60, including the default -1, means the zone is taken from the
            // position.
            if (utmZone < 1 || utmZone > 60)
            {
                iZone = IGetUtmZone(dLat, normLon);
            }

            //central meridian of the zone in radians
            double dRadCnrtMerid = (6 * iZone - 183) * dCvtDeg2Rad;

            // e'², derived from e², feeds the C term and the higher-order series terms.
            double eccPrimeSquared = eccSquared / (1 - eccSquared);

            // N is the radius of curvature across the meridian at this latitude, T is tan², C is
            // e'² cos², A is the longitude offset from the central meridian scaled by cos(lat),
            // and M is the meridional arc length from the equator.
            double N = dEquatorialRadius / Math.Sqrt(1 - eccSquared * Math.Sin(dLatRadians) * Math.Sin(dLatRadians));
            double T = Math.Tan(dLatRadians) * Math.Tan(dLatRadians);
            double C = eccPrimeSquared * Math.Cos(dLatRadians) * Math.Cos(dLatRadians);
            double A = Math.Cos(dLatRadians) * (dLonRadians - dRadCnrtMerid);
            double M = dEquatorialRadius * ((1 - eccSquared / 4 - 3 * eccSquared * eccSquared / 64 - 5 * eccSquared * eccSquared * eccSquared / 256) *
            dLatRadians -
            (3 * eccSquared / 8 + 3 * eccSquared * eccSquared / 32
            + 45 * eccSquared * eccSquared * eccSquared / 1024) * Math.Sin(2 * dLatRadians) +
            (15 * eccSquared * eccSquared / 256 + 45 * eccSquared * eccSquared * eccSquared / 1024) * Math.Sin(4 * dLatRadians) -
            (35 * eccSquared * eccSquared * eccSquared / 3072) * Math.Sin(6 * dLatRadians));

            // The 500000 m false easting puts the central meridian at x = 500000, so points west
            // of it still get positive eastings.
            utmEasting = dScaleFactor * N * (A + (1 - T + C) * A * A * A / 6 + (5 - 18 * T + T * T + 72 * C - 58 * eccPrimeSquared) * A * A * A * A * A / 120) + 500000.0;

            // Northing is measured from the equator and scaled by dScaleFactor; it is negative
            // south of the equator until the next step.
            utmNorthing = dScaleFactor * (M + N * Math.Tan(dLatRadians) * ((A * A / 2) + (5 - T + 9 * C + 4 * C * C) * A * A * A * A / 24
            + (61 - 58 * T + T * T + 600 * C - 330 * eccPrimeSquared) * A * A * A * A * A * A / 720));

            // Southern latitudes get the 10,000,000 m false northing so their northings stay
            // positive; the inverse removes it for any hemisphere letter other than N.
            if (dLat < 0) //10,000,000
                utmNorthing = utmNorthing + 10000000;
        }

        /// <summary>
        /// Instance counterpart of the static ConvertLlToUtm that uses the UTMZone and
        /// CentralMeridian set on the object and reports the zone as text such as "32N". Note the
        /// ref order: northing comes before easting.
        /// </summary>
        public int ILatLon2UTM(double dLat, double dLon, ref double UTMNorthing, ref double UTMEasting, ref string sUtmZone)
        {
            double dMeridianDifference;
            double dLatRadians = dLat * dCvtDeg2Rad;
            //normalize Lon to range from -180 to 180
            double normLon = dLon + 180 - ((int)((dLon + 180) / 360)) * 360 - 180;
            //longitude in radians
            dMeridianDifference = normLon * dCvtDeg2Rad;

            //Use it to find the UTM zone and Utm Zone name
            int iZone = -1;
            // Only the exact value -1 selects the zone of the position; any other value, valid or
            // not, is used as given.
            if (UTMZone == -1)
            {
                iZone = IGetUtmZone(dLat, normLon);
            }
            else
            {
                iZone = UTMZone;
            }

            // The letter follows the latitude even when UTMZone is fixed, e.g. zone 32 at latitude
            // -1 gives "32S".
            sUtmZone = iZone.ToString() + sUtmLetterNS(dLat);

            //use the set central meridian, or the one of the zone when none is set
            double CntrMerid;
            // A CentralMeridian set on the object takes precedence over the zone's meridian, so
            // the projection can be centred on any meridian.
            if (CentralMeridian == double.MinValue)
            {
                CntrMerid = DSet_CentralMeridian_from_UtmZone(iZone);
            }
            else
            {
                CntrMerid = CentralMeridian;
            }
            //convert from deg to Rad
            double dRadCnrtMerid = CntrMerid * dCvtDeg2Rad;

            double eccPrimeSquared = eccSquared / (1 - eccSquared);

            double N = dEquatorialRadius / Math.Sqrt(1 - eccSquared * Math.Sin(dLatRadians) * Math.Sin(dLatRadians));
            double T = Math.Tan(dLatRadians) * Math.Tan(dLatRadians);
            double C = eccPrimeSquared * Math.Cos(dLatRadians) * Math.Cos(dLatRadians);
            double A = Math.Cos(dLatRadians) * (dMeridianDifference - dRadCnrtMerid);
            double M = dEquatorialRadius * ((1 - eccSquared / 4 - 3 * eccSquared * eccSquared / 64 - 5 * eccSquared * eccSquared * eccSquared / 256) *
            dLatRadians -
            (3 * eccSquared / 8 + 3 * eccSquared * eccSquared / 32
            + 45 * eccSquared * eccSquared * eccSquared / 1024) * Math.Sin(2 * dLatRadians) +
            (15 * eccSquared * eccSquared / 256 + 45 * eccSquared * eccSquared * eccSquared / 1024) * Math.Sin(4 * dLatRadians) -
            (35 * eccSquared * eccSquared * eccSquared / 3072) * Math.Sin(6 * dLatRadians));

            UTMEasting = dScaleFactor * N * (A + (1 - T + C) * A * A * A / 6 + (5 - 18 * T + T * T + 72 * C - 58 * eccPrimeSquared) * A * A * A * A * A / 120) + 500000.0;

            UTMNorthing = dScaleFactor * (M + N * Math.Tan(dLatRadians) * ((A * A / 2) + (5 - T + 9 * C + 4 * C * C) * A * A * A * A / 24
            + (61 - 58 * T + T * T + 600 * C - 330 * eccPrimeSquared) * A * A * A * A * A * A / 720));

            if (dLat < 0) //10,000,000
                UTMNorthing = UTMNorthing + 10000000;
            // Always returns 0; the results come back only through the ref parameters.
            return 0;
        }

        /// <summary>
        /// Converts UTM coordinates to latitude/longitude, the zone given as number and hemisphere letter
        /// </summary>
        /// <param name="UTMNorthing"></param>
        /// <param name="UTMEasting_X"></param>
        /// <param name="sUTMZoneNs">  e.g. 32N, 60S  </param>
        /// <param name="dLat"></param>
        /// <param name="dLon"></param>
        /// <returns>0</returns>
        public static int IUTM2LatLon(double UTMNorthing, double UTMEasting_X, string sUTMZoneNs, ref double dLat, ref double dLon)
        {
            // Whitespace is rejected before parsing because parseUtmZoneNS reads the last
            // character.
            if (string.IsNullOrWhiteSpace(sUTMZoneNs))
            {
                throw new ArgumentException($@"'{nameof(sUTMZoneNs)}' cannot be null or whitespace.", nameof(sUTMZoneNs));
            }

            try
            {
                // Splits e.g. "60S" into 60 and 'S'; the letter is passed on as a one-character
                // string.
                parseUtmZoneNS(sUTMZoneNs, out int utmZone, out var utmNS);
                var retVal = IUTM2LatLon(UTMNorthing, UTMEasting_X, utmZone, utmNS.ToString(), ref dLat, ref dLon);
                return retVal;
            }
            catch (FormatException e)
            {
                // Only a FormatException from the zone number is handled. It shows a message box,
                // sends telemetry and sets both outputs to NaN, so callers must test the results
                // for NaN.
                var message = @"Failed to convert UTM data to Lat/Lon" + Environment.NewLine +
                              @"current UTM zone : " + sUTMZoneNs;
                System.Windows.MessageBox.Show(message, "Wrong UTM zone");
                Telemetry.TrackException(new FormatException(message + e.Message));
                dLat = double.NaN;
                dLon = double.NaN;
                return 0;
            }

        }

        private static void parseUtmZoneNS(string UTMZoneNS, out int utmZone, out char utmNS)
        {
            // The last character is the hemisphere and the rest is the zone. A one-character input
            // leaves an empty zone part, which makes Convert.ToInt32 throw FormatException; a
            // number too large for int throws OverflowException.
            utmNS = UTMZoneNS[UTMZoneNS.Length - 1];
            var zone = UTMZoneNS.Substring(0, UTMZoneNS.Length - 1);
            utmZone = Convert.ToInt32(zone);
        }

        public static int IUTM2LatLon(double UTMNorthing_y, double UTMEasting, int UTMZone, string UTMNS, ref double dLat, ref double dLon)
        {
            // Only N or n counts as north; every other letter, and null, is handled as southern.
            bool bIsNorth = string.Equals(UTMNS, "N", StringComparison.OrdinalIgnoreCase);
            // Removing the 500000 m false easting turns diffEasting into the signed distance from
            // the central meridian.
            double diffEasting = UTMEasting - 500000;
            double diffNorthing = UTMNorthing_y;

            if (!bIsNorth) //remove the false northing of the southern hemisphere
            {
                diffNorthing -= 10000000;
            }

            //Central Meridian
            // subtracting 180 and adding 3 puts the origin in the middle of the 6 deg band 
            double fLon0 = (((UTMZone - 1) * 6) - 180 + 3);

            double eccPrimeSquared = (eccSquared) / (1 - eccSquared);

            // M is the meridional arc length with the scale factor taken out.
            double M = diffNorthing / dScaleFactor;

            // mu is the rectifying latitude for that arc, the first step toward the footpoint
            // latitude.
            double mu = M / (dEquatorialRadius * (1 - eccSquared / 4 - 3 * eccSquared * eccSquared / 64
                                                  - 5 * eccSquared * eccSquared * eccSquared / 256));

            // eccPrimeSquaredPowed holds (1 - sqrt(1 - e²)) / (1 + sqrt(1 - e²)), the parameter of
            // the footpoint series below.
            double eccPrimeSquaredPowed = (1 - Math.Sqrt(1 - eccSquared)) / (1 + Math.Sqrt(1 - eccSquared));

            // lat1 is the footpoint latitude in radians: the latitude on the central meridian
            // whose arc length equals M.
            double lat1 = mu + (3 * eccPrimeSquaredPowed / 2 - 27 * eccPrimeSquaredPowed * eccPrimeSquaredPowed * eccPrimeSquaredPowed / 32) *
            Math.Sin(2 * mu)
            + (21 * eccPrimeSquaredPowed * eccPrimeSquaredPowed / 16 - 55 * eccPrimeSquaredPowed * eccPrimeSquaredPowed * eccPrimeSquaredPowed
             * eccPrimeSquaredPowed / 32) * Math.Sin(4 * mu)
            + (151 * eccPrimeSquaredPowed * eccPrimeSquaredPowed * eccPrimeSquaredPowed / 96) * Math.Sin(6 * mu);

            // N, T and C are the same terms as in the forward formula, evaluated at lat1.
            double N = dEquatorialRadius / Math.Sqrt(1 - eccSquared * Math.Sin(lat1) * Math.Sin(lat1));
            double T = Math.Tan(lat1) * Math.Tan(lat1);

            double C = eccPrimeSquared * Math.Cos(lat1) * Math.Cos(lat1);
            // R is the radius of curvature along the meridian at lat1.
            double R = dEquatorialRadius * (1 - eccSquared) / Math.Pow(1 - eccSquared * Math.Sin(lat1) * Math.Sin(lat1), 1.5);
            
            // D is the easting offset in units of the scaled radius N; the series below are
            // expansions in powers of D.
            double D = diffEasting / (N * dScaleFactor);
            // Correction from the footpoint latitude to the true latitude, still in radians; the
            // next step converts it to degrees.
            dLat = lat1 - (N * Math.Tan(lat1) / R) *
            (D * D / 2
            - (5 + 3 * T + 10 * C - 4 * C * C - 9 * eccPrimeSquared) * D * D * D * D / 24
            + (61 + 90 * T + 298 * C + 45 * T * T - 252 * eccPrimeSquared - 3 * C * C) * (D * D * D * D * D * D) / 720);

            dLat = (dLat) * dCvtRad2Deg;

            // Longitude offset from the central meridian in radians; dividing by cos(lat1) undoes
            // the cos(lat) factor of the forward formula.
            dLon = (D - (1 + 2 * T + C) * D * D * D / 6 + (5 - 2 * C + 28 * T - 3 * C * C + 8 * eccPrimeSquared + 24 * T * T)
            * D * D * D * D * D / 120) / Math.Cos(lat1);

            // Adding fLon0, the zone's central meridian, gives an absolute longitude in degrees.
            dLon = fLon0 + ((dLon) * dCvtRad2Deg);
            return 0;
        }

        /// <summary>
        /// Gets the Utm zone of a position
        /// </summary>
        /// <param name="dLat"></param>
        /// <param name="dLon"></param>
        /// <returns>Returns the Utm zone combined with N or S</returns>
        public static string SSetUtmZone(double dLat, double dLon)
        {
            string sZone = string.Empty;
            // E.g. latitude 48 and longitude 10 give zone 32 and "32N"; latitude 0 counts as N.
            int iZone = IGetUtmZone(dLat, dLon);
            sZone = Convert.ToString(iZone) + (dLat < 0 ? "S" : "N");

            return sZone;
        }
        #endregion

        #region Common Functions
        //The longitude of the central meridian of a UTM zone n is 6 * n - 183.
        public static bool BSet_CentralMeridian(double dLon, ref double dpCentralMeridian)
        {
            int iUtmZone = 0;
            // The zone found here is thrown away; only the meridian is returned, and the method
            // always reports true.
            BSet_CentralMeridian_and_UtmZone(dLon, ref dpCentralMeridian, ref iUtmZone);
            return true;
        }

        public static bool BSet_CentralMeridian_and_UtmZone(double dLongitude, ref double dCentralMeridian, ref int ipUtmZone)
        {
            // Latitude 0 is passed, so the Norway and Svalbard exceptions of IGetUtmZone never
            // apply; zone and meridian depend on longitude alone.
            ipUtmZone = IGetUtmZone(0, dLongitude);
            dCentralMeridian = DSet_CentralMeridian_from_UtmZone(ipUtmZone);
            return true;
        }

        /// <summary>
        /// Returns 6n - 183 degrees, e.g. zone 1 gives -177 and zone 60 gives 177.
        /// </summary>
        public static double DSet_CentralMeridian_from_UtmZone(int iZoneNum)
        {
            //conversion east = (183 - (6 * iZoneNum))* -1
            return (183 - (6 * iZoneNum)) * -1;
        }

        /// <summary>
        /// UTMZone calculated from dLat and dLon
        /// </summary>
        /// <param name="dLat">Latitude</param>
        /// <param name="dLon">Longitude</param>
        /// <returns></returns>
        public static int IGetUtmZone(double dLat, double dLon)
        {
            //longitude out of range
            if ((dLon < -180.0) || (dLon > 180.0))
            {
                // A longitude outside -180..180 gives zone 0, which IsUtmZone rejects.
                return 0;
            }
            else
            {
                //Basic zone maths
                int iUtmZone = (int)((180.0f + dLon) / 6.0f + 1);

                // Special zone for southern Norway
                if (dLat >= 56.0 && dLat < 64.0 && dLon >= 3.0 && dLon < 12.0)
                {
                    // The basic zone is (180 + lon) / 6 + 1 truncated, e.g. lon 10 gives 32.67 and
                    // so 32. At lat 60, lon 5 that formula gives 31, but the zone is widened to
                    // 32.
                    iUtmZone = 32;
                }
                // Special zones for Svalbard
                else if (dLat >= 72.0 && dLat < 84.0)
                {
                    // From latitude 72 the zones 32, 34 and 36 are absorbed by their neighbours,
                    // e.g. lat 78, lon 8 gives 31 instead of 32, and lon 30 gives 35 instead of
                    // 36.
                    if (dLon >= 0.0 && dLon < 9.0)
                        iUtmZone = 31;
                    else if (dLon >= 9.0 && dLon < 21.0)
                        iUtmZone = 33;
                    else if (dLon >= 21.0 && dLon < 33.0)
                        iUtmZone = 35;
                    else if (dLon >= 33.0 && dLon < 42.0)
                        iUtmZone = 37;
                }

                return iUtmZone;
            }
        }
        #endregion
        #endregion
        /// <summary>
        /// True for the 60 standard zones; the 0 from IGetUtmZone and the -1 not-set marker both
        /// fail.
        /// </summary>
        public static bool IsUtmZone(int utmZone) => utmZone >=1 && utmZone <= 60;

    }

    /// <summary>
    /// Adds no members; it exposes the same helpers and properties under another name.
    /// </summary>
    public class CoordinateConversion: CoordsConvert
    {
             

    }
}
