/*
 * Builds and holds the drawable shapes (circles, rectangles, diamonds, polylines, triangles and
 * text) for the annotation layers of the LorvaLio design, from domain objects such as drains,
 * guide and boundary lines, regions, linework, contours, terraces, raster grids, markers and
 * flow-path points. The static create methods turn a source collection into MyShape instances;
 * most are iterators, so no shape is built until the caller enumerates the result. The instance
 * Update and redraw methods clear one of the lists in place and refill it from the matching create
 * method. getExtent reads point Tags and line extents from these lists, plus the app-wide point
 * labels, to size the view.
 */
using CommonLib.HelperCode;
using WelveRix.Helpers;
using MapLib;
using Shapes;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using TrackMap3D;


namespace WelveRix.Models
{
    /// <summary>
    /// Class to store the different shapes used to display annotations for LorvaLio design.
    /// </summary>
    internal class AnnotationShapes
    {
        /// <summary>
        /// Each list holds ready-to-draw shapes for one layer. Regions, Linework, Contour and
        /// Terrace are cleared and refilled by the methods below; no method here writes the other
        /// lists.
        /// </summary>
        public IList<MyCircle> CircleGuides = new List<MyCircle>();
        /// <summary>
        /// getExtent measures this list through getPointsExtent, which needs the first shape's Tag
        /// to be a Point; createElevationPoint sets it.
        /// </summary>
        public IList<MyShape> ElevationPoints { get; set; } = new List<MyShape>();
        public List<MyShape> DrainPoints = new List<MyShape>();
        public List<MyShape> BoundaryPoints = new List<MyShape>();
        public List<MyShape> DrainLines = new List<MyShape>();
        public List<MyShape> ElevationGrid = new List<MyShape>();
        public List<MyShape> FlowPaths { get; set; } = new List<MyShape>();
        public List<MyShape> BoundaryLines = new List<MyShape>();
        public List<MyShape> GuideLines = new List<MyShape>();
        public IList<MyShape> PatternDrainLinesPreview = new List<MyShape>();
        public IList<MyShape> Contour = new List<MyShape>();
        public IList<MyShape> Terrace = new List<MyShape>();
        public IList<MyShape> Regions = new List<MyShape>();
        public IList<MyShape> Linework = new List<MyShape>();


        /// <summary>
        /// Gets all shapes in all the different collections.
        /// </summary>
        public IEnumerable<MyShape> AllShapes => Regions.Concat(PatternDrainLinesPreview).Concat(Contour).Concat(Terrace)
            .Concat(Linework).Concat(CircleGuides).Concat(FlowPaths)
            .Concat(ElevationPoints).Concat(ElevationGrid).Concat(DrainPoints).Concat(DrainLines).Concat(BoundaryPoints).Concat(BoundaryLines).Concat(GuideLines);

        /// <summary>
        /// Gets all shapes in all the different collections except the annotation shapes. 
        /// This is used for DrainLayout and FlowPaths steps, because annotations are fully redrawn during those modes 
        /// since they don't have their own individual SourceName for each annotation type.
        /// </summary>
        public IEnumerable<MyShape> AllShapesExceptAnnotation => Regions.Concat(PatternDrainLinesPreview)
            .Concat(ElevationPoints).Concat(DrainPoints).Concat(BoundaryPoints).Concat(BoundaryLines).Concat(GuideLines);

        /// <summary>
        /// Creates a collection of elevation point shapes of type MyShape for a collection of shapeCircles of type ShapeCircle.
        /// </summary>
        internal static IEnumerable<MyShape> createElevationPoints(IEnumerable<ShapeCircle> shapeCircles, RawDataModes pointMode, byte opacity = 255)
        {
            // If shapeCircles are null, just return null.
            // This makes checks for null ElevationPoints in many functions that use them not neccessary,
            // because if shapeCircles are null, they will just set ElevationPoints = null and return.

            if (shapeCircles == null)
                return null;

            // Select and return all shapeCircles converted into MyShapes.
            return shapeCircles.Select(shapeCircle => createElevationPoint(shapeCircle, pointMode, opacity));
        }

        /// <summary>
        /// Converts an elevation point shape (ShapeCircle) into a MyShape.
        /// </summary>
        internal static MyShape createElevationPoint(ShapeCircle shapeCircle, RawDataModes pointMode, byte opacity = 255)
        {
            // The circle's bounding-box width becomes the marker size, and its fill colour becomes
            // the marker colour.
            return createElevationPoint(pointMode, shapeCircle.Center, width: shapeCircle.BoundingBox.Width, color: shapeCircle.FillBrush.Color, opacity: opacity);
        }

        /// <summary>
        /// Chooses the marker shape from the raw-data mode and stores the centre in Tag so that
        /// getPointsExtent can measure the shape later.
        /// </summary>
        internal static MyShape createElevationPoint(RawDataModes pointMode, System.Windows.Point center, double width, Color color, byte opacity = 255)
        {
            // Color is a struct, so this changes only the local copy. The default opacity of 255
            // makes the marker fully opaque whatever alpha the caller's colour had.
            color.A = opacity;

            switch (pointMode)
            {
                // Elevations mode gives a circle, DrainPaths a square, and any other mode a
                // diamond.
                case RawDataModes.Elevations:
                    var circle = new MyCircle(center, width: width, color: color);
                    circle.Tag = center;
                    return circle;

                case RawDataModes.DrainPaths:
                    // The square is centred on the point. For example, centre (10,10) with width 2
                    // gives Rect(9,9,2,2).
                    var rectangle = new MyRectangle(new System.Windows.Rect(center.X - width / 2, center.Y - width / 2, width, width), color: color);
                    rectangle.Tag = center;
                    return rectangle;

                default:
                    var diamond = new MyDiamond(center, width: width, color: color);
                    diamond.Tag = center;
                    return diamond;
            }
        }

        /// <summary>
        /// Gets the extent (System.Windows.Rect) of all the different shapes combined.
        /// </summary>
        internal Rect getExtent()
        {
            // Combines the extents of elevation, drain and boundary points, the project's point
            // labels and linework. Only these five sources count, so contours, terraces, regions
            // and drain lines do not widen the view.
            var shapesRect = getPointsExtent(ElevationPoints);
            var drainsRect = getPointsExtent(DrainPoints);
            var boundariesRect = getPointsExtent(BoundaryPoints);
            // Point labels come from the global AppModel project variables, not from this
            // instance.
            var pointLabelsRect = getPointsExtentByPoints(AppModel.Instance.ProjectVariables.PointLabels.Select(p => p.Position).ToList());
            var linesRect = Rect.Empty;
            if (Linework?.Any() == true)
            {
                // Rect.Union on an empty rect gives the other rect, so starting from Rect.Empty
                // builds the bounding box of all linework extents.
                foreach (var rect in Linework.Select(l => l.Extent))
                {
                    linesRect.Union(rect);
                }
            }

            // This returns Rect.Empty only when every source is empty. Otherwise the unions below
            // skip the empty parts, so an empty shapesRect still grows to cover the others.
            if (shapesRect.IsEmpty && drainsRect.IsEmpty && boundariesRect.IsEmpty && pointLabelsRect.IsEmpty && linesRect.IsEmpty) return Rect.Empty;
            shapesRect.Union(drainsRect);
            shapesRect.Union(boundariesRect);
            shapesRect.Union(pointLabelsRect);
            shapesRect.Union(linesRect);
            return shapesRect;
        }

        /// <summary>
        /// Computes the axis-aligned bounding box of the points' X and Y, ignoring Z. A null or
        /// empty list gives Rect.Empty.
        /// </summary>
        internal Rect getPointsExtentByPoints(List<XYZPoint> points)
        {
            if (points == null || points.Count == 0)
                return Rect.Empty;
            double minX, maxX, minY, maxY;
            minX = points[0].X;
            maxX = minX;
            minY = points[0].Y;
            maxY = minY;

            foreach (var p in points)
            {
                // else-if is enough because min and max both start at the first point, so one
                // value can't be below the min and above the max at once.
                if (p.X < minX)
                    minX = p.X;
                else if (p.X > maxX)
                    maxX = p.X;

                if (p.Y < minY)
                    minY = p.Y;
                else if (p.Y > maxY)
                    maxY = p.Y;
            }

            // Example: the points (1,5), (4,2) and (3,7) give Rect(1,2,3,5). A single point gives
            // a zero-size rect at that point, which is not Rect.Empty.
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// Gets the extent (System.Windows.Rect) of a collection of shapes of type MyShape.
        /// </summary>
        internal Rect getPointsExtent(IList<MyShape> shapes)
        {
            // Works only on shapes whose Tag holds their centre as a Point, as set by
            // createElevationPoint.
            if (shapes == null || !shapes.Any()) return Rect.Empty;

            // Gets the Tag off the first shape as a System.Windows.Point. If the Tag is not a Point, just return an empty rectangle.
            Point firstPoint;

            // Only the first Tag is type-checked. A non-Point there makes the whole list report no
            // extent.
            if (shapes[0].Tag is Point)
                firstPoint = (Point)shapes[0].Tag;
            else
                return Rect.Empty;

            // Sets the primary cordinates to the first point.
            var minX = firstPoint.X;
            var maxX = minX;
            var minY = firstPoint.Y;
            var maxY = minY;

            // Iterate through every shape starting at [1], since we did [0] above
            // and get its Tag as a Point.  Then if x or y are less than the first point,
            // make that the new min or max.  Otherwise just skip the x or y.
            for (var i = 1; i < shapes.Count; i++)
            {
                // This cast takes every later Tag to be a Point as well.
                var p = (Point)shapes[i].Tag;
                if (p.X < minX)
                    minX = p.X;
                else if (p.X > maxX)
                    maxX = p.X;
                if (p.Y < minY)
                    minY = p.Y;
                else if (p.Y > maxY)
                    maxY = p.Y;
            }

            // Builds the new Rect with the x, y and new width and height.
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// Lazily yields the shapes for each drain in this order: an optional auto-drain polyline,
        /// the simplified drain polyline, a circle marking its first point, an optional name label
        /// and an optional bank-bottom outline. Drains with fewer than two RealPoints are skipped.
        /// </summary>
        internal static IEnumerable<MyShape> createDrainLineShapes(IEnumerable<DrainLine> drainLines, DrainLine selectedDrain, LorvaLioWizardSteps currentStep, LorvaLioDesignTypes currentDesignType, bool drawTextLabels = false, bool showDrainBottomPolygon = true)
        {
            // Initialize your datastore
            var selectedColor = Color.FromArgb(252, 200, 00, 255);
            // Selection highlighting applies in the Review step or for SurfaceDrains designs. In
            // any other case every drain gets the default colour and size.
            var shouldShowSelected = currentStep == LorvaLioWizardSteps.Review || currentDesignType == LorvaLioDesignTypes.SurfaceDrains;

            // Create a MyShapes for each drain
            foreach (var drain in drainLines ?? Enumerable.Empty<DrainLine>())
            {
                // Do your validation here
                if (drain == null || drain.RealPoints?.Skip(1)?.Any() != true)
                    continue;

                // A selected drain is drawn thicker only outside Review. With the default width of
                // 0.7, it is 2.8 wide with a 5.6 end marker, but stays 0.7 and 1.4 in Review,
                // where only its colour changes.
                var endpointMultiple = currentStep == LorvaLioWizardSteps.Review ? 1 : 4;
                var isSelected = shouldShowSelected && drain == selectedDrain;
                var color = isSelected ? selectedColor : DrainLine.DefaultDrainColour;
                var width = isSelected ? _defaultWidth * endpointMultiple : _defaultWidth;
                var endMarkerSize = isSelected ? _defaultEndMarkerSize * endpointMultiple : _defaultEndMarkerSize;

                // The list is materialised so the start marker below can use the first
                // unsimplified point.
                var realPoints = drain.RealPoints.To2dPoints<double>().ToList();
                // Douglas-Peucker drops points whose deviation is within the 0.05 tolerance, which
                // reduces the vertex count for drawing.
                var simpleShapes = LineSimplifier.DouglasPeuckerReduction(realPoints, DOUGLASPEUCKER_REDUCTION_THRESHOLD);

                // Build the auto drain if it is available
                if (drain.AutoDrainRawPoints?.Any() == true)
                {
                    // The auto-drain line keeps its fixed colour but takes the width of the drain,
                    // selection scaling included.
                    var simpleShapesAuto = LineSimplifier.DouglasPeuckerReduction(drain.AutoDrainRawPoints.To2dPoints<double>(), DOUGLASPEUCKER_REDUCTION_THRESHOLD);
                yield return new MyPolyline(simpleShapesAuto, DrainLine.RawAutoDrainColour, width);
                }

                // Yield the drain
                yield return new MyPolyline(simpleShapes, color, width);
                // The start marker is centred on the first real point, using the
                // selection-dependent size and colour.
                yield return new MyCircle(realPoints.First(), endMarkerSize, color);

                // Add the drain name text if needed
                if (drawTextLabels && !string.IsNullOrEmpty(drain.Name))
                {
                    // The label sits on the middle entry of Points, not RealPoints. For example, 5
                    // points give index floor(5/2)=2.
                    var text = new MyText(drain.Name,
                        drain.Points[(int)Math.Floor(drain.Points.Count / 2.0)].ToPoint(),
                        _labelsFont, _labelsSizeM,
                        0, 0,
                        Colors.White, true, false);
                    yield return text;
                }

                // Add the BBP
                if (drain.BankBottomPolygon != null && showDrainBottomPolygon && drain.BankBottomPolygon.CountIsGreaterOrEqualTo(2))
                {
                    // The bank-bottom polygon needs at least two points and is simplified as a
                    // ring. It is always blue at the default width, even when its drain is
                    // selected.
                    var bbpShapes = LineSimplifier.DouglasPeuckerRingReduction(drain.BankBottomPolygon, DOUGLASPEUCKER_REDUCTION_THRESHOLD);
                    yield return new MyPolyline(bbpShapes, Colors.Blue, _defaultWidth);
                }
            }
        }

        /// <summary>
        /// Same shape sequence as createDrainLineShapes, but for PDF output. The colours never
        /// depend on selection, lines use the 1.2 PDF width, and the end marker keeps the on-screen
        /// size of 1.4.
        /// </summary>
        internal static IEnumerable<MyShape> createDrainLineShapesForPdf(IEnumerable<DrainLine> drainLines, DrainLine selectedDrain, LorvaLioWizardSteps currentStep, LorvaLioDesignTypes currentDesignType, bool drawTextLabels = false, bool showDrainBottomPolygon = true)
        {
            // Create a MyShapes for each drain
            foreach (var drain in drainLines ?? Enumerable.Empty<DrainLine>())
            {
                // Do your validation here
                if (drain == null || drain.RealPoints?.Skip(1)?.Any() != true)
                    continue;

                var realPoints = drain.RealPoints.To2dPoints<double>().ToList();
                
                var simpleShapes = LineSimplifier.DouglasPeuckerReduction(realPoints, DOUGLASPEUCKER_REDUCTION_THRESHOLD);

                // Build the auto drain if it is available
                if (drain.AutoDrainRawPoints?.Any() == true)
                {
                    var simpleShapesAuto = LineSimplifier.DouglasPeuckerReduction(drain.AutoDrainRawPoints.To2dPoints<double>(), DOUGLASPEUCKER_REDUCTION_THRESHOLD);
                    yield return new MyPolyline(simpleShapesAuto, DrainLine.RawAutoDrainColour, _defaultWidthForPdf);
                }

                // Yield the drain
                yield return new MyPolyline(simpleShapes, DrainLine.DefaultDrainColour, _defaultWidthForPdf);
                yield return new MyCircle(realPoints.First(), _defaultEndMarkerSize, DrainLine.DefaultDrainColour);

                // Add the drain name text if needed
                if (drawTextLabels && !string.IsNullOrEmpty(drain.Name))
                {
                    var text = new MyText(drain.Name,
                        drain.Points[(int)Math.Floor(drain.Points.Count / 2.0)].ToPoint(),
                        _labelsFont, _labelsSizeM,
                        0, 0,
                        Colors.White, true, false);
                    yield return text;
                }

                // Add the BBP
                if (drain.BankBottomPolygon != null && showDrainBottomPolygon && drain.BankBottomPolygon.CountIsGreaterOrEqualTo(2))
                {
                    var bbpShapes = LineSimplifier.DouglasPeuckerRingReduction(drain.BankBottomPolygon, DOUGLASPEUCKER_REDUCTION_THRESHOLD);
                    yield return new MyPolyline(bbpShapes, Colors.Blue, _defaultWidthForPdf);
                }
            }
        }


        /// <summary>
        /// Lazily yields one unsimplified polyline per guide line, with no end markers.
        /// </summary>
        internal static IEnumerable<MyShape> createGuideLineShapes(IEnumerable<GuideLine> guideLines)
        {
            // Initialize your datastore
            var unselectedColor = Color.FromArgb(128, 000, 00, 255);
            var defaultWidth = 0.5;
            var defaultEndMarkerSize = defaultWidth * 2;
            var selectedColor = Color.FromArgb(252, 200, 00, 255);

            var centerLineColor = Color.FromRgb(255, 000, 000);

            var centerLineName = "C0";

            // Create a MyShapes for each guideline
            foreach (var line in guideLines ?? Enumerable.Empty<GuideLine>())
            {
                // Do your validation here
                if (line == null || !line.Points?.Skip(0)?.Any() == true)
                    continue;

                var endpointMultiple = 4;
                var isSelected = line.IsSelected;

                // A selected line is orange. Otherwise the line named "C0" is red and any other
                // line is semi-transparent blue.
                var color = isSelected ? selectedColor : line.Name == centerLineName ? centerLineColor : unselectedColor;
                // Selected guide lines are 0.5 × 4 = 2.0 wide; all others are 0.5 wide.
                var width = isSelected ? defaultWidth * endpointMultiple : defaultWidth;

                var realPoints = line.Points.To2dPoints<double>().ToList();

                // Yield the guideline
                yield return new MyPolyline(realPoints, color, width);
            }
        }

        /// <summary>
        /// Lazily yields a simplified polyline and a start circle for each boundary line with at
        /// least two points.
        /// </summary>
        internal static IEnumerable<MyShape> createBoundaryLineShapes(IEnumerable<BoundaryLine> BoundaryLines)
        {
            // Initialize your datastore
            var defaultWidth = 1.0;
            var defaultEndMarkerSize = defaultWidth * 2;
            var selectedColor = Color.FromRgb(255, 00, 00);

            // Create a MyShapes for each boundary line
            foreach (var line in BoundaryLines ?? Enumerable.Empty<BoundaryLine>())
            {
                // Do your validation here
                if (line == null || line.Points?.Skip(1)?.Any() != true)
                    continue;

                var endpointMultiple = 2;
                var isSelected = line.IsSelected;

                // Selected: red, width 2.0, marker 4.0. Unselected: BoundaryLineColor, width 1.0,
                // marker 2.0.
                var color = isSelected ? selectedColor : BoundaryLineColor;
                var width = isSelected ? defaultWidth * endpointMultiple : defaultWidth;
                var endMarkerSize = isSelected ? defaultEndMarkerSize * endpointMultiple : defaultEndMarkerSize;

                var realPoints = line.Points.To2dPoints<double>().ToList();
                var simpleShapes = realPoints.ToList();

                // Simplify the boundary line
                simpleShapes = LineSimplifier.DouglasPeuckerReductionMaybeRing(simpleShapes, DOUGLASPEUCKER_REDUCTION_THRESHOLD);

                // Yield the boundary line
                yield return new MyPolyline(simpleShapes, color, width);
                yield return new MyCircle(realPoints.First(), endMarkerSize, color);
            }
        }

        /// <summary>
        /// Builds an outline polyline and, where the region's output raster has a value, a label
        /// for every clump of every region passed in. Shapes and labels are returned together so
        /// the caller can place the labels.
        /// </summary>
        internal static (IList<MyShape>, List<PointLabel>) createRegionShapes(IEnumerable<PolyRegion> activeRegions)
        {
            List<MyShape> shapes = new List<MyShape>();
            List<PointLabel> labels = new List<PointLabel>();

            foreach (var region in activeRegions)
            {
                var clumpsOutlinesWithCenter = region.ClumpsOutlineWithCenter;

                foreach (var (center, outline) in clumpsOutlinesWithCenter)
                {
                    // Inserting at index 0 puts later outlines first, so the list ends in reverse
                    // of the order the clumps were visited.
                    shapes.Insert(0, new MyPolyline(outline, color: PolyRegion.RegionColour, width: 3));

                    // A clump whose centre gives no raster value still gets its outline but no
                    // label. The raster value becomes the label's Z.
                    double? rasterAtCenter = RasterMorphs.GetRasterValue(region.OutputRaster, center);

                    if (rasterAtCenter != null)
                    {
                        var centerPoint = new XYZPoint(center, rasterAtCenter.Value);
                        labels.Add(new PointLabel(region.Name, centerPoint));
                    }
                }

            }

            return (shapes, labels);
        }

        internal List<PointLabel> redrawRegionShapes(IEnumerable<PolyRegion> allRegions)
        {
            // Clears Regions first, then rebuilds it from the regions whose IsDeleted is not true
            // (false or null), and returns their labels for the caller.
            Regions.Clear();
            (var newShapes, var labels) = createRegionShapes(allRegions.Where(r => r.IsDeleted is not true).ToList());
            Regions.AddAll(newShapes);
            return labels;
        }

        public void UpdateLinework(IEnumerable<LineworkPath> linework)
        {
            Linework.Clear();
            Linework.AddAll(CreateLinework(linework));
        }

        /// <summary>
        /// Converts each linework path with more than two points... more than one point into a
        /// simplified polyline in the path's own colour. A null or single-point path is skipped
        /// because the Count &gt; 1 test fails.
        /// </summary>
        public static List<MyShape> CreateLinework(IEnumerable<LineworkPath> linework, CancellationToken cancellationToken = default)
        {
            var result = new List<MyShape>();
            // convert linework to myShapes
            foreach (var line in (linework ?? Enumerable.Empty<LineworkPath>()).Where(p => p.Path?.Count > 1))
            {
                // Get the points for the line
                var realPoints = line.Path.To2dPoints<double>().ToList();

                // Cancellation is checked once per path and throws OperationCanceledException,
                // discarding any shapes built so far.
                cancellationToken.ThrowIfCancellationRequested();

                // Simplify the line
                var simpleShapes = (LineSimplifier.DouglasPeuckerReductionMaybeRing(realPoints, DOUGLASPEUCKER_REDUCTION_THRESHOLD))!;

                // The stored width is divided by ten for drawing; for example, a width of 5 draws
                // at 0.5.
                var shape = new MyPolyline(simpleShapes, color: line.LineColor, width: line.Width / 10.0);

                result.Add(shape);
            }
            return result;
        }

        public void UpdateContourShapes(ContourCollection contours, ContourCollection rawContours)
        {
            Contour.Clear();
            Contour.AddAll(CreateContourShapes(contours, rawContours));
        }

        /// <summary>
        /// Raw contours come first, simplified and in the contour line colour. Processed contours
        /// follow unsimplified in dark blue, each with red end circles and an optional rotated
        /// label.
        /// </summary>
        public IList<MyShape> CreateContourShapes(ContourCollection contours, ContourCollection rawContours)
        {
            // Create contours: optimized line simplification
            IList<MyShape> contourShapes = new List<MyShape>();
            string LABELS_FONT = "Arial";
            double LABELS_SIZE_M = 4;

            foreach (var contour in rawContours?.Contours ?? Enumerable.Empty<ContourData>())
            {
                var contourShape = new MyPolyline(LineSimplifier.DouglasPeuckerReductionMaybeRing(contour.Line, DOUGLASPEUCKER_REDUCTION_THRESHOLD), color: ContourData.ContourLineColour, width: 1);
                contourShapes.Add(contourShape);
            }

            foreach (var contour in contours?.Contours ?? Enumerable.Empty<ContourData>())
            {
                var contourShape = new MyPolyline(contour.Line, color: Colors.DarkBlue, width: 1);
                contourShapes.Add(contourShape);

                // Both ends of every processed contour are marked, so each line needs at least one
                // point. A closed line gets two circles in the same place.
                var endpoints = new List<Point>() { contour.Line[0], contour.Line.Last() };

                endpoints.ForEach(point => contourShapes.Add(new MyCircle(point, 4, Color.FromArgb(255, 255, 00, 00))));

                // Drawing labels
                var tag = contour?.Label?.LabelText;
                // A contour with no label or an empty label text gets no text shape.
                if (!string.IsNullOrEmpty(tag))
                {
                    var text = new MyText(
                        tag,
                        contour.Label.LabelPoint,
                        LABELS_FONT, LABELS_SIZE_M,
                        contour.Label.LabelAngle, 0,
                        Colors.White, true, false);

                    contourShapes.Add(text);
                }
            }

            return contourShapes;
        }

        public void UpdateTerraceShapes(TerraceCollection terraces)
        {
            Terrace.Clear();
            Terrace.AddAll(CreateTerraceShapes(terraces));
        }

        /// <summary>
        /// Yields one dark-blue polyline per terrace path with more than one point. Both terraces
        /// and its TerraceSets must be non-null, because neither is checked.
        /// </summary>
        public IList<MyShape> CreateTerraceShapes(TerraceCollection terraces)
        {
            // Create terrace shapes
            IList<MyShape> shapes = new List<MyShape>();

            foreach (var terraceSet in terraces.TerraceSets)
            {
                foreach (var terrace in terraceSet.Terraces)
                {
                    // The uphill flag of the terrace set chooses which path GetPath returns; a
                    // null path is skipped.
                    var terracePath = terrace.GetPath(terraceSet.IsUphill)?.To2dPoints<double>();

                    if (terracePath?.Count > 1)
                    {
                        var shape = new MyPolyline(terracePath, color: Colors.DarkBlue, width: 1);
                        shapes.Add(shape);
                    }
                }
            }

            return shapes;
        }

        /// <summary>
        /// Lazily yields, for each point where the raster has an elevation, a circle coloured by
        /// the cut/fill sign and a text label with the elevation. Because it is an iterator, the
        /// colour lookups and the mode check run only when enumeration starts.
        /// </summary>
        internal static IEnumerable<MyShape> createElevationGrid(RasterStoreFast raster, RasterStoreFast cutFillRaster, ElevationsGridValueMode elevationsValueMode, IEnumerable<Point> points, ushort decimalPlaces)
        {
            var cutFillEqualColor = System.Windows.Media.Colors.Black;
            // Positive cut/fill takes the last colour-table entry and negative takes the first.
            var cutFillPositiveColor = cutFillRaster.ColorTableList.Last().ToColor();
            var cutFillNegativeColor = cutFillRaster.ColorTableList.First().ToColor();

            if (raster.LayerType == SurfaceLayerTypesV2.Hybrid || raster.LayerType == SurfaceLayerTypesV2.Proposed)
            {
                // When a hybrid or proposed raster shares the cut/fill colour table, both signs
                // fall back to black.
                if (raster.ColorTableList.SequenceEqual(cutFillRaster.ColorTableList))
                {
                    cutFillNegativeColor = cutFillEqualColor;
                    cutFillPositiveColor = cutFillEqualColor;
                }
            }

            var LABELS_FONT = "Arial";
            var LABELS_SIZE_M = 4.0;

            // An unsupported mode throws on the first MoveNext, not when the method is called.
            double? offsetFrom = elevationsValueMode switch
            {
                ElevationsGridValueMode.AbsoluteElevation => 0,
                ElevationsGridValueMode.ElevationFromMean => raster.ZStatistics.Mean,
                _ => throw new NotImplementedException("Unknown ElevationsValueMode"),
            };

            foreach (var point in points)
            {
                var elev = raster.GetElevation(point);

                if (elev != null)
                {
                    // A missing cut/fill value counts as 0. The value is rounded with
                    // decimalPlaces first, so a tiny difference that rounds to 0 is drawn in the
                    // equal colour.
                    var cutFill = cutFillRaster.GetElevation(point).GetValueOrDefault().RoundToSignificant(decimalPlaces);
                    var cutFillPointColor = cutFill == 0 ? cutFillEqualColor : cutFill > 0 ? cutFillPositiveColor : cutFillNegativeColor;
                    yield return new MyCircle(point, width: 2, color: cutFillPointColor);

                    // Example: in ElevationFromMean mode, an elevation of 102.5 with a mean of 100
                    // gives 2.5. In AbsoluteElevation mode the value stays 102.5.
                    var elevOffset = elev.Value - offsetFrom.Value;

                    // The offset is converted to the chosen length units and formatted with
                    // decimalPlaces digits. With 2 places and metres, 2.5 becomes "2.50".
                    var elevOffsetString = Units.Meters2ChosenLengthUnits(elevOffset).ToString($"N{decimalPlaces}");

                    // A negative yOffsetRatio of -0.7 shifts the label away from the circle it
                    // annotates.
                    yield return new MyText(elevOffsetString,
                    point, LABELS_FONT, LABELS_SIZE_M,
                    yOffsetRatio: -0.7,
                    color: Colors.White,
                    showBackground: true, applyAutodropScale: false);
                }

            }
        }

        /// <summary>
        /// Lazily yields a black circle of size 6 for each marker, plus an 18-unit label when its
        /// text is not blank. The token is checked before each yield, while the caller enumerates.
        /// </summary>
        internal static IEnumerable<MyShape> createMarkers(IEnumerable<PointLabel> markers, CancellationToken cancellationToken = default)
        {
            double LABELS_SIZE_M = 18;

            foreach (var marker in markers)
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return new MyCircle(marker.Position.ToPoint(), 6, Colors.Black);

                if (!string.IsNullOrWhiteSpace(marker.Label))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new MyText(marker.Label, marker.Position.ToPoint(), "Arial", LABELS_SIZE_M, 0, -0.7, Colors.White, true, false);
                }
            }
        }

        /// <summary>
        /// Computes triangles to visualize flow paths and their slope.  Must be given non-null PointsNonSerialised against which to compute.
        /// </summary>
        internal static IEnumerable<MyShape> createFlowPaths(FlowPathsModel model, CancellationToken cancellationToken = default)
        {
            // Because this is an iterator, the missing-points check throws on the first MoveNext,
            // not when the method is called.
            if (model.PointsNonSerialised == null) throw new ArgumentException("PointsNonSerialised must be set before calling this method");

            var points = model.PointsNonSerialised;
            if (!points.Any()) yield break;

            // The slopes are scanned up front to normalise each point's opacity between the
            // gentlest and steepest slope.
            var minSlope = points.Min(p => p.SlopePercent);
            var maxSlope = points.Max(p => p.SlopePercent);
            foreach (var p in points)
            {
                const int alphaRange = 35;
                // Example: with slopes from 0 to 10, a slope of 10 gives 220 here and a final
                // alpha of 35, while a slope of 0 stays at 255. The steepest arrows are the
                // faintest, never below 35.
                var alpha = (p.SlopePercent - minSlope) / (maxSlope - minSlope) * (255 - alphaRange);
                // When every slope is equal, 0/0 gives NaN, and all triangles are drawn fully
                // opaque.
                if (float.IsNaN((float)alpha))
                {
                    alpha = 255;
                }
                else
                {
                    alpha = 255 - (float.IsNaN((float)alpha) ? 255 : alpha);
                }
                // The triangle length is half the cell size, capped at 20. A cell size of 100
                // gives 20; a cell size of 10 gives 5.
                var size = Math.Min(20, model.CellSize / 2);

                cancellationToken.ThrowIfCancellationRequested();

                // Each black triangle points along the point's heading and is half as wide as it
                // is long.
                yield return new MyTriangle(new(p.X, p.Y), size / 2, size, p.Heading, Color.FromArgb((byte)alpha, 0, 0, 0));
            }
        }


        /// <summary>
        /// Tolerance shared by every Douglas-Peucker call here, in the same units as the point
        /// coordinates.
        /// </summary>
        private static readonly double DOUGLASPEUCKER_REDUCTION_THRESHOLD = 0.05;
        public static System.Windows.Media.Color DefaultCircleGuideColour = Colors.Black;

        private static string _labelsFont = "Arial";
        private static double _labelsSizeM = 4;
        private static double _defaultWidth = 0.7;
        private static double _defaultWidthForPdf = 1.2;
        /// <summary>
        /// Computed on each read, so the end marker stays at twice the default width (1.4) even if
        /// _defaultWidth changes.
        /// </summary>
        private static double _defaultEndMarkerSize => _defaultWidth * 2;
        /// <summary>
        /// Dark grey used for unselected boundary lines.
        /// </summary>
        public static System.Windows.Media.Color BoundaryLineColor = System.Windows.Media.Color.FromRgb(40, 40, 40);
    }
}
