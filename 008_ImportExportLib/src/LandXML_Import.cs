/*
 * Reads LandXML files into polyline layers and elevation rasters. Scan is a light pre-pass: it
 * loads the XML tree only to preset the projection object's UTM zone and elevation units from the
 * file's metadata. ImportInternal deserializes the whole file through a namespace-ignoring reader.
 * It turns surface boundaries, breaklines and alignments into polyline layers, and surface points
 * and faces into TIN data. It then picks a UTM zone, converts all coordinates to UTM, scales
 * elevations and rasterizes each TIN at PixelSize; Scan's presets only take effect when it runs
 * before this.
 */
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using CommonLib;
using CommonLib.HelperCode;
using DotSpatial.Projections;
using ImportExportLib.DotSpatial;
using ImportExportLib.ReprojectionHelpers;
using ImportExportLib.LandXML;
using ImportExportLib.LandXML.LandXMLSubClasses;
using ImportExportLib.Models;
using MapLib;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using ImportExportLib.Helpers;

namespace ImportExportLib
{
    /// <summary>
    /// Implements the single-file, reprojection, pixel-size and scan contracts. Projection and
    /// PixelSize are the inputs those contracts expose, and both raise PropertyChanged only when
    /// the value actually changes.
    /// </summary>
    public class LandXml_Import : ImportBase, INotifyPropertyChanged, IImportSingleFile, IImportNeedsUserInput, IImportWithReprojection, IImportWithPixelSize, ICanScan
    {
        public static string DefaultExtension = ".xml";
        public static string DefaultFileDialogFilter = "LandXml files (*" + DefaultExtension + ")|*" + DefaultExtension;

        /// <summary>
        /// Starts as the object returned by the factory. Scan mutates this instance in place rather
        /// than replacing it, so those updates raise no PropertyChanged, and any other holder of
        /// the same instance sees them.
        /// </summary>
        private SelectProjectionData projection = ImportFactory.GetProjectionSingleton();
        /// <summary>
        /// Cell size passed to the grid builder and to the scan-line fill of each face.
        /// ImportInternal refuses files with surfaces while this is zero or negative.
        /// </summary>
        private double pixelSize;


        public LandXml_Import()
            : base(
                () => "Land XML".Translate(),
                "LandXML", false, true, false, true)
        { }

        public string Extension => DefaultExtension;
        public string FileDialogFilter => DefaultFileDialogFilter;
        public override string Description => "A LandXML file is an XML file format for civil engineering design and survey measurement data such as points, surfaces, parcels, pipe network data and alignments".Translate();

        public event PropertyChangedEventHandler PropertyChanged;

        public SelectProjectionData Projection
        {
            get => projection;
            set
            {
                // Equals handles null on either side, so assigning the same instance, or null
                // twice, raises no event.
                if (Equals(projection, value))
                {
                    return;
                }

                projection = value;
                NotifyPropertyChanged(new PropertyChangedEventArgs(nameof(Projection)));
            }
        }

        /// <summary>
        /// This false is passed to GetSelectedProjectionInfo in ImportInternal. Elevation units are
        /// applied there through a separate scale factor instead.
        /// </summary>
        public bool SupportsUnitsReprojection => false;

        public double PixelSize
        {
            get => pixelSize;
            set
            {
                if (pixelSize == value)
                {
                    return;
                }

                pixelSize = value;
                NotifyPropertyChanged(new PropertyChangedEventArgs(nameof(PixelSize)));
            }
        }

        /// <summary>
        /// Always completes synchronously with a null string; its effect is the set of changes made
        /// to the projection object. An epsgCode that does not parse as an integer leaves the
        /// coordinate system untouched.
        /// </summary>
        public Task<string> Scan(string filename, CancellationToken cancellationToken = default)
        {
            using (Telemetry.TrackFunction(TelemetryName, "Scan"))
            {
                using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var xml = XElement.Load(fs);
                    // Only the first CoordinateSystem element anywhere in the tree is consulted.
                    var coordinateSystem = xml.FindDescendant("CoordinateSystem")?.Attribute("epsgCode")?.Value;
                    if (coordinateSystem != null && int.TryParse(coordinateSystem, NumberStyles.Integer, CultureInfo.InvariantCulture, out var epsgCode))
                    {
                        projection.CoordinateSystemType = GenericCoordinateSystemTypes.UTM;
                        var epsgProjection = ProjectionInfo.FromEpsgCode(epsgCode);
                        // Matches by zone and hemisphere only. An EPSG code whose zone is absent
                        // from the list still switches the system type to UTM but keeps the
                        // previously selected projection.
                        var proj = projection.Projections.FirstOrDefault((p) => p.Zone == epsgProjection.Zone && p.IsSouth == epsgProjection.IsSouth);
                        if (proj != null)
                        {
                            projection.SelectedProjection = proj;
                        }
                    }

                    // Takes the first descendant of the first Units element that carries
                    // linearUnit; for example, linearUnit="USSurveyFoot" maps to FEET_US below.
                    // Any value not listed in the switch leaves ElevationUnits as it was.
                    var unit = xml.FindDescendant("Units")?.Descendants().FirstOrDefault((e) => e.Attribute("linearUnit")?.Value != null)?.Attribute("linearUnit")?.Value;
                    switch (unit)
                    {
                        case "foot":
                            projection.ElevationUnits = CommonLib.HelperCode.InteropLengthUnits.FEET_INTERNATIONAL;
                            break;
                        case "USSurveyFoot":
                            projection.ElevationUnits = CommonLib.HelperCode.InteropLengthUnits.FEET_US;
                            break;
                        case "inch":
                            projection.ElevationUnits = CommonLib.HelperCode.InteropLengthUnits.INCHES;
                            break;
                        case "mile":
                            projection.ElevationUnits = CommonLib.HelperCode.InteropLengthUnits.MILES;
                            break;
                        case "millimeter":
                            projection.ElevationUnits = CommonLib.HelperCode.InteropLengthUnits.MILLIMETERS;
                            break;
                        case "centimeter":
                            projection.ElevationUnits = CommonLib.HelperCode.InteropLengthUnits.CENTIMETERS;
                            break;
                        case "meter":
                            projection.ElevationUnits = CommonLib.HelperCode.InteropLengthUnits.METERS;
                            break;
                        case "kilometer":
                            projection.ElevationUnits = CommonLib.HelperCode.InteropLengthUnits.KILOMETERS;
                            break;
                    }

                    return Task.FromResult<string>(null);
                }
            }
        }

        /// <summary>
        /// All the work is done before the returned task is created, so it runs synchronously on
        /// the caller's thread; cancellationToken and progressChanged are not consulted.
        /// </summary>
        internal override Task<ImportResults> ImportInternal(string filename, Tracker tracker, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
        {
            // A Proj4System selection is built from the stored Proj4 string. Otherwise the
            // selection is resolved with the current UTM zone and hemisphere as context.
            var projInfo = Projection.CoordinateSystemType == GenericCoordinateSystemTypes.Proj4System
                ? ProjectionInfo.FromProj4String(Projection.SelectedProj4)
                : Projection.GetSelectedProjectionInfo(UtmManager.UTMZone, UtmManager.UTMNS, SupportsUnitsReprojection);
            string warningMessage = null;
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var xs = new XmlSerializer(typeof(LandXMLFormat));
                using (var xml = new NamespaceIgnorantXmlTextReader(fs))
                {
                    // If the file does not fit the LandXMLFormat model, deserialization throws
                    // rather than returning an error result.
                    var landxml = (LandXMLFormat)xs.Deserialize(xml);
                    var layers = new List<ImportPointsLayer>();
                    var surfaces = new List<LandXMLSurface>();
                    foreach (var surface in landxml.Surfaces.Surface.ToList())
                    {
                        // Keys are the file's point ids minus one, so they line up with the face
                        // indices, which are shifted the same way below.
                        var points = new Dictionary<int, XYZPoint>();
                        var faces = new List<int[]>();
                        surfaces.AddR(new LandXMLSurface()
                        {
                            Name = surface.Name,
                            Description = surface.Desc,
                            Points = points,
                            Faces = faces,
                            State = surface.State
                        });

                        foreach (var p in surface.Definition.Pnts.P)
                        {
                            // A duplicate id makes Dictionary.Add throw, and a non-numeric id
                            // makes int.Parse throw; either aborts the whole import.
                            var id = int.Parse(p.Id, NumberStyles.Integer, CultureInfo.InvariantCulture);
                            // The text is split on single spaces, with the first value used as Y
                            // and the second as X, so "5000 300 12" becomes X=300, Y=5000, Z=12.
                            // Each point must carry three values.
                            var xyz = p.Text.Split(' ');
                            var x = double.Parse(xyz[1], CultureInfo.InvariantCulture);
                            var y = double.Parse(xyz[0], CultureInfo.InvariantCulture);
                            var z = double.Parse(xyz[2], CultureInfo.InvariantCulture);
                            points.Add(id - 1, new XYZPoint(x, y, z));
                        }

                        foreach (var f in surface.Definition.Faces.F)
                        {
                            if (f.I?.Equals("1", StringComparison.Ordinal) == true)
                            {
                                continue;
                            }

                            // Example: face text "1 2 3" becomes indices [0, 1, 2], which are keys
                            // into the points dictionary above.
                            var faceA = f.Text.Split(' ').Select((s) => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture) - 1).ToArray();
                            faces.Add(faceA);
                        }

                        // The counter only advances for boundaries that have neither a name nor a
                        // description, so unnamed ones are numbered 0, 1, 2 within each surface.
                        var k = 0;
                        // Each boundary becomes its own layer tagged Boundary whatever its state,
                        // whereas breaklines are filtered below.
                        foreach (var boundary in surface.SourceData.Boundaries.Boundary)
                        {
                            var pl = layers.AddR(new ImportPointsLayer() { LineType = ImportPointsType.Boundary });
                            pl.Name = boundary.Name ?? boundary.Desc ?? "Boundary".Translate() + " " + k++;

                            var pts = toPoints(boundary);
                            // A boundary with no parsable points still produces a layer, just an
                            // empty one.
                            if (pts != null && pts.Any())
                            {
                                pl.Points.Add(pts);
                            }
                        }

                        k = 0;
                        // Only breaklines whose state passes ShouldBeIncluded become Linework
                        // layers.
                        foreach (var breakline in surface.SourceData.Breaklines.Breakline.Where((s) => s.State.ShouldBeIncluded()))
                        {
                            var pl = layers.AddR(new ImportPointsLayer() { LineType = ImportPointsType.Linework });
                            pl.Name = breakline.Name ?? breakline.Desc ?? "Breakline".Translate() + " " + k++;

                            var pts = toPoints(breakline);
                            if (pts?.Any() == true)
                            {
                                pl.Points.Add(pts);
                            }
                        }
                    }

                    // Alignment numbering runs across all alignments in the file, not per surface.
                    var i = 0;
                    foreach (var alignment in landxml.Alignments.Alignment)
                    {
                        var pl = layers.AddR(new ImportPointsLayer() { LineType = ImportPointsType.Linework });
                        pl.Name = alignment.Name ?? alignment.Desc ?? "Alignment".Translate() + " " + i++;

                        // The polyline currently being extended; it stays null until the first
                        // usable element starts one.
                        List<XYZPoint> list = null;
                        foreach (var el in alignment.CoordGeom.Elements)
                        {
                            var st = getPoint(el.Start);
                            var en = getPoint(el.End);
                            // Elements whose start or end text can't be read as at least two
                            // numbers are dropped.
                            if (st == null || en == null)
                            {
                                continue;
                            }

                            // When an element does not begin where the current polyline ends, a
                            // new polyline is opened in the same layer at this element's start
                            // point. The first element always opens one, since list is still null.
                            if (list?.Last() != st)
                            {
                                list = pl.Points.AddR(new List<XYZPoint>() { st });
                            }

                            switch (el)
                            {
                                case Line l:
                                    list.Add(en);
                                    break;
                                case Spiral s:
                                    // The spiral itself is not traced; it is replaced by a
                                    // straight segment to its end. warningMessage is overwritten
                                    // each time, so only the last warning of the import is
                                    // returned.
                                    warningMessage = "Unsupported line type encountered ({0}: {1}).".Translate(el, s.SpiType);
                                    list.Add(en);
                                    break;
                                case Curve c:
                                    var crvType = c.CrvType;
                                    switch (crvType)
                                    {
                                        case Curve.CurveType.Arc:
                                            // The radius is measured from the start point, and the
                                            // end point is taken to lie at that same distance.
                                            var center = getPoint(c.Center);
                                            var radius = st.DistanceBetween(center);
                                            // Arcs with a radius under 0.01 get no intermediate
                                            // points, only the end point added after the switch.
                                            if (radius >= .01)
                                            {
                                                var v1 = st - center;
                                                var v2 = en - center;
                                                var cross = Vector3D.CrossProduct(v1, v2);
                                                // The angle comes from the length of the cross
                                                // product of the two radius vectors divided by the
                                                // radius squared.
                                                var theata = Math.Asin(cross.Length / (radius * radius));
                                                // The sign is then adjusted from the rotation
                                                // direction, because it sets the direction of each
                                                // rotation step below.
                                                if (c.Rot == Curve.Chirality.None && theata < 0)
                                                {
                                                    theata = -theata;
                                                }
                                                else if (c.Rot == Curve.Chirality.CounterClockwise && theata > 0)
                                                {
                                                    theata = -theata;
                                                }

                                                var theataAbs = Math.Abs(theata);
                                                // The number of pieces is the smallest of 15, the
                                                // arc length divided by 0.2, and one more than the
                                                // angle divided by 0.07. Example: angle 0.5 rad and
                                                // radius 10 give min(15, 25, 1 + 7) = 8.
                                                var nSub = Math.Min(15, Math.Min((int)((theataAbs * radius) / .2), 1 + (int)Math.Floor(theataAbs / .07)));
                                                // With one piece or fewer, the arc is drawn as a
                                                // straight chord to the end point.
                                                if (nSub > 1)
                                                {
                                                    var step = theata / nSub;
                                                    var v1Rad = v1.ToRadians();
                                                    // Steps j = 0 to nSub - 1 rotate the start radius
                                                    // around the center by j times the step, so j = 0
                                                    // reproduces the start point; the end point itself
                                                    // is appended after the switch.
                                                    for (var j = 0; j < nSub; j++)
                                                    {
                                                        var theataEnd = (step * j);
                                                        list.Add(center + v1.RotateIn2dRadians(theataEnd));
                                                    }
                                                }
                                            }

                                            break;
                                        case Curve.CurveType.Chord:
                                        default:
                                            // Chord curves, and any other type, keep only the
                                            // straight segment to the end point, along with a
                                            // warning.
                                            warningMessage = "Unsupported curve type encountered ({0}).".Translate(crvType);
                                            break;
                                    }

                                    list.Add(en);
                                    break;
                                case IrregularLine il:
                                    // The intermediate points of an irregular line come from its
                                    // own point list, followed by the element's end point.
                                    var pts = toPoints(il);
                                    if (pts?.Any() == true)
                                    {
                                        list.AddRange(pts);
                                    }

                                    list.Add(en);
                                    break;
                            }
                        }
                    }

                    // This query is deferred. It is enumerated again after the coordinates are
                    // replaced, so the Z scaling below sees the converted points, not the
                    // originals.
                    var projPoints = layers.SelectMany((p) => p.Points.SelectMany((pp) => pp)).Concat(surfaces.SelectMany((p) => p.Points.Values));
                    // An empty file is reported before the projection is checked.
                    if (!projPoints.Any())
                    {
                        return Task.FromResult(ImportResults.Error(ImportBase.EmptyFileMessage, null, null));
                    }

                    if (projInfo == null)
                    {
                        return Task.FromResult(ImportResults.Error("Please specify the source projection.".Translate(), this, filename));
                    }

                    // A UTM source with a known zone sets the working zone directly; any other
                    // projection decides the zone from the average position.
                    if (projInfo.IsUtm() && projInfo.Zone != null)
                    {
                        // If the zone can't be adopted, the import fails and the tracker is marked
                        // unsuccessful.
                        if (!UtmManager.SetUTMZoneIfRequired(projInfo.Zone.Value, projInfo.IsSouth ? "S" : "N"))
                        {
                            tracker.Success = false;
                            return Task.FromResult(ImportResults.Error(
                                "Can't import the file, it's too far away from current data.".Translate(),
                                this,
                                filename));
                        }
                    }
                    else
                    {
                        var projPointList = projPoints.ToList();
                        var midPoint = DotSpatialHelpers.Reproject(new Point(projPointList.Average((p) => p.X), projPointList.Average((p) => p.Y)), projInfo, ProjectionHelpers.GetLLProjection()); // all the points are near each other so doing the average of all points and 2 projections doesn't matter
                        // The average position, now in latitude/longitude, chooses or checks the
                        // UTM zone.
                        if (!UtmManager.SetUTMZoneIfRequired(midPoint))
                        {
                            tracker.Success = false;
                            return Task.FromResult(ImportResults.Error(
                                "Can't import the file, it's too far away from current data.".Translate(),
                                this,
                                filename));
                        }
                    }

                    // Meters per elevation unit. It is applied only to Z, because horizontal units
                    // come from the projection.
                    var mult = Units.LengthScaleMeters(Projection.ElevationUnits);
                    foreach (var pl in layers)
                    {
                        for (var j = 0; j < pl.Points.Count; ++j)
                        {
                            // Each polyline list is replaced by its UTM-converted counterpart,
                            // keeping the list order.
                            pl.Points[j] = UtmManager.Convert2Utm(pl.Points[j], projInfo);
                        }
                    }

                    foreach (var surface in surfaces)
                    {
                        // The keys are copied first so that the dictionary can be written to while
                        // looping.
                        foreach (var k in surface.Points.Keys.ToList())
                        {
                            surface.Points[k] = UtmManager.Convert2Utm(surface.Points[k], projInfo);
                        }
                    }

                    // Points without Z, such as those read from 2D point lists, have no elevation
                    // and are not scaled.
                    foreach (var p in projPoints.Where((p) => p.HasZ))
                    {
                        p.Z = p.Z * mult;
                    }

                    // The pixel-size check comes after conversion, and only files that contain
                    // surfaces need it.
                    if (surfaces.Any() && PixelSize <= 0)
                    {
                        return Task.FromResult(ImportResults.Error(ImportBase.PixelSizeErrorMessage, this, filename));
                    }

                    // One extent covers every surface, so all rasters share the same envelope and
                    // grid size. The extent is empty when there are no surfaces.
                    var rect = surfaces.Any() ? surfaces.SelectMany((p) => p.Points.Values).GetExtent2D() : new Rect();
                    var rasters = new List<ImportRasterLayer>();
                    foreach (var surface in surfaces)
                    {
                        // rect is passed by reference and may be adjusted to fit the grid. Cells
                        // start at double.MaxValue, and that value remains wherever no face covers
                        // a cell.
                        var raster = GridHelpers.InitializeGridBasedonEnvelope(ref rect, double.MaxValue, PixelSize);
                        foreach (var f in surface.Faces)
                        {
                            // Each face needs at least three indices that exist in the points
                            // dictionary; otherwise the lookup or the array access throws.
                            var pts = f.Select((p) => surface.Points[p]).ToArray();
                            var ptsp = new List<Point>() { pts[0].ToPoint(), pts[1].ToPoint(), pts[2].ToPoint() };
                            foreach (var pt in PolygonMath.GetPointsWithinPolygonByScanLineOblique(ptsp, PixelSize))
                            {
                                // The elevation of each cell is interpolated on the plane through
                                // the face's three corners.
                                var ptZ = PlaneHelpers.ValueOn3PointPlaneByNormal(pt, ptsp[0], ptsp[1], ptsp[2], pts[0].Z, pts[1].Z, pts[2].Z);
                                var loc = GridHelpers.GetGridLocation(rect, raster, pt);
                                // Where faces overlap, the face processed later overwrites the
                                // cell.
                                raster[loc.X, loc.Y] = ptZ;
                            }

                            // A fourth corner makes a quad, which is split into triangles 0-1-2
                            // and 0-2-3. Corners beyond the fourth are ignored.
                            if (pts.Length > 3)
                            {
                                ptsp = new List<Point>() { pts[0].ToPoint(), pts[2].ToPoint(), pts[3].ToPoint() };
                                foreach (var pt in PolygonMath.GetPointsWithinPolygonByScanLineOblique(ptsp, PixelSize))
                                {
                                    var ptZ = PlaneHelpers.ValueOn3PointPlaneByNormal(pt, ptsp[0], ptsp[1], ptsp[2], pts[0].Z, pts[2].Z, pts[3].Z);
                                    var loc = GridHelpers.GetGridLocation_Obsolete(rect, raster, pt);
                                    raster[loc.X, loc.Y] = ptZ;
                                }
                            }
                        }

                        // Both the raster type and the layer type come from the surface. The UTM
                        // zone recorded is the one settled above.
                        rasters.Add(
                            new ImportRasterLayer()
                            {
                                Name = surface.Name,
                                Raster = new RasterStoreFast()
                                {
                                    Grid = raster,
                                    Envelope = rect,
                                    LayerType = surface.LayerType,
                                    RasterName = surface.Name,
                                    UTMZone = UtmManager.UTMZone,
                                    UTMNS = UtmManager.UTMNS
                                },
                                RasterType = surface.LayerType
                            });
                    }

                    return Task.FromResult(new ImportResults()
                    {
                        Rasters = rasters,
                        PointLayers = layers,
                        WarningMessage = warningMessage,
                    });

                    // A local copy of the static parser below, which it shadows inside this
                    // method. It uses the same coordinate order and the same null return.
                    XYZPoint getPoint(PointType pnt)
                    {
                        var t = pnt.Text.Trim().Split(' ');
                        if (t.Length >= 2 && t[1].TryParseDoubleInvariant(out var x) && t[0].TryParseDoubleInvariant(out var y))
                        {
                            var pt = new XYZPoint(x, y);
                            if (t.Length >= 3 && t[2].TryParseDoubleInvariant(out var z))
                            {
                                pt.Z = z;
                            }

                            return pt;
                        }

                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the 3D list and falls back to the 2D list only when there is no 3D text; both read
        /// Y first. Tokens are taken in whole groups, so "10 20 5 11 21" drops the trailing pair
        /// and gives one point, X=20, Y=10, Z=5. Groups that fail to parse are skipped, and the
        /// result is an empty list when neither list exists.
        /// </summary>
        private static List<XYZPoint> toPoints(IHasPointLists pointListHaver)
        {
            var pts = new List<XYZPoint>();

            var pl = pointListHaver.PntList3D;
            if (pl != null)
            {
                var list = pl.Trim().Split(' ');
                var l = (list.Length / 3) * 3;
                for (var i = 0; i < l; i += 3)
                {
                    if (list[i + 1].TryParseDoubleInvariant(out var x) && list[i].TryParseDoubleInvariant(out var y) && list[i + 2].TryParseDoubleInvariant(out var z))
                    {
                        pts.Add(new XYZPoint(x, y, z));
                    }
                }
            }
            else if ((pl = pointListHaver.PntList2D) != null)
            {
                var list = pl.Trim().Split(' ');
                var l = (list.Length / 2) * 2;
                for (var i = 0; i < l; i += 2)
                {
                    if (list[i + 1].TryParseDoubleInvariant(out var x) && list[i].TryParseDoubleInvariant(out var y))
                    {
                        pts.Add(new XYZPoint(x, y));
                    }
                }
            }

            return pts;
        }

        /// <summary>
        /// Reads "Y X [Z]" text into a point; for example, "200 100" gives X=100, Y=200 with no Z.
        /// Returns null when fewer than two numbers parse, and ignores a third value that does not
        /// parse.
        /// </summary>
        internal static XYZPoint getPoint(PointType pnt)
        {
            var t = pnt.Text.Trim().Split(' ');
            if (t.Length >= 2 && t[1].TryParseDoubleInvariant(out var x) && t[0].TryParseDoubleInvariant(out var y))
            {
                var pt = new XYZPoint(x, y);
                if (t.Length >= 3 && t[2].TryParseDoubleInvariant(out var z))
                {
                    pt.Z = z;
                }

                return pt;
            }

            return null;
        }

        [NotifyPropertyChangedInvocator]
        protected void NotifyPropertyChanged(PropertyChangedEventArgs eventArgs) => PropertyChanged?.Invoke(this, eventArgs);

        /// <summary>
        /// Reports an empty namespace for every node, so XmlSerializer matches elements to the
        /// LandXMLFormat model whatever namespace the file declares.
        /// </summary>
        public class NamespaceIgnorantXmlTextReader : XmlTextReader
        {
            public NamespaceIgnorantXmlTextReader(Stream reader) : base(reader)
            {
                // A null resolver keeps the reader from fetching external resources referenced by
                // the document.
                XmlResolver = null;
            }

            public override string NamespaceURI
            {
                get
                {
                    return string.Empty;
                }
            }
        }
    }
}
