using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using DotSpatial.Projections;
using ImportExportLib.DotSpatial;
using ImportExportLib.Helpers;
using NGettext.Wpf;
using Telemetry = CommonLib.Telemetry;

namespace ImportExportLib.Models
{
    public class UTMManager: INotifyPropertyChanged
    {
        /// <summary>
        /// Degrees per radian, applied to the radian latitude and longitude that UTM2LatLon
        /// computes.
        /// </summary>
        private readonly double _dCvtRad2Deg = 57.29577951308232; // 180.0d/CommonStr.dDoublePi;
        /// <summary>
        /// Eccentricity squared, radius and scale factor feed both the forward and the inverse
        /// formulas, so changing one changes both directions together.
        /// </summary>
        readonly double _eccSquared = 0.00669438;
        readonly double _dEquatorialRadius = 6378137;
        readonly double _dScaleFactor = 0.9996;

        public static UTMManager I { get; } = new UTMManager();
        public UTMManager()
        {}

        /// <summary>
        /// Events raised here reach no handler, since none can be attached before construction
        /// ends.
        /// </summary>
        public UTMManager(int utmZone, string utmNS):
            this()
        {
            SetUtmZone(utmZone, utmNS);
        }

        public delegate void UTMZoneChangedEvent(byte zone, string NS);

        public event UTMZoneChangedEvent UTMZoneChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The default 0 means no zone yet; IsUtmZone rejects it.
        /// </summary>
        private byte _utmZone;
        public byte UTMZone
        {
            get => _utmZone;
            private set
            {
                if (_utmZone == value) return;

                _utmZone = value;
                OnPropertyChanged(nameof(UTMZone));
            }
        }

        private string _utmNS;
        public string UTMNS
        {
            get => _utmNS;
            private set
            {
                // The comparison is ordinal, so "n" replacing "N" raises PropertyChanged even
                // though SetUtmZone's own check ignores case.
                if (string.Equals(_utmNS, value, StringComparison.Ordinal)) return;

                _utmNS = value;
                OnPropertyChanged(nameof(UTMNS));
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// True only for a zone in 1..60 together with a hemisphere letter of N or S in either
        /// case.
        /// </summary>
        public bool IsUTMZoneSet()
        {
            return IsUtmZone(UTMZone) &&
                (UTMNS.ToUpperInvariant() == "N" || UTMNS.ToUpperInvariant() == "S");
        }

        /// <summary>
        /// The int is cast to byte in the default unchecked context, so only its low 8 bits
        /// survive; the SetUTMZoneIfRequired paths pass only zones already checked to be 1..60.
        /// </summary>
        public void SetUtmZone(int zone, string ns)
        {
            // Computed before the assignments because the setters change UTMZone and UTMNS; the
            // letter test ignores case and treats two nulls as equal. The event then fires once,
            // after both values are set, so handlers see a consistent pair.
            var triggerEvent = UTMZone != zone || UTMNS?.ToLower() != ns?.ToLower();
            UTMZone = (byte)zone;
            UTMNS = ns;
            if (triggerEvent)
            {
                UTMZoneChanged?.Invoke(UTMZone, UTMNS);
            }
        }

            /// <summary>
            /// Once a zone is set this never changes it and ignores ns; it only reports whether the
            /// zones differ by 0 or 1. For example, with current zone 32, zone 33 gives true and
            /// zone 34 gives false.
            /// </summary>
            public bool SetUTMZoneIfRequired(int zone, string ns)
            {
            if (!IsUtmZone(zone))
            {
                Telemetry.Warn("Tried to set an invalid UTM zone");
                return false;
            }

            if (!IsUTMZoneSet())
            {
                SetUtmZone(zone, ns);
                return true;
            }

            return Math.Abs(UTMZone - zone) < 2;
        }

        /// <summary>
        /// A NaN or infinite coordinate returns true without touching the zone.
        /// </summary>
        public bool SetUTMZoneIfRequired(double lat_Y, double lon_X)
        {
            if (double.IsNaN(lat_Y) || double.IsNaN(lon_X) ||
                double.IsInfinity(lat_Y) || double.IsInfinity(lon_X))
            {
                return true;
            }

            const double width = 360; 
            var position = lon_X + 180; 
            // Wraps longitudes above 180 by whole turns: 190 gives position 370, (int)(370/360) =
            // 1, so 370 - 360 - 180 = -170. The int cast truncates toward zero, so -190 stays
            // -190, GetUtmZone returns 0, and the call warns and returns false.
            var normalisedLongitude = (lon_X + 180) - (int)(position / width) * width - 180;

            var zone = GetUtmZone(lat_Y, normalisedLongitude);
            return SetUTMZoneIfRequired(zone, GetUtmNS(lat_Y, lon_X));
        }

        public bool SetUTMZoneIfRequired(Point pointLatLon)
        {
            return SetUTMZoneIfRequired(pointLatLon.Y, pointLatLon.X);
        }

        /// <summary>
        /// Point.X is passed as the longitude and Point.Y as the latitude, matching the parameter
        /// order of the next overload.
        /// </summary>
        public bool SetUTMZoneIfRequired(Point point, ProjectionInfo existingProjection)
        {
            return SetUTMZoneIfRequired(point.X, point.Y, existingProjection);
        }

        /// <summary>
        /// A UTM projection with a known zone supplies the zone and hemisphere directly. Any other
        /// projection, including UTM without a zone, has the point reprojected to
        /// latitude/longitude and judged from that.
        /// </summary>
        public bool SetUTMZoneIfRequired(double lon_X, double lat_Y, ProjectionInfo existingProjection)
        {
            if (existingProjection.IsUtm())
            {
                if (existingProjection.Zone != null)
                {
                    return SetUTMZoneIfRequired(existingProjection.Zone.Value,
                        existingProjection.IsSouth ? "S" : "N");
                }
            }

            var reprojectedPoint = DotSpatialHelpers.Reproject(lon_X, lat_Y, existingProjection,
                ProjectionHelpers.GetLLProjection());
            return SetUTMZoneIfRequired(reprojectedPoint.Y, reprojectedPoint.X);
        }

        public bool SetUTMZoneIfRequired(IEnumerable<Point> llPoints)
        {
            // An empty sequence returns true without change; otherwise the zone comes from the
            // mean X (longitude) and mean Y (latitude).
            if (llPoints != null && !llPoints.Any()) return true;
            var x = llPoints.Average(p => p.X);
            var y = llPoints.Average(p => p.Y);

            return SetUTMZoneIfRequired(y, x);
        }

        public bool SetUTMZoneIfRequired(params Point[] llPoints)
        {
            // Same rule as the sequence overload, for loose points or an array.
            if (llPoints != null && !llPoints.Any()) return true;
            var x = llPoints.Average(p => p.X);
            var y = llPoints.Average(p => p.Y);

            return SetUTMZoneIfRequired(y, x);
        }

        public bool SetUTMZoneIfRequired(IEnumerable<XYZPoint> llPoints)
        {
            // Same rule for XYZPoint, ignoring Z.
            if (llPoints != null && !llPoints.Any()) return true;
            var x = llPoints.Average(p => p.X);
            var y = llPoints.Average(p => p.Y);

            return SetUTMZoneIfRequired(y, x);
        }

        public bool SetUTMZoneIfRequired(Rect llExtent)
        {
            // The mean of the four corners is the centre of the extent.
            return SetUTMZoneIfRequired(llExtent.TopLeft, llExtent.TopRight, llExtent.BottomLeft, llExtent.BottomRight);
        }

        public bool SetUTMZoneIfRequired(string UTMZoneNS)
        {
            // The last character is the hemisphere and the rest is the zone: "32N" gives "N" and
            // 32. Convert.ToByte throws on text that is not a number from 0 to 255.
            var ns = UTMZoneNS[UTMZoneNS.Length - 1].ToString();
            var zone = Convert.ToByte(UTMZoneNS.Substring(0, UTMZoneNS.Length - 1));
            return SetUTMZoneIfRequired(zone, ns);
        }

        public Point LatLon2UTM(double dLat, double dLon)
        {
            // Forward transverse Mercator series: the point is projected about the current zone's
            // central meridian even when it lies in another zone.
            double k0 = _dScaleFactor;

            double a = _dEquatorialRadius;           //equatorial radius, meters.  WGS84
            double drad = 0.017453292519943295;                  //radians per degree. pi/180. Angle conversion

            double e_2 = _eccSquared;                   //eccentricity squared

            double phi = dLat * drad;    //convert latitude to radians

            // Longitude is wrapped the same way as in SetUTMZoneIfRequired(double, double).
            double lng = (dLon + 180.0 - (int)((dLon + 180.0) / 360.0) * 360 - 180.0) * drad;      //calculated longitude 
            // The zone must be settled before LonOrigin is computed. A point whose zone is picked
            // here also fixes the hemisphere letter for all later calls.
            if (UTMZone == 0)
            {
                SetUTMZoneIfRequired(dLat, dLon);
            }
            // Central meridian is 6 * zone - 183 degrees: zone 32 gives 9 degrees.
            var LonOrigin = (183.0 - 6.0 * UTMZone) * -1.0 * drad;


            // ep2 is the second eccentricity squared, nu2 the radius of curvature in the prime
            // vertical, t2 is tan squared of the latitude, and aa is the longitude offset scaled
            // by cos(phi).
            double ep2 = (e_2) / (1.0 - e_2);
            double nu2 = (a) / Math.Sqrt(1.0 - e_2 * Math.Sin(phi) * Math.Sin(phi));
            double t2 = Math.Tan(phi) * Math.Tan(phi);
            double l = ep2 * Math.Cos(phi) * Math.Cos(phi);
            double aa = Math.Cos(phi) * (lng - LonOrigin);

            // Meridional arc length from the equator to phi, in metres.
            var M = (a * ((1 - e_2 / 4 - 3 * e_2 * e_2 / 64 - 5 * e_2 * e_2 * e_2 / 256) * phi
                          - (3 * e_2 / 8 + 3 * e_2 * e_2 / 32 + 45 * e_2 * e_2 * e_2 / 1024) *
                          Math.Sin(2 * phi)
                          +
                          (15 * e_2 * e_2 / 256 + 45 * e_2 * e_2 * e_2 / 1024) * Math.Sin(4 * phi)
                          - (35 * e_2 * e_2 * e_2 / 3072) * Math.Sin(6 * phi)));

            // The 500000 m false easting puts the central meridian at easting 500000.
            double easting = (k0 * nu2 * (aa + (1 - t2 + l) * aa * aa * aa / 6.0
                                          + (5 - 18 * t2 + t2 * t2 + 72 * l - 58 * ep2) * aa * aa * aa * aa * aa /
                                          120.0))
                + 500000;

            double northing = (k0 * (M + nu2 * Math.Tan(phi) *
                                     (aa * aa / 2.0 + (5 - t2 + 9 * l + 4 * l * l) * aa * aa * aa * aa / 24.0
                                      + (61 - 58 * t2 + t2 * t2 + 600 * l - 330 * ep2) * aa * aa * aa * aa * aa *
                                      aa / 720.0)));

            // With no hemisphere letter set, the sign of the latitude decides; otherwise any
            // letter other than N or n counts as south and gets the false northing.
            if (UTMNS == null ? dLat < 0 : UTMNS != "N" && UTMNS != "n")
                northing += 10000000; //10000000 meter offset for southern hemisphere

            return new Point(easting, northing);
        }

        public IEnumerable<Point> ConvertLlToUtm(params Point[] points)
        {
            // Select is deferred, so each point is converted when enumerated, with the zone
            // current at that moment.
            return points.Select(p => ConvertLlToUtm(p));
        }

        public Point LatLon2UTM(Point llPoint)
        {
            return LatLon2UTM(llPoint.Y, llPoint.X);
        }
        public Point ConvertLlToUtm(Point llPoint)
        {
            return LatLon2UTM(llPoint.Y, llPoint.X);
        }

        /// <summary>
        /// Z and HasZ are kept; unlike the ConvertLlToUtm sequence overload for XYZPoint, Tag is
        /// not copied.
        /// </summary>
        public XYZPoint LatLon2UTM(XYZPoint llPoint)
        {
            var p = new XYZPoint(ConvertLlToUtm(llPoint.Y, llPoint.X),
                llPoint.Z) {HasZ = llPoint.HasZ};
            return p;
        }
        public XYZPoint ConvertLlToUtm(XYZPoint llPoint)
        {
            var p = new XYZPoint(ConvertLlToUtm(llPoint.Y, llPoint.X),
                llPoint.Z) {HasZ = llPoint.HasZ};
            return p;
        }

        public Point ConvertLlToUtm(double lat_Y, double lon_X)
        {
            return LatLon2UTM(lat_Y, lon_X);
        }

        public IEnumerable<Point> ConvertLlToUtm(IEnumerable<Point> points)
        {
            return points.Select(p => ConvertLlToUtm(p));
        }

        public IEnumerable<XYZPoint> ConvertLlToUtm(IEnumerable<XYZPoint> points)
        {
            // Tag is carried over here in addition to Z and HasZ.
            return points.Select(p =>
            {
                var xyzPoint = new XYZPoint(ConvertLlToUtm(p.Y, p.X),
                    p.Z) {HasZ = p.HasZ, Tag = p.Tag};
                return xyzPoint;
            });
        }

        public IEnumerable<Point> LatLon2UTM(params Point[] points)
        {
            return points.Select(p => ConvertLlToUtm(p));
        }

        public IEnumerable<Point> LatLon2UTM(IEnumerable<Point> points)
        {
            return points.Select(p => ConvertLlToUtm(p));
        }

        public IEnumerable<XYZPoint> LatLon2UTM(IEnumerable<XYZPoint> points)
        {
            return points.Select(p =>
            {
                var xyzPoint = new XYZPoint(ConvertLlToUtm(p.Y, p.X),
                    p.Z) {HasZ = p.HasZ};
                return xyzPoint;
            });
        }

        /// <summary>
        /// Each corner is optionally rotated about rotationPoint, with
        /// SphericalCoordCalcs.HaversineRotatePointAroundPoint, before projection. The result is
        /// the axis-aligned box around the four projected corners.
        /// </summary>
        internal Rect ConvertLlToUtm(Rect rectLatLon, Point? rotationPoint = null, double rotation = 0)
        {
            Point Conv(Point LLUnrotated)
            {
                Point LLRotated;
                // Rotation is skipped when there is no pivot or the angle is exactly 0.
                if (rotationPoint != null && rotation != 0)
                {
                    LLRotated = SphericalCoordCalcs.HaversineRotatePointAroundPoint(LLUnrotated, rotationPoint.Value, rotation);
                }
                else
                {
                    LLRotated = LLUnrotated;
                }

                var p = ConvertLlToUtm(LLRotated);
                return p;
            }

            var bL = Conv(rectLatLon.BottomLeft);
            var bR = Conv(rectLatLon.BottomRight);
            var tL = Conv(rectLatLon.TopLeft);
            var tR = Conv(rectLatLon.TopRight);

            var points = new[] {bL, bR, tL, tR};
            var left = points.Min(p => p.X);
            var right = points.Max(p => p.X);
            // Top takes the smallest northing, so the returned Rect's Top edge is its southern
            // edge.
            var top = points.Min(p => p.Y);
            var bottom = points.Max(p => p.Y);

            var rect = new Rect(left, top, right - left, bottom - top);
            return rect;
        }

        /// <summary>
        /// Inverse series. It needs a valid zone and a non-null letter, and it returns X as
        /// longitude and Y as latitude, the order that the Point overloads of LatLon2UTM read back.
        /// </summary>
        public Point UTM2LatLon(double UTMNorthing_Y, double UTMEasting_X)
        {
            if (!IsUtmZone(UTMZone) || UTMNS == null)
            {
                throw new ArgumentException("UTM Zone or NS isn't set yet");
            }

            // Any letter other than N or n is treated as south, which removes the 10000000 m false
            // northing.
            var hemisphereIsNorth = UTMNS == "N" || UTMNS == "n";
            var x = UTMEasting_X - 500000.0;
            var y = UTMNorthing_Y;

            if (!hemisphereIsNorth)
                y -= 10000000.0;

            // Zone 32 gives (31 * 6) - 180 + 3 = 9 degrees, matching LatLon2UTM's central
            // meridian.
            var LongOrigin = (UTMZone - 1) * 6 - 180 + 3;  // +3 puts origin in middle of zone

            var ecc_squared = _eccSquared / (1 - _eccSquared);

            // Despite its name, this is an angle in radians: the arc length divided by the scale
            // factor and by the ellipsoid's mean meridian radius.
            var ArcLength = y / _dScaleFactor / (_dEquatorialRadius * (1 - _eccSquared / 4 - 3 * _eccSquared * _eccSquared / 64 - 5 * _eccSquared * _eccSquared * _eccSquared / 256));


            var IfCoeff = (1 - Math.Sqrt(1 - _eccSquared)) / (1 + Math.Sqrt(1 - _eccSquared));

            // Footpoint latitude, the latitude on the central meridian whose arc length equals the
            // northing.
            double phi = ArcLength + (3.0 * IfCoeff / 2 - 27.0 * IfCoeff * IfCoeff * IfCoeff / 32.0) * Math.Sin(2.0 * ArcLength)
                         + (21.0 * IfCoeff * IfCoeff / 16.0 - 55.0 * IfCoeff * IfCoeff * IfCoeff * IfCoeff / 32.0) * Math.Sin(4.0 * ArcLength)
                         + (151.0 * IfCoeff * IfCoeff * IfCoeff / 96.0) * Math.Sin(6 * ArcLength);

            var sinSqphi1 = Math.Sin(phi) * Math.Sin(phi);
            var Nh = _dEquatorialRadius / Math.Sqrt(1.0 - _eccSquared * sinSqphi1);

            var Th = Math.Tan(phi) * Math.Tan(phi);
            var Ch = ecc_squared * Math.Cos(phi) * Math.Cos(phi);
            var RCh = (_dEquatorialRadius * (1 - _eccSquared)) / Math.Pow(1 - _eccSquared * sinSqphi1, 1.5);

            // Dh is the easting offset measured in units of the radius of curvature, the variable
            // of the series below.
            var Dh = x / (Nh * _dScaleFactor);
            var lat = phi - (Nh * Math.Tan(phi) / RCh) * (Dh * Dh / 2
                                                          - (5 + 3 * Th + 10 * Ch - 4 * Ch * Ch - 9 * ecc_squared) * Dh * Dh * Dh * Dh / 24
                                                          + (61 + 90 * Th + 298 * Ch + 45 * Th * Th - 252 * ecc_squared - 3 * Ch * Ch) * Dh * Dh * Dh * Dh * Dh * Dh / 720);

            lat *= _dCvtRad2Deg;

            var lon = (Dh - (1 + 2 * Th + Ch) * Dh * Dh * Dh / 6 + (5 - 2 * Ch + 28 * Th - 3 * Ch * Ch + 8 * ecc_squared + 24 * Th * Th)
                       * Dh * Dh * Dh * Dh * Dh / 120) / Math.Cos(phi);
            lon = LongOrigin + lon * _dCvtRad2Deg;

            return new Point(lon, lat);
        }

        /// <summary>
        /// Uses DotSpatial reprojection into the projection for the current zone rather than the
        /// series formulas, and never picks a zone itself. Results are rounded to 0.0001 m, and Z
        /// only when HasZ is set.
        /// </summary>
        public XYZPoint Convert2Utm(XYZPoint point, ProjectionInfo startProjection)
        {
            if (!UTMManager.IsUtmZone(UTMZone) || UTMNS == null)
            {
                throw new ArgumentException("UTM Zone or NS isn't set yet");
            }

            var utmProj = ProjectionHelpers.GetProjection(UTMZone, UTMNS);
            var point2 = DotSpatialHelpers.Reproject(point, startProjection, utmProj);
            point2.X = point2.X.RoundToNearest(0.0001);
            point2.Y = point2.Y.RoundToNearest(0.0001);
            if (point2.HasZ)
            {
                point2.Z = point2.Z.RoundToNearest(0.0001);
            }
            return point2;
        }

        public List<XYZPoint> Convert2Utm(IEnumerable<XYZPoint> points, ProjectionInfo startProjection)
        {
            if (!UTMManager.IsUtmZone(UTMZone) || UTMNS == null)
            {
                throw new ArgumentException("UTM Zone or NS isn't set yet");
            }

            var utmProj = ProjectionHelpers.GetProjection(UTMZone, UTMNS);
            var points2 = DotSpatialHelpers.Reproject(points, startProjection, utmProj);
            // ToList fixes one set of point objects, so the rounding written in the loop is what
            // the caller receives, even if Reproject builds its result lazily.
            var points2List = points2.ToList();
            foreach (var point in points2List)
            {
                point.X = point.X.RoundToNearest(0.0001);
                point.Y = point.Y.RoundToNearest(0.0001);
                if (point.HasZ)
                {
                    point.Z = point.Z.RoundToNearest(0.0001);
                }
            }

            return points2List;
        }

        public Point ConvertUtmToLl(Point utmPoint)
        {
            // The argument order is swapped because UTM2LatLon takes the northing first.
            return UTM2LatLon(utmPoint.Y, utmPoint.X);
        }

        public Point ConvertUtmToLl(XYZPoint utmPoint)
        {
            return UTM2LatLon(utmPoint.Y, utmPoint.X);
        }
        public XYZPoint ConvertUtmToLl_Z(XYZPoint utmPoint)
        {
            // Z is kept but HasZ is not copied.
            return new XYZPoint(UTM2LatLon(utmPoint.Y, utmPoint.X), utmPoint.Z);
        }

        /// <summary>
        /// Takes the easting first, unlike UTM2LatLon.
        /// </summary>
        public Point ConvertUtmToLl(double UTMEasting_X, double UTMNorthing_Y)
        {
            return UTM2LatLon(UTMNorthing_Y, UTMEasting_X);
        }

        /// <summary>
        /// Converts eagerly into a list, unlike the deferred LatLon2UTM sequence overloads.
        /// </summary>
        public List<Point> ConvertUtmToLl(IEnumerable<Point> array)
        {
            if (array == null)
                throw new ArgumentNullException(nameof(array));

            var ret = new List<Point>();
            foreach (var p in array)
            {
                ret.Add(ConvertUtmToLl(p));
            }
            return ret;
        }

        /// <summary>
        /// Returns 0 for a longitude outside -180..180. Longitude 180 yields 61, which IsUtmZone
        /// rejects.
        /// </summary>
        public static byte GetUtmZone(double lat_Y, double lon_X)
        {
            if (lon_X < -180.0 || lon_X > 180.0)
            {
                return 0;
            }

            // Truncation picks the band: longitude 9 gives 189 / 6 + 1 = 32.5, so zone 32.
            byte Zone = (byte)((180.0 + lon_X) / 6.0 + 1);

            // Special zone for Norway 
            if ((lat_Y >= 56.0) && (lat_Y < 64.0))
            {
                if ((lon_X >= 3.0) && (lon_X < 12.0))
                {
                    Zone = 32;
                }
            }
            // Special zones for Svalbard 
            else if ((lat_Y >= 72.0) && (lat_Y < 84.0))
            {
                if ((lon_X >= 0.0) && (lon_X < 9.0))
                {
                    Zone = 31;
                }
                else if ((lon_X >= 9.0) && (lon_X < 21.0))
                {
                    Zone = 33;
                }
                else if ((lon_X >= 21.0) && (lon_X < 33.0))
                {
                    Zone = 35;
                }
                else if ((lon_X >= 33.0) && (lon_X < 42.0))
                {
                    Zone = 37;
                }
            }
            return Zone;
        }
 

        public byte GetUtmZoneDiff(double lat_Y, double lon_X)
        {
            // Returns 255 while no zone is set. When the point's longitude is out of range, its
            // zone is 0, so the result equals the current zone.
            return IsUtmZone(UTMZone) ? (byte)Math.Abs(UTMZone - GetUtmZone(lat_Y, lon_X)) : byte.MaxValue;
        }

        public static string GetUtmNS(double dLat, double longitude = 0.0)
        {
            // Longitude is ignored; latitude 0 counts as north.
            return dLat >= 0.0 ? "N" : "S";
        }

        public string GetUtmNS(Point llPoint)
        {
            return GetUtmNS(llPoint.Y);
        }

        /// <summary>
        /// Latitude band letter, in 8 degree bands from C at -80 up to X, which covers 72 to 84.
        /// Any other latitude yields Z.
        /// </summary>
        string UtmLetterActual(double Lat)
        {
            char Letter = 'Z';
            if ((84 >= Lat) && (Lat >= 72))
                Letter = 'X';
            else if ((72 > Lat) && (Lat >= 64))
                Letter = 'W';
            else if ((64 > Lat) && (Lat >= 56))
                Letter = 'V';
            else if ((56 > Lat) && (Lat >= 48))
                Letter = 'U';
            else if ((48 > Lat) && (Lat >= 40))
                Letter = 'T';
            else if ((40 > Lat) && (Lat >= 32))
                Letter = 'S';
            else if ((32 > Lat) && (Lat >= 24))
                Letter = 'R';
            else if ((24 > Lat) && (Lat >= 16))
                Letter = 'Q';
            else if ((16 > Lat) && (Lat >= 8))
                Letter = 'P';
            else if ((8 > Lat) && (Lat >= 0))
                Letter = 'N';
            else if ((0 > Lat) && (Lat >= -8))
                Letter = 'M';
            else if ((-8 > Lat) && (Lat >= -16))
                Letter = 'L';
            else if ((-16 > Lat) && (Lat >= -24))
                Letter = 'K';
            else if ((-24 > Lat) && (Lat >= -32))
                Letter = 'J';
            else if ((-32 > Lat) && (Lat >= -40))
                Letter = 'H';
            else if ((-40 > Lat) && (Lat >= -48))
                Letter = 'G';
            else if ((-48 > Lat) && (Lat >= -56))
                Letter = 'F';
            else if ((-56 > Lat) && (Lat >= -64))
                Letter = 'E';
            else if ((-64 > Lat) && (Lat >= -72))
                Letter = 'D';
            else if ((-72 > Lat) && (Lat >= -80))
                Letter = 'C';

            return Letter.ToString();
        }



        /// <summary>
        /// Builds the WGS84 UTM EPSG code: zone 33 gives 32633 for N and 32733 for S. Only
        /// uppercase N or S is accepted, and the zone is not range-checked.
        /// </summary>
        public int GetWGS84UtmSRID(int zone, string hemisphere)
        {
            int srid;
            if (hemisphere?.CompareTo("N") == 0)
            {
                srid = 32600 + zone;
            }
            else if (hemisphere?.CompareTo("S") == 0)
            {
                srid = 32700 + zone;
            }
            else
            {
                throw new ArgumentException(Translation._("The hemisphere: '{0}' is not recognized.", hemisphere));
            }
            return srid;
        }

        public static int GetUtmZoneFromSRID(SRIDCode srid)
        {
            return GetUtmZoneFromSRID((int) srid);
        }

        /// <summary>
        /// Returns -1 when the code cannot be read. For example, 32733 / 100.0 truncates to 327, so
        /// the zone is 33.
        /// </summary>
        public static int GetUtmZoneFromSRID(int srid)
        {
            int zone;
            if (srid > 32600 && srid <= 32760)
            {
                if ((int) (srid/ 100.0) == 327)
                {
                   zone = srid - 32700;
                }
                else if ((int) (srid/ 100.0) == 326)
                {
                    zone = srid - 32600;
                }
                else
                {
                    zone = -1;
                }
            }
            else
            {
                zone = -1;
            }
            return zone;
        }

        public static string GetUtmNSFromSRID(SRIDCode srid)
        {
            return GetUtmNSFromSRID((int) srid);
        }

        /// <summary>
        /// Throws instead of returning a sentinel. srid / 100 uses integer division, which gives
        /// the same band as the double cast used in the other branch.
        /// </summary>
        public static string GetUtmNSFromSRID(int srid)
        {
            string hemisphere;
            if (srid > 32600 && srid <= 32760)
            {
                if ((int) (srid/ 100.0) == 327)
                {
                    hemisphere = "S";
                }
                else
                {
                    hemisphere = srid / 100 == 326 ? "N" : throw new ArgumentException($"The srid: '{srid}' is not valid.");
                }
            }
            else
            {
                throw new ArgumentException($"The srid: '{srid}' is not valid.");
            }
            return hemisphere;
        }

        public static bool IsUtmZone(int utmZone)
        {
            return utmZone >= 1 && utmZone <= 60;
        }
    }
}
