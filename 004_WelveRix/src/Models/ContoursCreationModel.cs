/*
 * Turns an elevation raster into sorted, smoothed and labelled contour lines (levees), and holds
 * the cached settings that drive this. The instance CreateContours picks contour elevations from
 * StartElevation and VerticalInterval and traces them on the grid. It then converts cells to map
 * coordinates and sorts the lines by elevation. The lines pass through simplifyContours and
 * createContourLabels, then through a final Douglas-Peucker pass. The static CreateContours wraps
 * this for one region and merges the result with the other regions' contours. Label text depends
 * on LabelsType and ReverseNumbering at creation time.
 */
using Newtonsoft.Json;
using NGettext.Wpf;
using CommonLib;
using CommonLib.HelperCode;
using MapLib;
using Shapes2DHelper;
using SurfaceLib;
using SurfaceLib.HelperCode;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Threading;

namespace WelveRix.Models
{
    [Serializable]
    public class ContoursCreationModel : NotifyPropertyChanged, ICacheable, IContourCreationSettings
    {
        private bool _isSelectingStartElevation;
        private bool _reverseNumbering;
        private ContourLabelType _labelsType;
        private double _startElevation = 100;
        private double _verticalInterval = double.NaN;
        private double _smoothStrength = 50;
        private double _surfaceSmoothStrength = 10;

        /// <summary>
        /// Fields take their initializer values first, then the cache restore runs for the [Cache]
        /// properties. Clone's deserialization also goes through this constructor.
        /// </summary>
        public ContoursCreationModel()
        {
            CacheUtil.RestoreFromCache(this);
        }

        [Cache]
        public double StartElevation { get => _startElevation; set => setValue(ref _startElevation, value); }
        [Cache]
        public double VerticalInterval { get => _verticalInterval; set => setValue(ref _verticalInterval, value); }

        /// <summary>
        ///  30-95
        /// </summary>
        [Cache]
        public double SmoothStrength
        {
            get => _smoothStrength;
            set => setValue(ref _smoothStrength, value, nameof(SmoothStrengthPercentage), nameof(TotalSmoothPercentage));
        }

        /// <summary>
        /// Maps the 30–95 strength onto 0–100. The default 50 gives (50-30)/65*100 ≈ 30.77, and
        /// setting 100 stores 30+65 = 95. The setter goes through SmoothStrength, so the dependent
        /// notifications fire.
        /// </summary>
        public double SmoothStrengthPercentage
        {
            get => (SmoothStrength - 30) / 65 * 100;
            set => SmoothStrength = 30 + 0.65 * value;
        }

        /// <summary>
        /// 0-200
        /// </summary>
        [Cache]
        public double SurfaceSmoothStrength
        {
            get => _surfaceSmoothStrength;
            set => setValue(ref _surfaceSmoothStrength, value, nameof(SurfaceSmoothStrengthPercentage), nameof(TotalSmoothPercentage));
        }

        public double SurfaceSmoothStrengthPercentage
        {
            // Maps the 0–200 strength onto 0–100, so the default 10 gives 5.
            get => SurfaceSmoothStrength / 200 * 100;
        }

        public double TotalSmoothPercentage
        {
            // With the defaults this is 30.77 + 1.354*5 ≈ 37.54. Both strength setters name it, so
            // it refreshes when either changes.
            get => SmoothStrengthPercentage + 1.354 * SurfaceSmoothStrengthPercentage;
        }

        [Cache]
        public double MinContourSize { get => _minContourSize; set => setValue(ref _minContourSize, value); }

        private double _minContourSize = 30;

        [Cache]
        public bool IsSelectingStartElevation { get => _isSelectingStartElevation; set => setValue(ref _isSelectingStartElevation, value); }

        [Cache]
        public bool ReverseNumbering { get => _reverseNumbering; set => setValue(ref _reverseNumbering, value); }

        /// <summary>
        /// Levees of one region: the contours of the region's smoothed surface (of <paramref name="raster"/> when there is
        /// none), tagged with the region's id, after the contours the project already holds for the other regions.
        /// </summary>
        public static IEnumerable<ContourData> CreateContours(ContoursCreationModel model, RasterStoreFast raster, RasterStoreFast smoothed, bool smoothLines,
            Action<double> lengthPercentCallback, ContourCollection existingContours, int regionId, Action<int> addedContourCountCallback, CancellationToken cancellationToken = default)
        {
            // The smoothed raster is used when given. smoothLines false means skipSmoothing true.
            // A null result (no levels or no traced lines) becomes an empty list, so the count and
            // the merge below still work.
            var created = model.CreateContours(smoothed ?? raster, !smoothLines, null, cancellationToken)?.Contours ?? new List<ContourData>();
            foreach (var contour in created)
            {
                contour.RegionId = regionId;
            }

            // Progress is reported as complete in one step, after creation has finished.
            lengthPercentCallback?.Invoke(100);
            addedContourCountCallback?.Invoke(created.Count);
            // Every existing contour of this region is dropped, so re-running replaces it. The
            // other regions' contours come first and the new ones after.
            var kept = existingContours?.Contours?.Where(c => c.RegionId != regionId) ?? Enumerable.Empty<ContourData>();
            return kept.Concat(created).ToList();
        }

        public ContourCollection CreateContours(RasterStoreFast raster, bool skipSmoothing = false, double? smoothStrengthPercentage = null, CancellationToken cancellationToken = default)
        {
            // A passed percentage overrides the stored line smoothing for this call only.
            smoothStrengthPercentage ??= this.SmoothStrengthPercentage;

            double contourInterval = VerticalInterval;
            // A missing or non-positive interval is derived from the Z range and written back, so
            // later calls and GetContourIndex use the same value.
            if (double.IsNaN(contourInterval) || contourInterval <= 0)
            {
                contourInterval = raster.ZStatistics.Range.CalculateStepSize(20);
                VerticalInterval = contourInterval;
            }

            var minZ = raster.ZStatistics.Minimum;
            var maxZ = raster.ZStatistics.Maximum;

            var contourElevations = new List<double>();

            // Walks down from StartElevation, keeping levels at or above the minimum and below the
            // maximum, so no level above StartElevation is produced. Example: start 100, interval
            // 10, min 62, max 85 gives 80 and 70, reversed to ascending order as 70, 80.
            var contourElevation = StartElevation;
            while (contourElevation >= minZ)
            {
                if (contourElevation < maxZ)
                {
                    contourElevations.Add(contourElevation);
                }
                contourElevation -= contourInterval;
            }

            contourElevations.Reverse();

            // No level in range yields null rather than an empty collection. More than 400 levels
            // is refused with a translated warning before any tracing.
            if (contourElevations.Count <= 0)
            {
                return null;
            }
            else if (contourElevations.Count > 400)
            {
                throw new WarningException(Translation._("You seem to have way too many levees ({0}). We are going to bail out and let you reconsider what you are doing. Contact support if you think we have made the wrong call here.", contourElevations.Count));
            }
            var contours = ElevationGridToContours.CreateVectorContours(raster, contourElevations, cancellationToken);

            if (contours is null || !contours.Any())
            {
                return null;
            }

            var contourCount = contours.Count;
            var contourElevs = new List<double>(contourCount);
            var contourPoints = new List<Point[]>(contourCount);
            var rasterEnv = raster.Envelope;
            var px = raster.CellWidth;
            var halfPx = px / 2.0;
            var rasterCenterX = rasterEnv.X + (rasterEnv.Width / 2.0);
            Point labelPt;

            for (int i = 0; i < contourCount; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var elev = contours[i].Item1;
                var segmentedContours = contours[i].Item2;
                if (!segmentedContours.Any())
                {
                    continue;
                }

                labelPt = new Point(0, 0);
                var minDist = double.MaxValue;
                var xyzpts = new List<Point>(segmentedContours.Count);
                var cnt = 0;
                for (int j = 0; j < segmentedContours.Count; j++)
                {
                    var xyz = segmentedContours[j];
                    // Grid column and row become map coordinates at the cell centre, with rows
                    // counted down from the top edge. With X 1000, cell width 2 and column 3, x =
                    // 1000 + 6 + 1 = 1007.
                    var x = rasterEnv.X + xyz.X * px + halfPx;
                    var y = rasterEnv.Y + rasterEnv.Height - xyz.Y * px - halfPx;
                    xyzpts.Add(new Point(x, y));
                    var dist = Math.Abs(rasterCenterX - x);
                    if (dist < minDist)
                    {
                        labelPt = xyzpts[cnt];
                        minDist = dist;
                    }
                    ++cnt;
                }
                contourPoints.Add(xyzpts.ToArray());
                contourElevs.Add(elev);
            }

            // Lines with fewer than two points are dropped. Elevations are filtered by index
            // against contourPoints before contourPoints itself is filtered, which keeps the two
            // lists aligned.
            contourElevs = contourElevs.Where((e, idx) => contourPoints[idx].Length >= 2).ToList();
            contourPoints = contourPoints.Where(pts => pts.Length >= 2).ToList();
            cancellationToken.ThrowIfCancellationRequested();

            // Pairs each line with its elevation and sorts the pairs, ascending, or descending
            // when ReverseNumbering is set. The sort is stable, so lines at the same elevation
            // keep their traced order.
            List<Tuple<double, Point[]>> sortedList = new();
            {
                var pntsCnt = contourPoints.Count;
                for (int i = 0; i < pntsCnt; i++)
                {
                    sortedList.Add(Tuple.Create(contourElevs[i], contourPoints[i]));
                }

                if (ReverseNumbering)
                {
                    sortedList = sortedList.OrderByDescending(t => t.Item1).ToList();
                }
                else
                {
                    sortedList = sortedList.OrderBy(t => t.Item1).ToList();
                }

                contourPoints.Clear();
                contourElevs.Clear();

                for (int i = 0; i < pntsCnt; i++)
                {
                    contourPoints.Add(sortedList[i].Item2);
                    contourElevs.Add(sortedList[i].Item1);
                }
            }

            cancellationToken.ThrowIfCancellationRequested();

            ContourCollection r;
            // Both branches build labels from the final lists. Only this one first smooths the
            // lines and culls small ones.
            if(!skipSmoothing)
            {
                var contSimp = simplifyContours(contourPoints, contourElevs, (double)smoothStrengthPercentage, MinContourSize, raster.CellWidth);

                contourPoints = contSimp.Item1;
                contourElevs = contSimp.Item2;

                r = new ContourCollection(
                    contourElevs,
                    contourPoints,
                    createContourLabels(contourElevs, contourPoints).ToList());
            }
            else
            {
                r = new ContourCollection(
                    contourElevs,
                    contourPoints,
                    createContourLabels(contourElevs, contourPoints).ToList());
            }

            if(r.Contours != null)
            {
                foreach (var c in r.Contours)
                {
                    // Each resulting line is thinned with a tolerance of half a cell, whether or
                    // not it was smoothed.
                    c.Line = Shapes2DHelper.LineSimplifier.DouglasPeuckerReductionMaybeRing(c.Line, raster.CellWidth / 2);
                }
            }
            return r;
        }

        public virtual ContoursCreationModel Clone()
        {
            // Copies the model through a JSON round trip. The new object's constructor restores
            // the cache first, and the serialized properties then overwrite those values.
            var serialized = JsonConvert.SerializeObject(this);
            var newObj = JsonConvert.DeserializeObject<ContoursCreationModel>(serialized);
            return newObj;
        }

        #region Contour Simplification

        // Main simplification method, returns: 
        //    <the new contours, and the contour elevations [contours, contourElevs]>
        private static (List<Point[]>, List<double>) simplifyContours(
            List<Point[]> contours,
            List<double> contourElevations,
            double smoothStrength,
            double minContourSize,
            double pixelSize
            )
        {
            // smoothStrength here is a 0–100 percentage. A zero strength or no lines returns the
            // inputs unchanged.
            if (contours is null || !contours.Any() || smoothStrength == 0)
            {
                return (contours, contourElevations);
            }

            // Converts the percentage back to the 30–95 strength scale. For example, 30.77 gives
            // 50, so both smoothing factors become 0.5.
            double adjusted_ss = 30 + 0.65 * smoothStrength;

            List<Point[]> adjusted;
            List<double> adjusted_elevs;

            double reduceDistance = 8 * 5 / 100;
            double roundedStrength = Convert.ToInt32(Math.Round(adjusted_ss, 0, MidpointRounding.AwayFromZero));
            double forwardSmoothing = roundedStrength / 100;
            double backwardSmoothing = roundedStrength / 100;

            Point[] pointsOfThisContour = new Point[0];

            adjusted = new List<Point[]>(contours.Count);
            for (int i = 0; i < contours.Count; i++)
            {
                var c = contours[i];
                try
                {
                    // Smoothing works on a copy, so the caller's arrays are not modified. Any
                    // failure is logged and then rethrown.
                    pointsOfThisContour = new Point[c.Length];
                    System.Array.Copy(c, pointsOfThisContour, c.Length);
                    PolyLineUtils.SmoothPointsTwoWay(ref pointsOfThisContour, forwardSmoothing, backwardSmoothing);

                    if (reduceDistance > 0 && c.Length > 3)
                    {
                        pointsOfThisContour = Shapes2DHelper.LineSimplifier.DouglasPeuckerReductionMaybeRing(pointsOfThisContour.ToList(), reduceDistance).ToArray();
                    }
                }
                catch (Exception exception)
                {
                    Telemetry.TrackException(exception, false);
                    throw; // this can not be allowed.
                }

                double heavySmoothThreshold = 70;
                // Above 70 percent, a heavier smoothing of the untouched input line is blended in.
                // At 85 percent the weight is (85-70)/30 = 0.5 for each result. At 100 percent
                // only the heavy result remains.
                if (smoothStrength > heavySmoothThreshold)
                {
                    var sma_cpy = new Point[c.Length];
                    Array.Copy(c, sma_cpy, c.Length);

                    // A line whose first point equals its end point is smoothed as a loop. Other
                    // lines keep their ends fixed.
                    if (sma_cpy[0] == sma_cpy[pointsOfThisContour.Length - 1])
                    {
                        PolyLineUtils.HeavySmoothPointsLoopEnds(ref sma_cpy, 1.5 * pixelSize);
                    }
                    else
                    {
                        PolyLineUtils.HeavySmoothPointsLockEnds(ref sma_cpy, 1.5 * pixelSize);
                    }

                    // Don't use it unless it is still valid.
                    if (sma_cpy.Length == pointsOfThisContour.Length)
                    {
                        var s_heavy = (smoothStrength - heavySmoothThreshold) / (100 - heavySmoothThreshold);
                        var s_last = 1 - s_heavy;
                        for (int j = 0; j < pointsOfThisContour.Length; j++)
                        {
                            pointsOfThisContour[j].X = s_last * pointsOfThisContour[j].X +
                                                       s_heavy * sma_cpy[j].X;
                            pointsOfThisContour[j].Y = s_last * pointsOfThisContour[j].Y +
                                                       s_heavy * sma_cpy[j].Y;
                        }
                    }
                }

                adjusted.Add(pointsOfThisContour);
            }

            adjusted_elevs = contourElevations;

            // Culling runs only when elevations and lines match one to one. It keeps each
            // surviving line's elevation at the same position.
            if (minContourSize > 0 && contourElevations.Count == adjusted.Count)
            {
                adjusted_elevs = new List<double>();

                List<Point[]> culled = new List<Point[]>();

                for (int i = 0; i < adjusted.Count; i++)
                {
                    Point[] c = adjusted[i];
                    if (!ContoursCreationModel.FilterContour(c, minContourSize))
                    {
                        culled.Add(c);
                        adjusted_elevs.Add(contourElevations[i]);
                    }
                }

                adjusted = culled;
            }

            return (adjusted, adjusted_elevs);
        }

        /// <summary>
        /// Returns true for a line to discard, one that is smaller than the size in both
        /// directions. With a size of 30, a 20 by 40 extent is kept and a 20 by 25 extent is
        /// removed.
        /// </summary>
        public static bool FilterContour(Point[] points, double minContourSize)
        {
            var ext = points.GetExtent();
            return ext.Width < minContourSize && ext.Height < minContourSize;
        }

        /// <summary>
        /// Builds one label with the same placement as createContourLabels. A null or empty line
        /// gives null.
        /// </summary>
        public static ContourLabel CreateContourLabel(Point[] contourLine, double elevation, string lable)
        {
            if (contourLine is null || !contourLine.Any())
            {
                return null;
            }
            Point labelPt;
            var ext = contourLine.GetExtent();
            var centerX = ext.X + ext.Width / 2.0;
            double angle;
            double minDist;
            labelPt = getLabelPointAngle(contourLine, centerX, out angle, out minDist);

            return new ContourLabel
            {
                Elevation = elevation,
                LabelPoint = labelPt,
                LabelAngle = angle,
                LabelText = lable
            };
        }
        private IEnumerable<ContourLabel> createContourLabels(List<double> elevations, List<Point[]> contours)
        {
            // Mismatched or empty inputs yield no labels instead of throwing.
            if (contours is null || !contours.Any() || elevations == null || elevations.Count != contours.Count)
            {
                yield break;
            }
            //sort contours by elevation
            List<Tuple<double, Point[]>> sortedList = new List<Tuple<double, Point[]>>();
            {
                for (int i = 0; i < contours.Count; i++)
                {
                    sortedList.Add(Tuple.Create<double, Point[]>(elevations[i], contours[i]));
                }

                // Sorted the same way as CreateContours, so label i belongs to the i-th line and
                // its number follows the chosen order.
                if (ReverseNumbering)
                {
                    sortedList = sortedList.OrderByDescending(t => t.Item1).ToList();
                }
                else
                {
                    sortedList = sortedList.OrderBy(t => t.Item1).ToList();
                }
            }

            for (int i = 0; i < contours.Count; i++)
            {
                Point[] contourLine = sortedList[i].Item2;
                var ext = contourLine.GetExtent();
                var centerX = ext.X + ext.Width / 2.0;
                double angle;
                double minDist;
                var labelPt = getLabelPointAngle(contourLine, centerX, out angle, out minDist);

                // The one-based position i + 1 becomes the LineId number.
                yield return new ContourLabel
                {
                    Elevation = sortedList[i].Item1,
                    LabelPoint = labelPt,
                    LabelAngle = angle,
                    LabelText = formatLabel(sortedList[i].Item1, i + 1)
                };
            }
        }
        private static Point getLabelPointAngle(Point[] points, double centerX, out double angle, out double bestCenterDistance)
        {
            // Picks the vertex whose X is nearest the centre X, keeping the first one on ties. It
            // then derives a text angle in degrees from that vertex's neighbours.
            bestCenterDistance = double.MaxValue;

            angle = 0;
            Point labelPt = new Point(0, 0);

            double dist;

            var idx = -1;
            //determine best place to label
            for (int i = 0; i < points.Length; i++)
            {
                var pt = points[i];

                dist = Math.Abs(centerX - pt.X);
                if (dist < bestCenterDistance)
                {
                    labelPt = pt;
                    idx = i;

                    bestCenterDistance = dist;
                }
            }

            // A single point has no direction, so the angle stays 0.
            if (points.Length == 1)
            {
                return labelPt;
            }

            // Neighbour indices are clamped at the ends. At an end, the missing side's angle stays
            // NaN and is later copied from the other side.
            var idxPre = idx - 1;
            if (idxPre < 0)
            {
                idxPre = 0;
            }
            var idxNext = idx + 1;
            if (idxNext >= points.Length)
            {
                idxNext = points.Length - 1;
            }

            //not all contours are smooth, some have twists - here we find the smoothest angle
            double angleLeft = double.NaN;
            if (idx > idxPre)
            {
                double xLeft = labelPt.X - points[idxPre].X;
                double yLeft = labelPt.Y - points[idxPre].Y;
                angleLeft = Math.Atan2(yLeft, xLeft) * 180 / Math.PI;
                if (angleLeft < 0)
                {
                    angleLeft += 360;
                }
            }

            double angleRight = double.NaN;
            if (idx < idxNext)
            {
                double xRight = points[idxNext].X - labelPt.X;
                double yRight = points[idxNext].Y - labelPt.Y;
                angleRight = Math.Atan2(yRight, xRight) * 180 / Math.PI;
                if (angleRight < 0)
                {
                    angleRight += 360;
                }
            }

            if (double.IsNaN(angleLeft))
            {
                angleLeft = angleRight;
            }
            else if (double.IsNaN(angleRight))
            {
                angleRight = angleLeft;
            }
            const double DEFAULT_MAX_TURN_ANGLE = 5;
            // The line counts as smooth here when its two sides differ by less than 5 degrees and
            // the vertex lies within 50 units of the centre X. The label then keeps the vertex and
            // follows the chord from the previous to the next point, an Atan2 angle from -180 to
            // 180.
            if (Math.Abs(angleLeft - angleRight) < DEFAULT_MAX_TURN_ANGLE && bestCenterDistance < 50)
            {
                //smooth, take simple angle
                double xRight = points[idxNext].X - points[idxPre].X;
                double yRight = points[idxNext].Y - points[idxPre].Y;
                angle = Math.Atan2(yRight, xRight) * 180 / Math.PI;
            }
            else
            {
                //not smooth - move the label point leftward or rightward
                var midLeft = (points[idxPre].X + labelPt.X) / 2;
                // Otherwise the label moves to the midpoint of the neighbouring segment whose
                // midpoint is nearer the centre (left on ties) and takes that segment's angle.
                // Example: for (0,0), (10,0), (20,10) with centre X 10, the sides turn 0 against
                // 45 degrees. Both midpoints are 5 away, so the label goes to (5,0) at 0 degrees.
                var midRight = (labelPt.X + points[idxNext].X) / 2;
                var distLeft = Math.Abs(centerX - midLeft);
                var distRight = Math.Abs(centerX - midRight);
                if (distLeft <= distRight)
                {
                    angle = angleLeft;
                    labelPt.X = midLeft;
                    labelPt.Y = (points[idxPre].Y + labelPt.Y) / 2;
                    bestCenterDistance = distLeft;
                }
                else
                {
                    angle = angleRight;
                    labelPt.X = midRight;
                    labelPt.Y = (labelPt.Y + points[idxNext].Y) / 2;
                    bestCenterDistance = distRight;
                }
            }
            return labelPt;
        }

        public ContourLabelType LabelsType { get => _labelsType; set => setValue(ref _labelsType, value); }

        private string formatLabel(double elevation, int contourIndex)
        {
            // Altitude gives two decimals and an "m" suffix (123.456 becomes 123.46m). LineIndex
            // gives the signed step count from StartElevation. LineId gives the one-based position
            // padded to three digits (7 becomes 007). None and unknown values give no text.
            switch (LabelsType)
            {
                case ContourLabelType.Altitude:
                    return string.Format("{0}m", elevation.ToString("F2"));
                case ContourLabelType.LineIndex:
                    return GetContourIndex(elevation).ToString("F0");
                case ContourLabelType.LineId:
                    return $"{contourIndex.ToString().PadLeft(3, '0')}";
                case ContourLabelType.None:
                default:
                    return null;
            }
        }

        public int GetContourIndex(double elevation)
        {
            // Counts intervals from StartElevation, rounded to the nearest integer with midpoints
            // going to even. Start 100, interval 10 and elevation 70 give -3.
            return (int)Math.Round((elevation - StartElevation) / VerticalInterval);
        }

        public string ToString => ToStringForActivityLog();

        public string ToStringForActivityLog()
        {
            // Writes one translated line per setting, with lengths in the chosen units and
            // smoothing as percentages to one decimal.
            var sb = new StringBuilder();

            sb.Append(Translation._("Start Elevation:")).AppendLine(" " + Units.FormatAsChosenLengthUnits(StartElevation));
            sb.Append(Translation._("Vertical interval:")).AppendLine(" " + Units.FormatAsChosenLengthUnits(VerticalInterval));
            sb.Append(Translation._("Min Size:")).AppendLine(" " + Units.FormatAsChosenLengthUnits(MinContourSize));

            sb.Append(Translation._("Reverse Numbering:")).AppendLine($" {ReverseNumbering}");
            sb.Append(Translation._("Line Smoothing:")).AppendLine($" {SmoothStrengthPercentage:N1}%");
            sb.Append(Translation._("Surface Smoothing:")).AppendLine($" {SurfaceSmoothStrengthPercentage:N1}%");
            return sb.ToString();
        }

        #endregion

    }
}
