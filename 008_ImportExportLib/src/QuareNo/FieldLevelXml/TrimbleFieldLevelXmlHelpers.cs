/*
 * Reads a field-level XML survey into the field_level type. It turns away files whose opening text
 * names a FieldLevel configuration. It then pulls out survey points, boundary points, benchmarks,
 * section lines and autoslope designs. Every local point passes through convertPoint, which
 * measures its distance and bearing from the origin's GPS offset and projects it from the origin
 * lon/lat with a Vincenty destination. GetPointStoreFromFieldLevelXmlPoints then projects those
 * lon/lat points to UTM, and it asks a caller-supplied chooser for the zone when the points span
 * more than one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonLib.HelperCode;
using MapLib;

namespace ImportExportLib.QuareNo.FieldLevelXml
{
    public class TrimbleFieldLevelXmlHelpers
    {
        /// <summary>
        /// Returns null for a missing file. parseContents can also return null for a rejected
        /// configuration file.
        /// </summary>
        public static field_level LoadFile(string filename)
        {
            if (!System.IO.File.Exists(filename))
            {
                return null;
            }

            return parseContents(System.IO.File.ReadAllText(filename));
        }

        /// <summary>
        /// Only the file read is asynchronous. The existence check and parsing run synchronously.
        /// </summary>
        public static async Task<field_level> LoadFileAsync(string filename)
        {
            if (!System.IO.File.Exists(filename))
            {
                return null;
            }

            return parseContents(await FileHelpers.ReadAllTextAsync(filename));
        }

        /// <summary>
        /// Only the first 90 characters are searched, or the whole text if it is shorter, so the
        /// tag is caught only near the top of the file.
        /// </summary>
        private static field_level parseContents(string fileContents)
        {
            // Check start of field for a line that will only occur with a 
            // survey - ignore all other types, they will not deserialize properly
            // due to the LineGuidance configuration
            if (fileContents.Substring(0, System.Math.Min(90, fileContents.Length)).Contains("<configuration name=\"FieldLevel\">"))
            {
                return null;
            }

            return FileHelpers.DeserializeFromString<field_level>(fileContents);
        }

        /// <summary>
        /// Returns null for a null document, and otherwise a list that may be empty. origin and
        /// origin.gps_offset are dereferenced unconditionally, so both must be present.
        /// Cancellation is checked before each point and throws OperationCanceledException.
        /// </summary>
        public static List<XYZPoint> LoadSurveyPoints(field_level fieldLevel,CancellationToken cancellationToken =default)
        {
            if (fieldLevel == null)
            {
                return null;
            }

            List<XYZPoint> fieldLevelPoints = new List<XYZPoint>();
            XYZPoint masterBenchLatLon = new XYZPoint(fieldLevel.origin.lon, fieldLevel.origin.lat, fieldLevel.origin.alt);
            XYZPoint masterBenchOffset = new XYZPoint(fieldLevel.origin.gps_offset.x, fieldLevel.origin.gps_offset.y, fieldLevel.origin.gps_offset.z);
            // A factor of 1 passes distances and heights through unchanged; convertPoint divides
            // by this value.
            double unitsConversionFactor = 1;
            if (fieldLevel.survey?.survey_points != null)
            {
                foreach (field_level_xyzPoint point in fieldLevel.survey.survey_points.OrEmptyIfNull())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A fresh XYZPoint is built because convertPoint overwrites and returns the
                    // instance it receives.
                    XYZPoint p = new XYZPoint(point.x, point.y, point.z);
                    fieldLevelPoints.Add(convertPoint(masterBenchLatLon,masterBenchOffset,p,unitsConversionFactor));
                }
            }

            return fieldLevelPoints;
        }

        public static List<XYZPoint> LoadBoundaryPoints(field_level fieldLevel, CancellationToken cancellationToken = default)
        {
            if (fieldLevel == null)
            {
                return null;
            }

            List<XYZPoint> fieldLevelPoints = new List<XYZPoint>();
            XYZPoint masterBenchLatLon = new XYZPoint(fieldLevel.origin.lon, fieldLevel.origin.lat, fieldLevel.origin.alt);
            XYZPoint masterBenchOffset = new XYZPoint(fieldLevel.origin.gps_offset.x, fieldLevel.origin.gps_offset.y, fieldLevel.origin.gps_offset.z);
            double unitsConversionFactor = 1;
            if (fieldLevel.survey?.boundary != null)
            {
                foreach (field_level_xyzPoint point in fieldLevel.survey.boundary.OrEmptyIfNull())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    XYZPoint p = new XYZPoint(point.x, point.y, point.z);
                    fieldLevelPoints.Add(convertPoint(masterBenchLatLon, masterBenchOffset, p, unitsConversionFactor));
                }
            }

            return fieldLevelPoints;
        }

        /// <summary>
        /// Returns an empty list when the document has no survey, but origin is still read before
        /// that check and must exist.
        /// </summary>
        public static List<PointLabel> LoadMarkers(field_level fieldLevel, CancellationToken cancellationToken = default)
        {
            if (fieldLevel == null)
            {
                return null;
            }
            var retVal = new List<PointLabel>();
            var masterBenchLatLon =
                new XYZPoint(fieldLevel.origin.lon, fieldLevel.origin.lat, fieldLevel.origin.alt);
            var masterBenchOffset = new XYZPoint(fieldLevel.origin.gps_offset.x, fieldLevel.origin.gps_offset.y,
                fieldLevel.origin.gps_offset.z);
            
            if (fieldLevel.survey == null) return retVal;

            double unitsConversionFactor = 1;
            foreach (var benchmark in fieldLevel.survey.benchmarks.OrEmptyIfNull())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var xyzPoint = new XYZPoint(benchmark.x, benchmark.y, benchmark.z);
                retVal.Add(new PointLabel(benchmark.id, convertPoint(masterBenchLatLon, masterBenchOffset, xyzPoint, unitsConversionFactor)));
            }

            return retVal;
        }

        /// <summary>
        /// Section lines with a null pt array are skipped. A line with an empty array still yields
        /// a SectionLine with an empty point list. Cancellation is checked per point, so a line
        /// with no points never checks it.
        /// </summary>
        public static List<SectionLine> LoadSectionLines(field_level fieldLevel, CancellationToken cancellationToken = default)
        {
            if (fieldLevel == null)
            {
                return null;
            }

            var retVal = new List<SectionLine>();
            var masterBenchLatLon =
                new XYZPoint(fieldLevel.origin.lon, fieldLevel.origin.lat, fieldLevel.origin.alt);
            var masterBenchOffset = new XYZPoint(fieldLevel.origin.gps_offset.x, fieldLevel.origin.gps_offset.y,
                fieldLevel.origin.gps_offset.z);
            
            if (fieldLevel.survey == null) return retVal;

            double unitsConversionFactor = 1;
            foreach (var section_line in fieldLevel.survey.section_lines.OrEmptyIfNull())
            {
                var allPoints = section_line.pt;
                if (allPoints != null)
                {
                    var fieldLevelPoints = new List<XYZPoint>(allPoints.Length);
                    foreach (field_level_xyzPoint point in allPoints)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        XYZPoint p = new XYZPoint(point.x, point.y, point.z);
                        fieldLevelPoints.Add(convertPoint(masterBenchLatLon, masterBenchOffset, p, unitsConversionFactor));
                    }

                    retVal.Add(new SectionLine(section_line.id, section_line.name, fieldLevelPoints));
                }
            }

            return retVal;
        }

        /// <summary>
        /// Drops null entries and returns null, never an empty list, when designs is missing or
        /// holds only nulls.
        /// </summary>
        public static List<field_levelAutoslope_design> LoadAutoSlopeDesigns(field_level fieldLevel)
        {
            if (fieldLevel == null)
            {
                return null;
            }

            var retVal = fieldLevel?.designs?.Where(d => d != null)?.ToList();
            if (retVal == null || !retVal.Any()) return null;
            return retVal;
        }
        
        /// <summary>
        /// Atan2(deltaX, deltaY) measures the angle from +Y toward +X, so Y acts as north and X as
        /// east. For example, deltaX 3 and deltaY 4 give distance 5 and about 36.87 degrees. The
        /// origin is passed as (lon, lat), and the result keeps that order in X and Y.
        /// </summary>
        private static XYZPoint convertPoint(XYZPoint masterBenchInLatLon, XYZPoint masterBenchOffset, XYZPoint point,double unitsConversionFactor)
        {
            double antennaX = masterBenchOffset.X;
            double antennaY = masterBenchOffset.Y;
            double antennaZ = masterBenchOffset.Z;

            // Convert X,Y values in the XML file to Easting/Northings using the local origin as the masterBenchInLatLon plus it's offset.
            double deltaX = point.X - antennaX;
            double deltaY = point.Y - antennaY;

            // The height is relative to the offset's Z only, and the origin's alt is not added.
            double deltaZ = point.Z - antennaZ;

            double distance = System.Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            double angleRadians = System.Math.Atan2(deltaX, deltaY);
            double headingDegrees = UnitConversions.Rad2Deg(angleRadians);

            var newLL = SphericalCoordCalcs.VincentyDestination(
                new System.Windows.Point(masterBenchInLatLon.X, masterBenchInLatLon.Y), headingDegrees,
                distance / unitsConversionFactor);

            // The input instance is mutated and also returned.
            // GetPointStoreFromFieldLevelXmlPoints later reads Y as latitude and X as longitude.
            point.X = newLL.X;
            point.Y = newLL.Y;
            point.Z = deltaZ / unitsConversionFactor;
            return point;
        }

        /// <summary>
        /// Returns null for an empty list, or when the chooser returns an int that
        /// CoordsConvert.IsUtmZone rejects. The chooser is called only when the points span more
        /// than one zone.
        /// </summary>
        public static PointsStore GetPointStoreFromFieldLevelXmlPoints(List<XYZPoint> fieldLevelPoints, System.Func<List<string>, int> utmZoneChooser)
        {
            PointsStore retVal = null;
            int utmZone = -1;
            string npsEw = string.Empty;
            if (fieldLevelPoints.Count == 0)
            {
                return retVal;
            }
            // Get the extents in UTM to be able to convert points
            var zoneExtremes = GetUtmZonesOfMostEasterlyAndWesterlyPoints(fieldLevelPoints);

            if (zoneExtremes.Item1 == zoneExtremes.Item2)
            {
                utmZone = zoneExtremes.Item1;
            }
            else
            {
                // Lists every zone between the extremes as strings. For example, extremes 32 and
                // 34 give "32", "33" and "34".
                var candidateUtmzones = Enumerable.Range(zoneExtremes.Item1, zoneExtremes.Item2-zoneExtremes.Item1+1).ToList().ConvertAll(x => x.ToString());
                utmZone = utmZoneChooser(candidateUtmzones);
                if (!CoordsConvert.IsUtmZone(utmZone))
                {
                    return retVal;
                }
            }

            retVal = new PointsStore();
            // The hemisphere comes from the first point's latitude sign alone, so a set crossing
            // the equator is labeled by whichever point comes first.
            retVal = new PointsStore()
            {
                UTMZone = utmZone,
                UTMNS = fieldLevelPoints[0].Y < 0 ? "S" : "N"
            };

            var newPts = new List<XYZPoint>(fieldLevelPoints.Count);
            foreach (XYZPoint p in fieldLevelPoints)
            {
                // npsEw stays empty, and each point's Z is carried over unchanged.
                System.Windows.Point utm= CoordsConvert.ConvertLlToUtm(p.Y, p.X, utmZone, npsEw);
                newPts.Add(new XYZPoint(utm, p.Z));
            }

            retVal.Points = newPts;
            return retVal;
        }

        /// <summary>
        /// Finds the most Eastern and Western points.  If they are in different UTM zones we'll have to make a choice.
        /// </summary>
        /// <param name="fieldLevelPoints"></param>
        /// <returns></returns>
        public static System.Tuple<int, int> GetUtmZonesOfMostEasterlyAndWesterlyPoints(
            List<XYZPoint> fieldLevelPoints)
        {
            // (-1, -1) marks "no point seen yet" and is also the result for an empty list. For
            // zones 33, 32 and 34 in turn, the pair goes (33,33), then (32,33), then (32,34). The
            // comparison is on zone numbers, not longitudes.
            var minMax = System.Tuple.Create(-1, -1);
            foreach (var p in fieldLevelPoints)
            {
                int currentUtmZone = CoordsConvert.IGetUtmZone(p.Y, p.X);
                if (minMax.Item1 == -1)
                {
                    minMax = System.Tuple.Create(currentUtmZone, currentUtmZone);
                }
                else if (currentUtmZone < minMax.Item1)
                {
                    minMax = System.Tuple.Create(currentUtmZone, minMax.Item2);
                }
                else if (currentUtmZone > minMax.Item2)
                {
                    minMax = System.Tuple.Create(minMax.Item1, currentUtmZone);
                }
            }

            return minMax;
        }
    }
}
