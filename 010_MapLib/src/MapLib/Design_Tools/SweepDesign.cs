/*
 * Raises or lowers raster cells to follow sweep lines and tallies the resulting cut and fill. Both
 * Apply overloads funnel into ApplyWithDetailedStats. It fills missing point elevations from the
 * raster and then runs the private apply pass once. When a cut/fill ratio or import/export target
 * is given, it instead repeatedly shifts all lines vertically, restores the raster from a saved
 * grid and reruns apply until CutFillBias settles on a shift. apply writes the nearest covering
 * line's elevation into each cell, reading heights from a snapshot, and records per-line volumes
 * and import/export values; getSplitSweepLines breaks lines apart around points whose Z equals the
 * raster null value.
 */
using CommonLib;
using CommonLib.HelperCode;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Xml.Serialization;

namespace MapLib.Design_Tools
{
    public static class SweepDesign
    {
        #region Apply
        /// <summary>
        /// Single-line overload; wrapping the line in a one-element array keeps the same
        /// validation, elevation filling and balancing rules.
        /// </summary>
        public static (double cutVolumeM3, double cutPixelCount, double fillVolumeM3, double fillPixelCount) Apply(
            RasterStoreFast outputRaster, 
            SweepLine line,
            double? cutFillRatio = null, 
            double? importExport = null,
            ProgressChangedEventHandler progressUpdater = null, 
            CancellationToken cancellationToken = default)
        {
            return Apply(outputRaster, new[] { line }, cutFillRatio, importExport, progressUpdater, cancellationToken);
        }

        /// <summary>
        /// Runs ApplyWithDetailedStats and collapses its per-line results into one tuple of totals
        /// via SweepDesignResult.Merge.
        /// </summary>
        public static (double cutVolumeM3, double cutPixelCount, double fillVolumeM3, double fillPixelCount) Apply(
            RasterStoreFast outputRaster,
            IEnumerable<SweepLine> linesEnumerable,
            double? cutFillRatio = null,
            double? importExport = null,
            ProgressChangedEventHandler progressUpdater = null,
            CancellationToken cancellationToken = default)
        {
            var results = ApplyWithDetailedStats(
                outputRaster,
                linesEnumerable,
                cutFillRatio,
                importExport,
                progressUpdater,
                cancellationToken);

            return SweepDesignResult.Merge(results);
        }


        public static SweepDesignResult[] ApplyWithDetailedStats(
            RasterStoreFast outputRaster,
            IEnumerable<SweepLine> linesEnumerable,
            double? cutFillRatio = null,
            double? importExport = null,
            ProgressChangedEventHandler progressUpdater = null,
            CancellationToken cancellationToken = default)
        {
            // Materialised once because the lines are enumerated several times below and, when
            // balancing, shifted on every trial.
            var lines = linesEnumerable.ToList();

            //Check inputs
            if (cutFillRatio <= 0 || double.IsNaN(cutFillRatio ?? 0) || double.IsInfinity(cutFillRatio ?? 0))
                throw new ArgumentOutOfRangeException(nameof(cutFillRatio), $"not a valid value {cutFillRatio}");
            // Unlike cutFillRatio, importExport may be zero or negative; only NaN and infinities
            // are rejected, and null passes through the ?? 0 fallback.
            if (double.IsNaN(importExport ?? 0) || double.IsInfinity(importExport ?? 0))
                throw new ArgumentOutOfRangeException(nameof(importExport), $"not a valid value {importExport}");

            // Backup raster in case we iterate to find a cut fill balance.
            var cloneOfOutput = cutFillRatio is not null || importExport is not null ? outputRaster.GetGrid() : null;

            //Setup lines with default elevation
            foreach (var l in lines)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Missing elevations are filled in place, so the caller's lines are changed; this
                // only happens when Points is a List<Point3D>, and other sequence types keep their
                // null-valued Z.
                if (l.Points is List<Point3D> points)
                {
                    for (var i = 0; i < points.Count(); i++)
                    {
                        var p = points[i];
                        // A Z equal to the raster null value means no elevation was given, so the
                        // raster height at that XY is used, extrapolated from the edge for points
                        // outside the grid.
                        if (p.Z == outputRaster.NullValue)
                        {
                            var defaultElevation = outputRaster.GetRasterValueWithEdgeExtrapolation(p.ToPoint());
                            points[i] = new Point3D(p.X, p.Y, defaultElevation);
                        }
                    }
                }
            }

            cancellationToken.ThrowIfCancellationRequested();

            SweepDesignResult[] results = null;
            // With neither target the design is applied exactly once, with the line heights as
            // given.
            if (cutFillRatio == null && importExport == null)
            {
                // just apply what is in the file
                results = apply(outputRaster, lines, progressUpdater, cancellationToken);
            }
            else
            {
                // Iterate to find desired cut/fill ratio
                double oldBias = 0;


                // The estimator chooses vertical biases and measures each one through this
                // callback's merged totals; Item2 of its result is kept only for the log message.
                var ratio = CutFillBias.EstimateVerticalShiftForVolumes(
                    importExport ?? 0,
                    cutFillRatio ?? 1,
                    bias =>
                    {
                        // The bias is absolute, but applyOffset shifts the lines cumulatively, so
                        // only the change is applied: biases 0.5 then 0.2 give shifts of +0.5 then
                        // -0.3.
                        applyOffset(lines, bias - oldBias);
                        oldBias = bias;

                        // Every trial starts again from the backed-up grid, so earlier trials do
                        // not leave their edits behind.
                        outputRaster.Grid = (double[,])cloneOfOutput.Clone();

                        results = apply(
                            outputRaster,
                            lines,
                            progressUpdater,
                            cancellationToken);

                        // results keeps the per-line stats of the latest trial, which is what gets
                        // returned, and the caller's lines stay shifted by that trial's bias.
                        return SweepDesignResult.Merge(results);
                    },
                    outputRaster.CellArea,
                    out var iterationMax).Item2;

                // Hitting the iteration limit is only logged; the last trial's results are still
                // returned.
                if (iterationMax)
                {
                    Telemetry.Info($"Sweep Design cut/fill balancer reached maximum iterations. Consider increasing limit because the world is stranger than you can imagine.", ("cutFillRatio", cutFillRatio), ("finalRatio", ratio));
                }
            }
            return results;
        }

        /// <summary>
        /// Splits each line around points with null Z. Valid runs become partial lines, and each
        /// segment that touches a null point becomes a two-point joint line with raster heights.
        /// Every piece copies the first profile and the priority. Trace for A,B,C,D with C null:
        /// [A,B] is emitted, then the joints B–C and C–D, then [D] from the final flush.
        /// </summary>
        public static List<SweepLine> getSplitSweepLines(RasterStoreFast outputRaster, IEnumerable<SweepLine> lines)
        {
            List<SweepLine> result = new List<SweepLine>();
            foreach (SweepLine sweepLine in lines)
            {
                SweepLine sweepLinePartial = new SweepLine(null, false);
                List<Point3D> listSegments = new List<Point3D>();
                List<Point3D> list = sweepLine.Points.ToList<Point3D>();
                for (int i = 0; i < list.Count<Point3D>(); i++)
                {
                    // Triggers for any non-last point that is null or is followed by a null point,
                    // i.e. for every segment adjacent to a gap.
                    if (i != sweepLine.Points.Count<Point3D>() - 1 && (list[i].Z == outputRaster.NullValue || (i != list.Count<Point3D>() - 1 && list[i + 1].Z == outputRaster.NullValue)))
                    {
                        // An open run is closed here; the current point joins it only if it has a
                        // real elevation.
                        if (listSegments.Count > 0)
                        {
                            if (list[i].Z != outputRaster.NullValue)
                            {
                                listSegments.Add(list[i]);
                            }
                            sweepLinePartial.Points = listSegments;
                            sweepLinePartial.Profiles.Add(sweepLine.Profiles[0]);
                            sweepLinePartial.Priority = sweepLine.Priority;
                            result.Add(sweepLinePartial);
                            sweepLinePartial = new SweepLine(null, false);
                            listSegments = new List<Point3D>();
                        }
                        // The joint spans point i to i+1 and is sampled at cell-width spacing so
                        // its ends land on cells with data.
                        SweepLine sweepLineJoint = SweepDesign.getSplitSweepLine(outputRaster, list[i].ToPoint(), list[i + 1].ToPoint(), outputRaster.CellWidth);
                        if (sweepLineJoint != null)
                        {
                            sweepLineJoint.Profiles.Add(sweepLine.Profiles[0]);
                            sweepLineJoint.Priority = sweepLine.Priority;
                            result.Add(sweepLineJoint);
                            continue;
                        }
                    }
                    else if (list[i].Z != outputRaster.NullValue)
                    {
                        listSegments.Add(list[i]);
                    }
                }
                // Flushes the run left open after the last point, e.g. the lone [D] in the trace
                // above.
                if (listSegments.Count > 0)
                {
                    sweepLinePartial.Points = listSegments;
                    sweepLinePartial.Profiles.Add(sweepLine.Profiles[0]);
                    sweepLinePartial.Priority = sweepLine.Priority;
                    result.Add(sweepLinePartial);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a two-point line between the first and last samples along A–B whose closest-quad
        /// raster value is not null, using those raster values as Z.
        /// </summary>
        public static SweepLine getSplitSweepLine(RasterStoreFast defaultElevations, Point segmentA, Point sementB, double limitSegmentLength)
        {
            List<Point3D> sweepLineQuads = new List<Point3D>();
            SweepLine sweepLine = new SweepLine(null, false);
            // Subdivides the segment so consecutive samples are at most limitSegmentLength apart.
            List<Point> list = PolyLineUtils.LimitSegmentLength(new List<Point> { segmentA, sementB }, limitSegmentLength).ToList();
            Point point = list.Where(p => defaultElevations.GetRasterValueClosestQuad(p) != defaultElevations.NullValue).FirstOrDefault();
            double rasterValueClosestQuad = defaultElevations.GetRasterValueClosestQuad(point);
            sweepLineQuads.Add(new Point3D(point.X, point.Y, rasterValueClosestQuad));
            Point point2 = list.Where(p => defaultElevations.GetRasterValueClosestQuad(p) != defaultElevations.NullValue).LastOrDefault();
            double rasterValueClosestQuad2 = defaultElevations.GetRasterValueClosestQuad(point2);
            sweepLineQuads.Add(new Point3D(point2.X, point2.Y, rasterValueClosestQuad2));
            // Returns null when both ends coincide, for example when only one sample has data.
            if (sweepLineQuads.Count != 2 || sweepLineQuads[0] == sweepLineQuads[1])
            {
                return null;
            }
            sweepLine.Points = sweepLineQuads;
            return sweepLine;
        }

        /// <summary>
        /// Performs one design pass over the whole raster and returns one result per line, in the
        /// order the lines were given.
        /// </summary>
        private static SweepDesignResult[] apply(
            RasterStoreFast outputRaster,
            IEnumerable<SweepLine> lines,
            ProgressChangedEventHandler progressUpdater = null,
            CancellationToken cancellationToken = default)
        {
            //Check inputs
            ExceptionHelper.ThrowIfArgNull(outputRaster, nameof(outputRaster));
            ExceptionHelper.ThrowIfArgNull(lines, nameof(lines));
            if (!lines.Any())
                return new SweepDesignResult[] { };

            //Create results
            Dictionary<SweepLine, SweepDesignResult> resultElements = new Dictionary<SweepLine, SweepDesignResult>();
            var linesTmp = new List<(SweepLine line, BitArray2D lineBitmap)>();
            try
            {
                foreach (var line in lines)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The bitmask marks the cells this line may affect. Work is done on a clone
                    // whose Tag holds the original, so the finally block can copy import/export
                    // values back to it.
                    var lineBitmap = line.GetBitmask(outputRaster, cancellationToken);
                    var line2 = line.Clone();
                    line2.Tag = line;
                    linesTmp.Add((line2, lineBitmap));
                    line2.PrepareImportExportArray(outputRaster.CellWidth);
                    resultElements.Add(line2, new SweepDesignResult());
                }
                cancellationToken.ThrowIfCancellationRequested();
                var nullValue = outputRaster.NullValue;
                // A snapshot of the raster, so elevations are computed from the surface as it was
                // before this pass even after earlier cells have been overwritten.
                var outputClone = outputRaster.Clone();

                int progress = 0;
                for (int x = 0; x < outputRaster.ColumnCount; x++)
                {
                    for (int y = 0; y < outputRaster.RowCount; y++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var utmPoint = outputRaster.GridPoint2UTM(x, y);
                        var defaultElevation = outputRaster.Grid[x, y];
                        if (defaultElevation != nullValue)
                        {
                            var elevation = defaultElevation;
                            // Only lines whose bitmask covers this cell compete; when several
                            // overlap, the nearest by 2D distance wins.
                            var linesTmpMatch = linesTmp.Where(v => v.lineBitmap[x, y]).ToList();
                            var sweepLine = GetNearestSweep(utmPoint, linesTmpMatch.Select(i => i.line), cancellationToken);
                            if (sweepLine != null)
                            {
                                elevation = sweepLine.GetElevationForPoint(outputClone, new PoInt(x, y), out var t);
                                // Unchanged, NaN or infinite elevations leave both the cell and
                                // the statistics untouched.
                                if (elevation != defaultElevation && !double.IsNaN(elevation) && !double.IsInfinity(elevation))
                                {
                                    cancellationToken.ThrowIfCancellationRequested();
                                    outputRaster[x, y] = elevation;
                                    var rez = resultElements[sweepLine];


                                    // Differences are summed as per-cell depths here and become
                                    // volumes after the CellArea scaling below. The entry at
                                    // position t along the line gets the signed difference, which
                                    // is negative for cut.
                                    if (elevation < defaultElevation)
                                    {
                                        // Cut is a removal there for a negative value
                                        rez.cutVolumeM3 += defaultElevation - elevation;
                                        rez.cutPixelCount++;

                                        sweepLine.UpdateImportExportValues(t, outputRaster.CellWidth, elevation - defaultElevation);
                                    }
                                    else
                                    {
                                        //Addition to the quarry
                                        rez.fillVolumeM3 += elevation - defaultElevation;
                                        rez.fillPixelCount++;

                                        sweepLine.UpdateImportExportValues(t, outputRaster.CellWidth, elevation - defaultElevation);
                                    }
                                }
                            }
                        }
                    }

                    if (progressUpdater != null)
                    {
                        Interlocked.Increment(ref progress);
                        // Reported once per column: after 3 of 200 columns, floor(1.5) gives 1
                        // percent.
                        double report = Math.Floor((double)progress / outputRaster.ColumnCount * 100d);
                        progressUpdater(null, new ProgressChangedEventArgs((int)report, null));
                    }
                }

                foreach (var result in resultElements)
                {
                    // Converts summed depths to volumes, e.g. 12.5 summed depth with a CellArea of
                    // 4 gives 50.
                    result.Value.cutVolumeM3 *= outputRaster.CellArea;
                    result.Value.fillVolumeM3 *= outputRaster.CellArea;
                }

                foreach (var sweeps in linesTmp)
                {
                    var sweep = sweeps.line;
                    cancellationToken.ThrowIfCancellationRequested();
                    for (int i = 0; i < sweep.ImportExportValues.Length; i++)
                    {
                        // Import/export entries are scaled the same way, in float precision.
                        sweep.ImportExportValues[i].Cut *= (float)outputRaster.CellArea;
                        sweep.ImportExportValues[i].Fill *= (float)outputRaster.CellArea;
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();
                if (outputRaster.ContinuousColorTable != null)
                {
                    // Cell values have changed, so the colour table list is rebuilt from the
                    // continuous table.
                    outputRaster.ColorTableList = ColorTablesLib.CreateColorTableListFromContinuousColorTable(outputRaster);
                }
                // The final report passes the modified raster as its UserState.
                progressUpdater?.Invoke(null, new ProgressChangedEventArgs(100, outputRaster));

                cancellationToken.ThrowIfCancellationRequested();
                return resultElements.Select(r => r.Value).ToArray();
            }
            finally
            {
                foreach (var item in linesTmp)
                {
                    var sweep = item.line;
                    // Runs on success, exception or cancellation. Values are copied back to the
                    // originals only if not cancelled, but every clone is disposed.
                    if (!cancellationToken.IsCancellationRequested)
                        ((SweepLine)sweep.Tag).ImportExportValues = sweep.ImportExportValues;
                    sweep.Dispose();
                }
            }
        }


        /// <summary>
        /// Replaces each line's Points with a lazy projection that adds the offset to every Z.
        /// Because Point3D is a struct, p is a copy, so the underlying points are untouched.
        /// Repeated calls stack, so the effective shift is the sum of all offsets.
        /// </summary>
        private static void applyOffset(IEnumerable<SweepLine> lines, double cutOffset)
        {
            foreach (var line in lines)
            {
                line.Points = line.Points.Select(p =>
                {
                    p.Z += cutOffset;
                    return p;
                });
            }
        }

        public static SweepLine GetNearestSweep(Point utmPoint, IEnumerable<SweepLine> sweeps, CancellationToken cancellationToken)
        {
            var nearestDistance = double.MaxValue;
            SweepLine nearestSweep = null;
            // A single candidate is returned without measuring distance. An empty set returns
            // null, and on equal distances the first sweep wins because the comparison is strict.
            if (sweeps.CountIs(1))
            {
                return sweeps.Single();
            }
            foreach (var sweep in sweeps)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var dist = sweep.Points2D.DistanceToLine(utmPoint);
                if (nearestDistance > dist)
                {
                    nearestDistance = dist;
                    nearestSweep = sweep;
                }
            }
            return nearestSweep;
        }
        #endregion
    }

    /// <summary>
    /// Totals for one sweep line; after apply the volumes are depth sums times cell area, and the
    /// pixel counts are kept as doubles.
    /// </summary>
    public class SweepDesignResult
    {
        public double cutVolumeM3;
        public double cutPixelCount;
        public double fillVolumeM3;
        public double fillPixelCount;

        /// <summary>
        /// Sums every field across the results; with no results all four totals are zero.
        /// </summary>
        public static
            (double cutVolumeM3,
            double cutPixelCount,
            double fillVolumeM3,
            double fillPixelCount)
            Merge(params SweepDesignResult[] results)
        {
            var (cutVolume, cutPixel, fillVolume, fillPixel) = 
                (0.0, 0.0, 0.0, 0.0);

            foreach (var result in results)
            {
                cutVolume += result.cutVolumeM3;
                cutPixel += result.cutPixelCount;
                fillVolume += result.fillVolumeM3;
                fillPixel += result.fillPixelCount;
            }

            return (cutVolume, cutPixel, fillVolume, fillPixel);
        }
    }
}
