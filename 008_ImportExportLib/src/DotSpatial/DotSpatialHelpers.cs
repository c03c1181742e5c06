/*
 * Reprojects coordinates between DotSpatial projections and converts labelled points and linework
 * into netDxf entities. The point, rectangle and list overloads all end in DotSpatial's
 * Reproject.ReprojectPoints, which works in place on a flat interleaved x,y array plus a parallel
 * z array. The helpers pack values into those arrays and unpack the results into new points. UTM
 * targets are given as zone and hemisphere, and GetUTMProjectionInfo turns them into
 * ProjectionInfo. When either projection is named RD_New, the z values handed back are the input
 * elevations rather than the library's output. The DXF helpers replace characters listed in
 * InvalidCharacters in labels before building entities.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using AgGateway.ADAPT.ApplicationDataModel.Representations;
using AgGateway.ADAPT.ApplicationDataModel.Shapes;
using CommonLib;
using CommonLib.HelperCode;
using DotSpatial.Data;
using DotSpatial.Projections;
using ImportExportLib.Models;
using JohnDeere.EIC.Models.Representations;
using MapLib;
using CoordinateSystem = AgGateway.ADAPT.ApplicationDataModel.Representations.CoordinateSystem;
using Point = System.Windows.Point;
using System.Windows.Media.Media3D;
using Shapes = AgGateway.ADAPT.ApplicationDataModel.Shapes;
using System.Windows.Media;
using netDxf.Header;
using netDxf;
using netDxf.Entities;
using netDxf.Collections;
using netDxf.Tables;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;

namespace ImportExportLib.DotSpatial
{
    public static class DotSpatialHelpers
    {
        /// <summary>
        /// Returns the input unchanged when the projections compare equal with ==. Otherwise z is
        /// fixed at 0 and only the projected x and y are kept.
        /// </summary>
        public static Point Reproject(this Point point, ProjectionInfo startProjection, ProjectionInfo endProjection)
        {
            if (startProjection == endProjection)
            {
                return point;
            }

            double x = point.X;
            double y = point.Y;
            double z = 0;
            reproject(x,y, z, startProjection, endProjection, out double[] xyArray, out double[] zArray);
            return new Point(xyArray[0], xyArray[1]);
        }
        /// <summary>
        /// Same as the Point extension, but takes bare coordinates and always returns a new Point.
        /// </summary>
        public static Point Reproject(double x, double y, ProjectionInfo startProjection, ProjectionInfo endProjection)
        {
            if (startProjection == endProjection)
            {
                return new Point(x,y);
            }

            double z = 0;
            reproject(x, y, z, startProjection, endProjection, out double[] xyArray, out double[] zArray);
            return new Point(xyArray[0], xyArray[1]);
        }

        /// <summary>
        /// Passes Z through the library call, so the result's Z is what the library writes, or the
        /// original Z when RD_New is involved (see the ref overload). Tag and Exports are not
        /// carried over here, unlike in the list overloads.
        /// </summary>
        public static XYZPoint Reproject(this XYZPoint point, ProjectionInfo startProjection, ProjectionInfo endProjection)
        {
            if (startProjection == endProjection)
            {
                return point;
            }

            double x = point.X;
            double y = point.Y;
            double z = point.Z;
            reproject(x,y, z, startProjection, endProjection, out double[] xyArray, out double[] zArray);
            return new XYZPoint(xyArray[0], xyArray[1], zArray[0]);
        }


        /// <summary>
        /// Builds both UTM projections from zone and hemisphere on every call and defers to the
        /// ProjectionInfo overload.
        /// </summary>
        public static XYZPoint Reproject(this XYZPoint point, UTMManager utmManagerSource, UTMManager utmManagerTarget)
        {
            ProjectionInfo startProjection = GetUTMProjectionInfo(utmManagerSource.UTMZone, utmManagerSource.UTMNS);
            ProjectionInfo endProjection = GetUTMProjectionInfo(utmManagerTarget.UTMZone, utmManagerTarget.UTMNS);
            return Reproject(point, startProjection, endProjection);
        }

        /// <summary>
        /// Point3D counterpart of the XYZPoint overload, with the same equality shortcut and z
        /// handling.
        /// </summary>
        public static Point3D Reproject(Point3D point, ProjectionInfo startProjection, ProjectionInfo endProjection)
        {
            if (startProjection == endProjection)
            {
                return point;
            }

            double x = point.X;
            double y = point.Y;
            double z = point.Z;
            reproject(x, y, z, startProjection, endProjection, out double[] xyArray, out double[] zArray);
            return new Point3D(xyArray[0], xyArray[1], zArray[0]);
        }
        /// <summary>
        /// Tuple form for callers holding bare doubles; z follows the same RD_New rule as the other
        /// overloads.
        /// </summary>
        public static (double X, double Y, double Z) Reproject(double x, double y, double z, ProjectionInfo startProjection, ProjectionInfo endProjection)
        {
            if (startProjection == endProjection)
            {
                return (x, y, z);
            }
            reproject(x, y, z, startProjection, endProjection, out double[] xyArray, out double[] zArray);
            return (xyArray[0], xyArray[1], zArray[0]);
        }

        /// <summary>
        /// Wraps single values in one-element arrays so the ref overload can project them. On
        /// return xyArray holds [x, y] and zArray holds [z].
        /// </summary>
        private static void reproject(double x, double y, double z, ProjectionInfo startProjection, ProjectionInfo endProjection, out double[] xyArray, out double[] zArray)
        {
            xyArray = new[] { x, y };
            zArray = new[] { z };
            Reproject(ref xyArray, ref zArray, startProjection, endProjection);
        }

        /// <summary>
        /// Projects all four corners and returns their axis-aligned bounding box, because a
        /// projected rectangle is generally skewed or rotated. Example: corners mapping to x values
        /// 10, 12, 30, 31 and y values 5, 40, 42, 7 give Rect(10, 5, 21, 37). There is no equality
        /// shortcut here, and null projections throw.
        /// </summary>
        public static Rect Reproject(this Rect rect, ProjectionInfo startProjection, ProjectionInfo endProjection)
        {
            if (startProjection == null)
            {
                throw new ArgumentNullException(nameof(startProjection));
            }

            if (endProjection == null)
            {
                throw new ArgumentNullException(nameof(endProjection));
            }

            XYZPoint[] newPoints = Reproject(new List<XYZPoint>()
            {
                new XYZPoint(rect.X,rect.Y),
                new XYZPoint(rect.X,rect.Y+rect.Height),
                new XYZPoint(rect.X+rect.Width,rect.Y+rect.Height),
                new XYZPoint(rect.X+rect.Width,rect.Y),
            }, startProjection, endProjection);
            return new Rect(newPoints.Min(p => p.X), newPoints.Min(p => p.Y), newPoints.Max(p => p.X) - newPoints.Min(p => p.X), newPoints.Max(p => p.Y) - newPoints.Min(p => p.Y));
        }

        /// <summary>
        /// Extension alias that forwards to Reproject with the target zone and hemisphere.
        /// </summary>
        public static void ReprojectRaster(this RasterStoreFast rasterInUTM, int targetUTMZone, string targetUTMNS)
        {
            Reproject(rasterInUTM, targetUTMZone, targetUTMNS);
        }
        public static void Reproject(RasterStoreFast rasterInUTM, UTMManager utmManagerTarget)
        {
            Reproject(rasterInUTM, utmManagerTarget.UTMZone, utmManagerTarget.UTMNS);
        }
        public static void Reproject(RasterStoreFast rasterInUTM, int targetUTMZone, string targetUTMNS)
        {
            // Returns without change when the raster already has the target zone and hemisphere.
            // UTMNS is compared with ==, which is case-sensitive, whereas GetUTMProjectionInfo
            // ignores case.
            if (rasterInUTM.UTMZone == targetUTMZone && rasterInUTM.UTMNS == targetUTMNS)
            {
                return;
            }

            ProjectionInfo startProjection = GetUTMProjectionInfo(rasterInUTM.UTMZone, rasterInUTM.UTMNS);
            ProjectionInfo endProjection = GetUTMProjectionInfo(targetUTMZone, targetUTMNS);
            throw new NotImplementedException("Not yet clever enough to change the UTM zone. Please request from our support team");
        }

        /// <summary>
        /// Projects xy in place. xy holds interleaved x,y pairs, and only the first pair is
        /// processed (offset 0, count 1). When either projection is named RD_New, the library
        /// writes into the array returned by zs.Copy(), so the caller's zs keeps its incoming
        /// elevations.
        /// </summary>
        public static void Reproject(ref double[] xy, ref double[] zs, ProjectionInfo startProjection, ProjectionInfo endProjection)
        {
            var shouldClone = "RD_New" == startProjection.Name || "RD_New" == endProjection.Name;
            var zToUse = zs;
            if (shouldClone)
            {
                zToUse = zs.Copy();//because the vertical shift is added to the elevation, but we're changing the vertical coordinate system.
            }
            global::DotSpatial.Projections.Reproject.ReprojectPoints(xy, zToUse, startProjection, endProjection, 0, 1);
        }

        /// <summary>
        /// Packs the points into interleaved x,y and an all-zero z array, projects them in one
        /// library call, and unpacks them into a new array in the same order; z is discarded. Null
        /// input returns null and empty input returns an empty array before the projections are
        /// checked, so null projections only throw when there are points.
        /// </summary>
        public static Point[] Reproject(IList<Point> points, global::DotSpatial.Projections.ProjectionInfo startProjection, global::DotSpatial.Projections.ProjectionInfo endProjection)
        {
            if (points == null || !points.Any())
            {
                return points == null ? null : points.ToArray();
            }

            if (startProjection == null)
            {
                throw new ArgumentNullException(nameof(startProjection));
            }

            if (endProjection == null)
            {
                throw new ArgumentNullException(nameof(endProjection));
            }

            double[] xy = new double[points.Count * 2];
            double[] z = new double[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                xy[i * 2] = points[i].X;
                xy[i * 2 + 1] = points[i].Y;
                z[i] = 0;
            }
            global::DotSpatial.Projections.Reproject.ReprojectPoints(xy, z, startProjection, endProjection, 0, points.Count);
            Point[] returnPoints = new Point[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                returnPoints[i] = new Point(xy[i * 2], xy[i * 2 + 1]);
            }
            return returnPoints;
        }

        /// <summary>
        /// Builds the target UTM projection from the manager's zone and hemisphere and delegates to
        /// the ProjectionInfo overload.
        /// </summary>
        public static XYZPoint[] Reproject(this IList<XYZPoint> points, ProjectionInfo startProjection, UTMManager utmManagerTarget)
        {
            return Reproject(points, startProjection, GetUTMProjectionInfo(utmManagerTarget.UTMZone, utmManagerTarget.UTMNS));
        }

        /// <summary>
        /// Null input gives null and empty input gives an empty array, both before the projection
        /// null checks. Output order matches input, and each projected point keeps the Tag and
        /// Exports of its source.
        /// </summary>
        public static XYZPoint[] Reproject(this IList<XYZPoint> points, global::DotSpatial.Projections.ProjectionInfo startProjection, global::DotSpatial.Projections.ProjectionInfo endProjection)
        {
            if (points == null || !points.Any())
            {
                return points == null ? null : points.ToArray();
            }

            if (startProjection == null)
            {
                throw new ArgumentNullException(nameof(startProjection));
            }

            if (endProjection == null)
            {
                throw new ArgumentNullException(nameof(endProjection));
            }

            XYZPoint[] returnPoints = new XYZPoint[points.Count];

            // Large inputs are split into chunks that are projected in parallel, and each worker
            // thread reuses one set of scratch arrays sized to chunkSize. Example: 12000 points on
            // 8 processors gives min(1000, ceil(1500)) = 1000, so 12 chunks of 1000.
            if (points.Count > 5000)
            {
                var chunkSize = Math.Min(1000, (int)Math.Ceiling((points.Count * 1d/Environment.ProcessorCount)));
                Parallel.ForEach(points.Chunk(chunkSize),
                    () => (new double[chunkSize*2],new double[chunkSize], new XYZPoint[chunkSize]),
                    (pointsChunked, loopBody, index, local)=>
                {
                    processWithExistingArrays(pointsChunked, startProjection, endProjection, local.Item1, local.Item2, local.Item3);
                    //copy the reprojected points from the working temporary arrays onto the overall array
                    for (int i = 0; i < pointsChunked.Length; i++)
                    {
                        // index is the chunk's position in the Chunk sequence, so chunk 3 of size
                        // 1000 fills slots 3000 to 3999. Every chunk but the last is full, which
                        // keeps these ranges contiguous and non-overlapping.
                        returnPoints[i + chunkSize * index] = local.Item3[i];
                    }
                    return(local);
                },(local) =>
                {
                    //there's nothing to aggregate from the list in the Local.
                    });
            }
            else
            {
                // Small inputs use arrays sized exactly to the list and run on the calling thread.
                double[] xy = new double[points.Count * 2];
                double[] z = new double[points.Count];
                processWithExistingArrays(points, startProjection, endProjection, xy, z, returnPoints);
            }
            return returnPoints;
           
        }
        /// <summary>
        /// Fills xy and z from the points, projects the first points.Count entries in one call, and
        /// writes new XYZPoints into returnPoints at the same indices. The arrays may be longer
        /// than the list, as the per-thread scratch arrays are, but must not be shorter. x and y
        /// pass through RoundToNearest(1e-7). z is the library output, or the original Z when
        /// RD_New is involved.
        /// </summary>
        private static XYZPoint[] processWithExistingArrays(IList<XYZPoint> points, ProjectionInfo startProjection, ProjectionInfo endProjection,double[] xy, double[] z, XYZPoint[] returnPoints)
            {
                for (int i = 0; i < points.Count; i++)
                {
                    xy[i * 2] = points[i].X;
                    xy[i * 2 + 1] = points[i].Y;
                    z[i] = points[i].Z;
                }
                global::DotSpatial.Projections.Reproject.ReprojectPoints(xy, z, startProjection, endProjection, 0, points.Count);
                var performRDZCorrection = "RD_New" == startProjection.Name || "RD_New" == endProjection.Name;

                for (int i = 0; i < points.Count; i++)
                {
                    var newZ = performRDZCorrection ? points[i].Z : z[i];//if we've done an RD transformation, the z coordinates need to be passed in unchanged
                    returnPoints[i] = new XYZPoint(xy[i * 2].RoundToNearest(1e-7), xy[i * 2 + 1].RoundToNearest(1e-7), newZ)
                    { Tag = points[i].Tag, Exports = points[i].Exports };
                }

            return returnPoints;
        }

        /// <summary>
        /// Builds the source and target UTM projections and delegates to the list overload.
        /// </summary>
        public static XYZPoint[] Reproject(IList<XYZPoint> points, UTMManager utmManagerSource, UTMManager utmManagerTarget)
        {
            ProjectionInfo startProjection = GetUTMProjectionInfo(utmManagerSource.UTMZone, utmManagerSource.UTMNS);
            ProjectionInfo endProjection = GetUTMProjectionInfo(utmManagerTarget.UTMZone, utmManagerTarget.UTMNS);
            return Reproject(points, startProjection, endProjection);
        }
        /// <summary>
        /// Lazy: nothing is projected until the result is enumerated, and each new enumeration
        /// projects again. One two-element xy buffer and one one-element z buffer are reused for
        /// every element, so each point is built from them before the next one is projected. No
        /// rounding is applied here, unlike in the list overload.
        /// </summary>
        public static IEnumerable<XYZPoint> Reproject(this IEnumerable<XYZPoint> points, global::DotSpatial.Projections.ProjectionInfo startProjection, global::DotSpatial.Projections.ProjectionInfo endProjection)
        {
            if (startProjection == endProjection)
            {
                return points;
            }
            double[] xy = new double[2];
            double[] z = new double[1];
            return points.Select(p =>
            {
                xy[0] = p.X;
                xy[1] = p.Y;
                z[0] = p.Z;
                global::DotSpatial.Projections.Reproject.ReprojectPoints(xy, z, startProjection, endProjection, 0, 1);
                var performRDZCorrection = "RD_New" == startProjection.Name || "RD_New" == endProjection.Name;
                return new XYZPoint(xy[0], xy[1], performRDZCorrection ? p.Z : z[0]) { Tag = p.Tag, Exports = p.Exports };
            });
        }
        /// <summary>
        /// Creates a WGS84 UTM projection from the proj4 text and sets readable names on it. Any
        /// hemisphere other than S, compared case-insensitively, is treated as north, null
        /// included. Example: zone 33 with "s" gives the name WGS_1984_UTM_Zone_33S.
        /// </summary>
        public static ProjectionInfo GetUTMProjectionInfo(int utmZone, string utmNs)
        {
            var info = global::DotSpatial.Projections.ProjectionInfo.FromProj4String(FormatProj4String(utmZone, utmNs));
            info.Name = $"WGS_1984_UTM_Zone_{utmZone}{(String.Compare(utmNs, "S", StringComparison.OrdinalIgnoreCase) == 0 ? "S" : "N")}";
            info.GeographicInfo.Name = "GCS_WGS_1984";
            info.GeographicInfo.Datum.Name = "D_WGS_1984";

            return info;
        }

        /// <summary>
        /// Example: zone 33 south gives "+proj=utm +zone=33 +south +ellps=WGS84 +datum=WGS84
        /// +units=m +no_defs " with a trailing space; north omits +south.
        /// </summary>
        public static string FormatProj4String(int utmZone, string utmNs)
        {
            bool isSouthern = String.Compare(utmNs, "S", StringComparison.OrdinalIgnoreCase) == 0;
            return $"+proj=utm +zone={utmZone}{(isSouthern ? " +south" : "")} +ellps=WGS84 +datum=WGS84 +units=m +no_defs ";
        }

        /// <summary>
        /// Returns the first non-blank name, trying the projection, then its geographic info, datum
        /// and spheroid. If all are blank it logs telemetry and returns Unknown. A null projection
        /// throws at the first check.
        /// </summary>
        public static string GetProjectionName(ProjectionInfo projection)
        {
            if (!string.IsNullOrWhiteSpace(projection.Name))
            {
                return projection.Name;
            }
            if (!string.IsNullOrWhiteSpace(projection.GeographicInfo.Name))
            {
                return projection.GeographicInfo.Name;
            }
            if (!string.IsNullOrWhiteSpace(projection.GeographicInfo.Datum.Name))
            {
                return projection.GeographicInfo.Datum.Name;
            }
            if (!string.IsNullOrWhiteSpace(projection.GeographicInfo.Datum.Spheroid.Name))
            {
                return projection.GeographicInfo.Datum.Spheroid.Name;
            }
            Telemetry.Info("Completely blank projection encountered", ("value", projection?.ToString()));
            return "Unknown";
        }

        /// <summary>
        /// These characters are replaced by a space in DXF labels. The regex puts them in one
        /// character class, so each occurrence is replaced separately; for example a/b=c becomes a
        /// b c.
        /// </summary>
        public static readonly String InvalidCharacters = "\\<>/?\":;*|,=`";
        public static readonly Regex EntityObjectRegex = new Regex("[" + Regex.Escape(InvalidCharacters) + "]");

        /// <summary>
        /// Yields two entities per marker: a point at its position, then a height-5 text
        /// bottom-centred on that point. As an iterator it runs only on enumeration, so the label
        /// is cleaned at that time.
        /// </summary>
        public static IEnumerable<EntityObject> ToDXFMarker(this PointLabel marker)
        {
            string markerLabel = EntityObjectRegex.Replace(marker.Label, " ");

            var point = new netDxf.Entities.Point(marker.Position.X, marker.Position.Y, marker.Position.Z);
            point.Color = AciColor.Default;
            netDxf.Entities.Point newPoint = point;
            yield return newPoint;

            var text = new Text(markerLabel, newPoint.Position, 5)
            { Alignment = netDxf.Entities.TextAlignment.BottomCenter };
            text.Color = AciColor.Default;
            text.Height = 5;
            text.Width = 1;
            
            var textObject = text;
            yield return textObject;
        }

        /// <summary>
        /// A null sequence yields no entities. Otherwise markers are flattened in order, giving
        /// point then text for each.
        /// </summary>
        public static IEnumerable<EntityObject> ToDXFMarkers(this IEnumerable<PointLabel> markers)
        {
            markers = markers ?? Enumerable.Empty<PointLabel>();

            return markers.SelectMany(m => ToDXFMarker(m));
        }

        /// <summary>
        /// Turns each path into an open, visible polyline coloured from the path's RGB, with a
        /// linetype built from the cleaned label and one vertex per path point, Z included. The
        /// null check runs when enumeration starts and then yields nothing.
        /// </summary>
        public static IEnumerable<EntityObject> ToDXFLines(this IEnumerable<LineworkPath> lines)
        {
            var polyLines = new List<EntityObject>();
            if (lines == null)
            {
                yield break;
            }
            foreach (var line in lines)
            {
                string lineLabel = EntityObjectRegex.Replace(line.Label, " ");

                var polyLine = new Polyline
                {
                    Color = new AciColor(line.LineColor.R, line.LineColor.G, line.LineColor.B),
                    IsClosed = false,
                    IsVisible = true,
                    Linetype = new Linetype(lineLabel, lineLabel)
                };

                var pl = polyLine;

                foreach (var pt in line.Path.Select(p => new XYZPoint(p.X, p.Y, p.Z)))
                {
                    pl.Vertexes.Add(new PolylineVertex(pt.X, pt.Y, pt.Z));
                }
                yield return pl;
            }
        }
    }
}
