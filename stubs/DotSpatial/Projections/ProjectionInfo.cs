// Stand-in for DotSpatial.Projections (not served): a coordinate system read from a proj4 string,
// an EPSG code or a shapefile's .prj text; the transformations themselves hand on to ProjNET.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DotSpatial.Projections.Transforms;
using ProjNet.CoordinateSystems;

namespace DotSpatial.Projections
{
    public class ProjectionInfo
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // the mathematics of the system, in proj4 terms; fixed once the system is made
        internal string Proj;
        internal readonly Dictionary<string, double> Parameters = new Dictionary<string, double>();
        internal double[] ToWgs84;
        internal string DatumKey;
        private CoordinateSystem _coordinateSystem;
        private string _key;

        private ProjectionInfo()
        {
        }

        public string Name { get; set; }

        public GeographicInfo GeographicInfo { get; set; }

        public LinearUnit Unit { get; set; }

        public ITransform Transform { get; private set; }

        public int? Zone { get; private set; }

        public bool IsSouth { get; private set; }

        public static ProjectionInfo FromProj4String(string proj4String)
        {
            if (string.IsNullOrWhiteSpace(proj4String))
            {
                throw new ArgumentException("The proj4 string is empty.", nameof(proj4String));
            }

            var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var token in proj4String.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = token.TrimStart('+');
                var eq = t.IndexOf('=');
                if (eq < 0)
                {
                    args[t] = null;
                }
                else
                {
                    args[t.Substring(0, eq)] = t.Substring(eq + 1);
                }
            }

            if (!args.TryGetValue("proj", out var proj) || string.IsNullOrEmpty(proj))
            {
                throw new ArgumentException("The proj4 string has no +proj: '" + proj4String + "'", nameof(proj4String));
            }

            var info = new ProjectionInfo();
            proj = proj.ToLowerInvariant();
            if (proj == "latlong" || proj == "lonlat" || proj == "latlon")
            {
                proj = "longlat";
            }
            if (proj != "longlat" && !TransformNames.ContainsKey(proj))
            {
                throw new NotSupportedException("The projection '+proj=" + proj + "' is not supported by this stand-in of DotSpatial; supported: longlat, " + string.Join(", ", TransformNames.Keys) + ".");
            }
            info.Proj = proj;

            foreach (var name in new[] { "lat_0", "lon_0", "lat_1", "lat_2", "lat_ts", "x_0", "y_0" })
            {
                if (args.TryGetValue(name, out var value) && value != null)
                {
                    info.Parameters[name] = ParseNumber(value);
                }
            }
            if ((args.TryGetValue("k_0", out var k) || args.TryGetValue("k", out k)) && k != null)
            {
                info.Parameters["k_0"] = ParseNumber(k);
            }

            if (proj == "utm")
            {
                if (!args.TryGetValue("zone", out var zone) || !int.TryParse(zone, NumberStyles.Integer, Inv, out var z) || z < 1 || z > 60)
                {
                    throw new ArgumentException("A UTM proj4 string needs +zone=1..60: '" + proj4String + "'", nameof(proj4String));
                }
                info.Zone = z;
                info.IsSouth = args.ContainsKey("south");
            }

            // datum and ellipsoid
            double a = 0, rf = 0;
            string ellps = null;
            if (args.TryGetValue("datum", out var datum) && datum != null)
            {
                if (!Datums.TryGetValue(datum, out var d))
                {
                    throw new NotSupportedException("The datum '+datum=" + datum + "' is not supported by this stand-in of DotSpatial; supported: " + string.Join(", ", Datums.Keys) + ".");
                }
                info.DatumKey = Datums.Keys.First(key => string.Equals(key, datum, StringComparison.OrdinalIgnoreCase));
                ellps = d.Ellipsoid;
                info.ToWgs84 = d.ToWgs84;
            }
            if (args.TryGetValue("ellps", out var e) && e != null)
            {
                ellps = e;
            }
            if (ellps != null)
            {
                var known = Ellipsoids.FirstOrDefault(x => string.Equals(x.Key, ellps, StringComparison.OrdinalIgnoreCase));
                if (known.Key == null)
                {
                    throw new NotSupportedException("The ellipsoid '+ellps=" + ellps + "' is not supported by this stand-in of DotSpatial.");
                }
                a = known.A;
                rf = known.Rf;
            }
            if (args.TryGetValue("a", out var av) && av != null)
            {
                a = ParseNumber(av);
                if (args.TryGetValue("rf", out var rfv) && rfv != null)
                {
                    rf = ParseNumber(rfv);
                }
                else if (args.TryGetValue("b", out var bv) && bv != null)
                {
                    var b = ParseNumber(bv);
                    rf = b == a ? 0 : a / (a - b);
                }
                else
                {
                    rf = 0;
                }
            }
            if (a == 0)
            {
                var wgs = Ellipsoids.First(x => x.Key == "WGS84");
                a = wgs.A;
                rf = wgs.Rf;
            }
            if (args.TryGetValue("towgs84", out var tw) && tw != null)
            {
                var values = tw.Split(',').Select(ParseNumber).ToList();
                while (values.Count < 7)
                {
                    values.Add(0);
                }
                info.ToWgs84 = values.Take(7).ToArray();
            }

            // units
            double toMeter = 1;
            if (args.TryGetValue("to_meter", out var tm) && tm != null)
            {
                toMeter = ParseNumber(tm);
            }
            else if (args.TryGetValue("units", out var units) && units != null)
            {
                var unit = Units.FirstOrDefault(u => u.Key == units);
                if (unit.Key == null)
                {
                    throw new NotSupportedException("The unit '+units=" + units + "' is not supported by this stand-in of DotSpatial.");
                }
                toMeter = unit.Meters;
            }

            info.setUp(a, rf, toMeter, null, null, null, null);
            return info;
        }

        public static ProjectionInfo FromEpsgCode(int code)
        {
            string proj4;
            string name = null;
            if (code > 32600 && code <= 32660)
            {
                proj4 = "+proj=utm +zone=" + (code - 32600) + " +datum=WGS84 +units=m +no_defs";
                name = "WGS_1984_UTM_Zone_" + (code - 32600) + "N";
            }
            else if (code > 32700 && code <= 32760)
            {
                proj4 = "+proj=utm +zone=" + (code - 32700) + " +south +datum=WGS84 +units=m +no_defs";
                name = "WGS_1984_UTM_Zone_" + (code - 32700) + "S";
            }
            else if (code >= 26901 && code <= 26923)
            {
                proj4 = "+proj=utm +zone=" + (code - 26900) + " +datum=NAD83 +units=m +no_defs";
                name = "NAD_1983_UTM_Zone_" + (code - 26900) + "N";
            }
            else if (code >= 25828 && code <= 25838)
            {
                proj4 = "+proj=utm +zone=" + (code - 25800) + " +ellps=GRS80 +towgs84=0,0,0,0,0,0,0 +units=m +no_defs";
                name = "ETRS_1989_UTM_Zone_" + (code - 25800) + "N";
            }
            else if (code >= 28348 && code <= 28358)
            {
                proj4 = "+proj=utm +zone=" + (code - 28300) + " +south +ellps=GRS80 +towgs84=0,0,0,0,0,0,0 +units=m +no_defs";
                name = "GDA_1994_MGA_Zone_" + (code - 28300);
            }
            else
            {
                switch (code)
                {
                    case 4326:
                        proj4 = "+proj=longlat +datum=WGS84 +no_defs";
                        name = "GCS_WGS_1984";
                        break;
                    case 4269:
                        proj4 = "+proj=longlat +datum=NAD83 +no_defs";
                        name = "GCS_North_American_1983";
                        break;
                    case 4258:
                        proj4 = "+proj=longlat +ellps=GRS80 +towgs84=0,0,0,0,0,0,0 +no_defs";
                        name = "GCS_ETRS_1989";
                        break;
                    case 4283:
                        proj4 = "+proj=longlat +ellps=GRS80 +towgs84=0,0,0,0,0,0,0 +no_defs";
                        name = "GCS_GDA_1994";
                        break;
                    case 28992:
                        proj4 = "+proj=sterea +lat_0=52.15616055555555 +lon_0=5.38763888888889 +k=0.9999079 +x_0=155000 +y_0=463000 +ellps=bessel +towgs84=565.417,50.3319,465.552,-0.398957,0.343988,-1.8774,4.0725 +units=m +no_defs";
                        name = "RD_New";
                        break;
                    default:
                        throw new NotSupportedException("The EPSG code " + code + " is not known to this stand-in of DotSpatial (it knows WGS 84, NAD 83, ETRS 89 and GDA 94 lat/lon and UTM, and RD New); give the system as a proj4 string instead.");
                }
            }

            var info = FromProj4String(proj4);
            info.Name = name;
            return info;
        }

        public string ToProj4String()
        {
            var sb = new StringBuilder();
            sb.Append("+proj=").Append(Proj);
            if (Proj == "utm")
            {
                sb.Append(" +zone=").Append(Zone.Value.ToString(Inv));
                if (IsSouth)
                {
                    sb.Append(" +south");
                }
            }
            foreach (var name in new[] { "lat_0", "lat_1", "lat_2", "lat_ts", "lon_0", "k_0", "x_0", "y_0" })
            {
                if (Parameters.TryGetValue(name, out var value))
                {
                    sb.Append(" +").Append(name).Append('=').Append(value.ToString("R", Inv));
                }
            }
            var spheroid = GeographicInfo.Datum.Spheroid;
            if (DatumKey != null)
            {
                sb.Append(" +datum=").Append(DatumKey);
            }
            else
            {
                var known = Ellipsoids.FirstOrDefault(x => x.A == spheroid.EquatorialRadius && x.Rf == spheroid.InverseFlattening);
                if (known.Key != null)
                {
                    sb.Append(" +ellps=").Append(known.Key);
                }
                else
                {
                    sb.Append(" +a=").Append(spheroid.EquatorialRadius.ToString("R", Inv));
                    sb.Append(" +rf=").Append(spheroid.InverseFlattening.ToString("R", Inv));
                }
                if (ToWgs84 != null)
                {
                    sb.Append(" +towgs84=").Append(string.Join(",", ToWgs84.Select(v => v.ToString("R", Inv))));
                }
            }
            if (Proj != "longlat")
            {
                var unit = Units.FirstOrDefault(u => u.Meters == Unit.Meters);
                if (unit.Key != null)
                {
                    sb.Append(" +units=").Append(unit.Key);
                }
                else
                {
                    sb.Append(" +to_meter=").Append(Unit.Meters.ToString("R", Inv));
                }
            }
            sb.Append(" +no_defs ");
            return sb.ToString();
        }

        /// <summary>The same coordinate system: same projection, parameters, ellipsoid, datum shift and unit (names aside).</summary>
        public override bool Equals(object obj)
        {
            return obj is ProjectionInfo other && other.Key == Key;
        }

        public override int GetHashCode()
        {
            return Key.GetHashCode();
        }

        public static bool operator ==(ProjectionInfo left, ProjectionInfo right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }
            if (left is null || right is null)
            {
                return false;
            }
            return left.Equals(right);
        }

        public static bool operator !=(ProjectionInfo left, ProjectionInfo right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            return Name ?? GeographicInfo?.Name ?? ToProj4String();
        }

        internal string Key
        {
            get
            {
                if (_key == null)
                {
                    var spheroid = GeographicInfo.Datum.Spheroid;
                    _key = Proj + "|" + (Zone?.ToString(Inv) ?? "") + (IsSouth ? "S" : "") + "|" +
                           string.Join(";", Parameters.OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value.ToString("R", Inv))) + "|" +
                           spheroid.EquatorialRadius.ToString("R", Inv) + "," + spheroid.InverseFlattening.ToString("R", Inv) + "|" +
                           (ToWgs84 == null ? "" : string.Join(",", ToWgs84.Select(v => v.ToString("R", Inv)))) + "|" +
                           (Proj == "longlat" ? "" : Unit.Meters.ToString("R", Inv));
                }
                return _key;
            }
        }

        internal bool IsLatLon => Proj == "longlat";

        /// <summary>The ProjNET coordinate system for these mathematics (made once, on first use).</summary>
        internal CoordinateSystem CoordinateSystem
        {
            get
            {
                if (_coordinateSystem == null)
                {
                    _coordinateSystem = new CoordinateSystemFactory().CreateFromWkt(ToEsriString());
                }
                return _coordinateSystem;
            }
        }

        /// <summary>The well-known text of the system, in the flavour of a shapefile's .prj file.</summary>
        internal string ToEsriString()
        {
            var spheroid = GeographicInfo.Datum.Spheroid;
            var datumName = GeographicInfo.Datum.Name ?? "D_Unknown";
            var geog = "GEOGCS[\"" + (GeographicInfo.Name ?? "GCS_Unknown") + "\",DATUM[\"" + datumName + "\",SPHEROID[\"" +
                       (spheroid.Name ?? "Unknown") + "\"," + Num(spheroid.EquatorialRadius) + "," + Num(spheroid.InverseFlattening) + "]" +
                       (ToWgs84 != null && ToWgs84.Any(v => v != 0) ? ",TOWGS84[" + string.Join(",", ToWgs84.Select(Num)) + "]" : "") +
                       "],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]";
            if (IsLatLon)
            {
                return geog;
            }

            var p = new List<(string, double)>();
            string projection;
            double Get(string name, double fallback = 0) => Parameters.TryGetValue(name, out var v) ? v : fallback;
            switch (Proj)
            {
                case "utm":
                    projection = "Transverse_Mercator";
                    p.Add(("False_Easting", 500000 / Unit.Meters));
                    p.Add(("False_Northing", (IsSouth ? 10000000 : 0) / Unit.Meters));
                    p.Add(("Central_Meridian", Zone.Value * 6 - 183));
                    p.Add(("Scale_Factor", 0.9996));
                    p.Add(("Latitude_Of_Origin", 0));
                    break;
                case "lcc":
                    projection = "Lambert_Conformal_Conic_2SP";
                    p.Add(("False_Easting", Get("x_0") / Unit.Meters));
                    p.Add(("False_Northing", Get("y_0") / Unit.Meters));
                    p.Add(("Central_Meridian", Get("lon_0")));
                    p.Add(("Standard_Parallel_1", Get("lat_1")));
                    p.Add(("Standard_Parallel_2", Get("lat_2", Get("lat_1"))));
                    p.Add(("Latitude_Of_Origin", Get("lat_0")));
                    break;
                case "aea":
                    projection = "Albers_Conic_Equal_Area";
                    p.Add(("False_Easting", Get("x_0") / Unit.Meters));
                    p.Add(("False_Northing", Get("y_0") / Unit.Meters));
                    p.Add(("Central_Meridian", Get("lon_0")));
                    p.Add(("Standard_Parallel_1", Get("lat_1")));
                    p.Add(("Standard_Parallel_2", Get("lat_2", Get("lat_1"))));
                    p.Add(("Latitude_Of_Origin", Get("lat_0")));
                    break;
                default:
                    projection = ProjNetNames[Proj];
                    p.Add(("False_Easting", Get("x_0") / Unit.Meters));
                    p.Add(("False_Northing", Get("y_0") / Unit.Meters));
                    p.Add(("Central_Meridian", Get("lon_0")));
                    if (Proj == "tmerc" || Proj == "sterea" || Proj == "stere" || Proj == "merc")
                    {
                        p.Add(("Scale_Factor", Get("k_0", 1)));
                    }
                    p.Add(("Latitude_Of_Origin", Proj == "stere" && !Parameters.ContainsKey("lat_0") ? 90 : Get("lat_0")));
                    break;
            }
            var unit = Units.FirstOrDefault(u => u.Meters == Unit.Meters);
            return "PROJCS[\"" + (Name ?? "Unknown") + "\"," + geog + ",PROJECTION[\"" + projection + "\"]," +
                   string.Join(",", p.Select(x => "PARAMETER[\"" + x.Item1 + "\"," + Num(x.Item2) + "]")) +
                   ",UNIT[\"" + (unit.Key != null ? unit.Name : "Unknown") + "\"," + Num(Unit.Meters) + "]]";
        }

        /// <summary>Reads the well-known text of a shapefile's .prj file (through ProjNET).</summary>
        internal static ProjectionInfo FromEsriString(string wkt)
        {
            var cs = new CoordinateSystemFactory().CreateFromWkt(wkt);
            GeographicCoordinateSystem geographic;
            var info = new ProjectionInfo();
            double toMeter = 1;
            if (cs is ProjectedCoordinateSystem projected)
            {
                geographic = projected.GeographicCoordinateSystem;
                toMeter = projected.LinearUnit.MetersPerUnit;
                var className = projected.Projection.ClassName.ToLowerInvariant();
                var proj = ProjNetNames.FirstOrDefault(n => n.Value.ToLowerInvariant() == className).Key;
                if (proj == null)
                {
                    if (className.StartsWith("lambert_conformal_conic"))
                    {
                        proj = "lcc";
                    }
                    else if (className.StartsWith("albers"))
                    {
                        proj = "aea";
                    }
                    else if (className.StartsWith("mercator"))
                    {
                        proj = "merc";
                    }
                    else if (className.Contains("stereographic") && !className.Contains("polar"))
                    {
                        proj = "sterea";
                    }
                    else
                    {
                        throw new NotSupportedException("The projection '" + projected.Projection.ClassName + "' is not supported by this stand-in of DotSpatial.");
                    }
                }
                double? Param(params string[] names)
                {
                    for (var i = 0; i < projected.Projection.NumParameters; i++)
                    {
                        var parameter = projected.Projection.GetParameter(i);
                        if (names.Any(n => string.Equals(n, parameter.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            return parameter.Value;
                        }
                    }
                    return null;
                }
                info.Proj = proj;
                var lat0 = Param("latitude_of_origin", "latitude_of_center");
                var lon0 = Param("central_meridian", "longitude_of_center", "longitude_of_origin");
                var k0 = Param("scale_factor");
                var x0 = Param("false_easting");
                var y0 = Param("false_northing");
                var lat1 = Param("standard_parallel_1");
                var lat2 = Param("standard_parallel_2");
                if (lat0.HasValue) info.Parameters["lat_0"] = lat0.Value;
                if (lon0.HasValue) info.Parameters["lon_0"] = lon0.Value;
                if (k0.HasValue) info.Parameters["k_0"] = k0.Value;
                if (x0.HasValue) info.Parameters["x_0"] = x0.Value * toMeter;
                if (y0.HasValue) info.Parameters["y_0"] = y0.Value * toMeter;
                if (lat1.HasValue) info.Parameters["lat_1"] = lat1.Value;
                if (lat2.HasValue) info.Parameters["lat_2"] = lat2.Value;

                // a transverse Mercator that is a UTM zone is known as one
                if (proj == "tmerc" && toMeter == 1 && (k0 ?? 1) == 0.9996 && (lat0 ?? 0) == 0 && x0 == 500000 &&
                    (y0 ?? 0) is var north && (north == 0 || north == 10000000) && lon0.HasValue &&
                    Math.Abs((lon0.Value + 183) / 6 - Math.Round((lon0.Value + 183) / 6)) < 1e-9)
                {
                    info.Proj = "utm";
                    info.Parameters.Clear();
                    info.Zone = (int)Math.Round((lon0.Value + 183) / 6);
                    info.IsSouth = north == 10000000;
                }
            }
            else if (cs is GeographicCoordinateSystem g)
            {
                geographic = g;
                info.Proj = "longlat";
            }
            else
            {
                throw new NotSupportedException("The coordinate system '" + cs.Name + "' is neither geographic nor projected.");
            }

            var datum = geographic.HorizontalDatum;
            var w = datum.Wgs84Parameters;
            if (w != null)
            {
                info.ToWgs84 = new[] { w.Dx, w.Dy, w.Dz, w.Ex, w.Ey, w.Ez, w.Ppm };
            }
            var ellipsoid = datum.Ellipsoid;
            var a = ellipsoid.SemiMajorAxis * ellipsoid.AxisUnit.MetersPerUnit;
            var rf = ellipsoid.InverseFlattening;
            var datumName = datum.Name ?? "";
            var plainDatumName = datumName.Replace("_", "").Replace(" ", "").ToUpperInvariant();
            if ((plainDatumName.Contains("WGS1984") || plainDatumName.Contains("WGS84")) && a == 6378137 && Math.Abs(rf - 298.257223563) < 1e-9)
            {
                info.DatumKey = "WGS84";
                info.ToWgs84 = Datums["WGS84"].ToWgs84;
                rf = 298.257223563;
            }
            else if (plainDatumName.Contains("NORTHAMERICAN1983") || plainDatumName.Contains("NAD83"))
            {
                info.DatumKey = "NAD83";
                info.ToWgs84 = Datums["NAD83"].ToWgs84;
            }
            info.setUp(a, rf, toMeter, cs is ProjectedCoordinateSystem ? cs.Name : null, geographic.Name, datumName, ellipsoid.Name);
            if (cs is GeographicCoordinateSystem)
            {
                info.Name = cs.Name;
            }
            return info;
        }

        private void setUp(double a, double rf, double toMeter, string name, string geographicName, string datumName, string spheroidName)
        {
            var known = Ellipsoids.FirstOrDefault(x => Math.Abs(x.A - a) < 1e-6 && Math.Abs(x.Rf - rf) < 1e-6);
            if (known.Key != null)
            {
                a = known.A;
                rf = known.Rf;
            }
            var spheroid = new Spheroid
            {
                Name = spheroidName ?? known.SpheroidName ?? "Unknown",
                KnownEllipsoid = known.Key != null ? known.Ellipsoid : Proj4Ellipsoid.Custom,
                EquatorialRadius = a,
                InverseFlattening = rf
            };
            string defaultGeographicName = null, defaultDatumName = null;
            if (DatumKey == "WGS84")
            {
                defaultGeographicName = "GCS_WGS_1984";
                defaultDatumName = "D_WGS_1984";
            }
            else if (DatumKey == "NAD83")
            {
                defaultGeographicName = "GCS_North_American_1983";
                defaultDatumName = "D_North_American_1983";
            }
            else if (DatumKey == "NAD27")
            {
                defaultGeographicName = "GCS_North_American_1927";
                defaultDatumName = "D_North_American_1927";
            }
            else if (known.Key != null)
            {
                defaultGeographicName = "GCS_" + known.SpheroidName;
                defaultDatumName = "D_" + known.SpheroidName;
            }
            GeographicInfo = new GeographicInfo
            {
                Name = geographicName ?? defaultGeographicName,
                Datum = new Datum { Name = datumName ?? defaultDatumName, Spheroid = spheroid }
            };
            var unit = Units.FirstOrDefault(u => Math.Abs(u.Meters - toMeter) < 1e-12);
            Unit = new LinearUnit { Name = unit.Key != null ? unit.Name : "Unknown", Meters = unit.Key != null ? unit.Meters : toMeter };
            Name = name;
            if (Proj == "utm")
            {
                Transform = new UniversalTransverseMercator();
            }
            else if (Proj == "tmerc")
            {
                Transform = new TransverseMercator();
            }
            else if (Proj != "longlat")
            {
                Transform = new NamedTransform(TransformNames[Proj]);
            }
        }

        private static double ParseNumber(string text)
        {
            return double.Parse(text, NumberStyles.Float, Inv);
        }

        private static string Num(double value)
        {
            var text = value.ToString("R", Inv);
            return text.Contains('.') || text.Contains('E') ? text : text + ".0";
        }

        // proj4 projection keys, with the projection names this stand-in reports and hands to ProjNET
        private static readonly Dictionary<string, string> TransformNames = new Dictionary<string, string>
        {
            { "utm", "Transverse_Mercator" },
            { "tmerc", "Transverse_Mercator" },
            { "ortho", "Orthographic" },
            { "laea", "Lambert_Azimuthal_Equal_Area" },
            { "lcc", "Lambert_Conformal_Conic" },
            { "merc", "Mercator" },
            { "aea", "Albers" },
            { "sterea", "Double_Stereographic" },
            { "stere", "Polar_Stereographic" },
            { "cass", "Cassini" },
            { "poly", "Polyconic" }
        };

        private static readonly Dictionary<string, string> ProjNetNames = new Dictionary<string, string>
        {
            { "tmerc", "Transverse_Mercator" },
            { "ortho", "Orthographic" },
            { "laea", "Lambert_Azimuthal_Equal_Area" },
            { "merc", "Mercator_1SP" },
            { "sterea", "Oblique_Stereographic" },
            { "stere", "Polar_Stereographic" },
            { "cass", "Cassini_Soldner" },
            { "poly", "Polyconic" }
        };

        private static readonly (string Key, double A, double Rf, Proj4Ellipsoid Ellipsoid, string SpheroidName)[] Ellipsoids =
        {
            ("WGS84", 6378137, 298.257223563, Proj4Ellipsoid.WGS_1984, "WGS_1984"),
            ("GRS80", 6378137, 298.257222101, Proj4Ellipsoid.GRS_1980, "GRS_1980"),
            ("WGS72", 6378135, 298.26, Proj4Ellipsoid.WGS_1972, "WGS_1972"),
            ("clrk66", 6378206.4, 294.978698213898, Proj4Ellipsoid.Clarke_1866, "Clarke_1866"),
            ("clrk80", 6378249.145, 293.4663, Proj4Ellipsoid.Clarke_1880, "Clarke_1880_RGS"),
            ("bessel", 6377397.155, 299.1528128, Proj4Ellipsoid.Bessel_1841, "Bessel_1841"),
            ("intl", 6378388, 297, Proj4Ellipsoid.International_1924, "International_1924"),
            ("airy", 6377563.396, 299.3249646, Proj4Ellipsoid.Airy_1830, "Airy_1830"),
            ("krass", 6378245, 298.3, Proj4Ellipsoid.Krassovsky, "Krasovsky_1940")
        };

        private static readonly Dictionary<string, (string Ellipsoid, double[] ToWgs84)> Datums =
            new Dictionary<string, (string, double[])>(StringComparer.OrdinalIgnoreCase)
            {
                { "WGS84", ("WGS84", new double[] { 0, 0, 0, 0, 0, 0, 0 }) },
                { "NAD83", ("GRS80", new double[] { 0, 0, 0, 0, 0, 0, 0 }) },
                { "NAD27", ("clrk66", new double[] { -8, 160, 176, 0, 0, 0, 0 }) },
                { "OSGB36", ("airy", new[] { 446.448, -125.157, 542.06, 0.15, 0.247, 0.842, -20.489 }) },
                { "potsdam", ("bessel", new[] { 598.1, 73.7, 418.2, 0.202, 0.045, -2.455, 6.7 }) }
            };

        private static readonly (string Key, string Name, double Meters)[] Units =
        {
            ("m", "Meter", 1),
            ("km", "Kilometer", 1000),
            ("dm", "Decimeter", 0.1),
            ("cm", "Centimeter", 0.01),
            ("mm", "Millimeter", 0.001),
            ("ft", "Foot", 0.3048),
            ("us-ft", "Foot_US", 1200d / 3937d),
            ("in", "Inch", 0.0254),
            ("us-in", "Inch_US", 100d / 3937d),
            ("yd", "Yard", 0.9144),
            ("mi", "Mile", 1609.344),
            ("us-mi", "Mile_US", 5280 * 1200d / 3937d),
            ("kmi", "Nautical_Mile", 1852)
        };
    }

    public class GeographicInfo
    {
        public string Name { get; set; }

        public Datum Datum { get; set; }
    }

    public class Datum
    {
        public string Name { get; set; }

        public Spheroid Spheroid { get; set; }
    }

    public class Spheroid
    {
        public string Name { get; set; }

        public Proj4Ellipsoid KnownEllipsoid { get; set; }

        internal double EquatorialRadius { get; set; }

        internal double InverseFlattening { get; set; }
    }

    public class LinearUnit
    {
        public string Name { get; set; }

        /// <summary>Meters in one of this unit.</summary>
        public double Meters { get; set; }
    }

    public enum Proj4Ellipsoid
    {
        Custom,
        WGS_1984,
        GRS_1980,
        WGS_1972,
        Clarke_1866,
        Clarke_1880,
        Bessel_1841,
        International_1924,
        Airy_1830,
        Krassovsky
    }
}
