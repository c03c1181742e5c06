/*
 * Moves imported layers into the UTM zone held by a UTMManager, and merges or labels import
 * output. The conversion drops empty layers and gathers every remaining position in lat/lon. It
 * averages them so the manager can pick or confirm a zone, and only then reprojects point lines
 * and markers in place. The returned result shares those layer objects with its input. Flatten
 * merges several results, and the colour helpers build suffixes for line names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using CommonLib;

using CommonLib.HelperCode;
using DotSpatial.Data;
using DotSpatial.Projections;
using ImportExportLib.DotSpatial;
using ImportExportLib.Models;
using DotSpatial.Topology.Utilities;
using NGettext.Wpf;

namespace ImportExportLib
{
    public static class ImportHelpers
    {
        /// <summary>
        /// Lines of exactly this colour are named with the translated word Contour by
        /// GetLineNameByColor instead of a colour name.
        /// </summary>
        public static Color TCI_CONTOUR_LINE_COLOR = Colors.DarkBlue;
        public static Color EZGRADE_LINE_COLOR = Colors.DarkKhaki;

        /// <summary>
        /// Wraps loose point and marker layers in a result and treats their coordinates as lat/lon.
        /// </summary>
        internal static ImportResults ConvertAllLayersToUtm(IEnumerable<ImportPointsLayer> pointLayersLL,
            IEnumerable<ImportMarkerLayer> markersLayersLL,
            UTMManager utmManager, CancellationToken cancellationToken)
        {
            if (utmManager == null)
                throw new ArgumentNullException(nameof(utmManager));
            return ConvertAllLayersToUtm(new ImportResults
                {
                    PointLayers = pointLayersLL,
                    Markers = markersLayersLL
                }, ProjectionHelpers.GetLLProjection(),
                utmManager, cancellationToken);
        }

        /// <summary>
        /// Shorthand for a result whose coordinates are already in lat/lon.
        /// </summary>
        internal static ImportResults ConvertAllLayersToUtm(ImportResults inLatLon,
            UTMManager utmManager, CancellationToken cancellationToken)
        {
            return ConvertAllLayersToUtm(inLatLon, ProjectionHelpers.GetLLProjection(), utmManager, cancellationToken);
        }

        internal static ImportResults ConvertAllLayersToUtm(ImportResults importResults,
            ProjectionInfo projection, UTMManager utmManager, CancellationToken cancellationToken)
        {
            if (importResults == null)
                throw new ArgumentNullException(nameof(importResults));
            if (projection == null)
                throw new ArgumentNullException(nameof(projection));
            if (utmManager == null)
                throw new ArgumentNullException(nameof(utmManager));
            
            cancellationToken.ThrowIfCancellationRequested();
            // Layers without points, markers without a position and rasters missing their raster
            // or extent are skipped by every later step, but they still appear unchanged in the
            // returned result. These Where queries are lazy, so each foreach below evaluates the
            // filter again.
            var pointLayers = importResults.PointLayers.OrEmptyIfNull().Where(p => p?.TotalPointsCount > 0);
            cancellationToken.ThrowIfCancellationRequested();
            var markersLayers = importResults.Markers.OrEmptyIfNull().Where(m => m?.Position != null);
            cancellationToken.ThrowIfCancellationRequested();
            var rasterLayers = importResults.Rasters.OrEmptyIfNull().Where(r => (r?.Raster != null) && (r?.Extent != null));
            cancellationToken.ThrowIfCancellationRequested();

            List<XYZPoint> AllPoints = new List<XYZPoint>();

            // The zone is chosen from lat/lon positions, so data in another projection is
            // reprojected to lat/lon here only to find the centre; the layers themselves are not
            // altered yet.
            if (projection != ProjectionHelpers.GetLLProjection())
            {
                AllPoints.AddRange(pointLayers
                    .SelectMany(p => p.Points.SelectMany(pp => pp).Reproject(projection,
                        ProjectionHelpers.GetLLProjection())));
                cancellationToken.ThrowIfCancellationRequested();
                AllPoints.AddRange(markersLayers.Select(p => p.Position.Reproject(projection,
                    ProjectionHelpers.GetLLProjection())));
                cancellationToken.ThrowIfCancellationRequested();
                AllPoints.AddRange(rasterLayers.Select(r =>
                    new XYZPoint(r.Extent.GetCenter().Reproject(projection,
                        ProjectionHelpers.GetLLProjection()))));
            }
            else
            {
                AllPoints.AddRange(pointLayers.SelectMany(p => p.Points.SelectMany(pp => pp)));
                cancellationToken.ThrowIfCancellationRequested();
                AllPoints.AddRange(markersLayers.Select(p => p.Position));
                cancellationToken.ThrowIfCancellationRequested();
                AllPoints.AddRange(rasterLayers.Select(r => new XYZPoint(r.Raster.Envelope.GetCenter())));
            }

            // The reference point is the plain mean of all X and Y values; for example, points at
            // (10, 50) and (12, 52) give (11, 51). With no positions, no zone check is made. A
            // refusal returns an error before any layer has been changed.
            if (AllPoints.Any())
            {
                if (!utmManager.SetUTMZoneIfRequired(new Point(AllPoints.Average(p => p.X), AllPoints.Average(p => p.Y)),
                    projection))
                {
                    return ImportResults.Error(Translation._("Can't import the data, it's too far away from current data"));
                }
            }

            // From here on, layers are modified in place: each line in Points is replaced by its
            // reprojection into the manager's zone. For a simplified survey layer, Points returns
            // the cached simplified lines, so those are the lines replaced.
            foreach (var pl in pointLayers)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (var i = 0; i < pl.Points.Count; i++)
                {
                    pl.Points[i] = pl.Points[i].Reproject(projection, utmManager).ToArray();
                }
            }

            foreach (var p in markersLayers)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A marker is reprojected as a one-point sequence and takes the first resulting
                // point.
                p.Position = new[] { p.Position }.Reproject(projection, utmManager).FirstOrDefault();
            }

            foreach (var r in rasterLayers)
            {
                cancellationToken.ThrowIfCancellationRequested();
                throw new NotImplementedException(
                    "Not yet clever enough to reproject a raster. Please request from our support team");
            }

            cancellationToken.ThrowIfCancellationRequested();
            // The new result copies references, so it shares the reprojected layer objects with
            // the input.
            return new ImportResults
            {
                Rasters = importResults.Rasters,
                Markers = importResults.Markers,
                PointLayers = importResults.PointLayers,
                ErrorMessage = importResults.ErrorMessage,
                WarningMessage = importResults.WarningMessage,
                SourceImport = importResults.SourceImport,
                Filename = importResults.Filename
            };
        }

        /// <summary>
        /// Flatten a list of ImportResults into a single ImportResults.  Usually from an input selector processor.
        /// </summary>
        /// <param name="importResults">Input results</param>
        /// <returns>The list of results turned into a single result</returns>
        internal static ImportResults Flatten(this IEnumerable<ImportResults> importResults)
        {
            var allMarkers = new List<ImportMarkerLayer>();
            var allPointLayers = new List<ImportPointsLayer>();
            var allRasters = new List<ImportRasterLayer>();
            var errorMessages = new List<string>();
            // Each result adds its markers, point layers and rasters in input order. Warnings,
            // filenames and source imports are not carried into the merged result.
            foreach (var ir in importResults)
            {
                if (ir.Markers?.Any() ?? false)
                {
                    allMarkers.AddRange(ir.Markers);
                }

                if (ir.PointLayers?.Any() ?? false)
                {
                    allPointLayers.AddRange(ir.PointLayers);
                }

                if (ir.Rasters?.Any() ?? false)
                {
                    allRasters.AddRange(ir.Rasters);
                }

                if (!string.IsNullOrEmpty(ir.ErrorMessage))
                {
                    errorMessages.Add(ir.ErrorMessage);
                }
            }

            // Identical error messages appear once, joined by newlines; for example, errors A, A
            // and B become A and B on two lines. With no errors, ErrorMessage is null rather than
            // empty.
            return new ImportResults
            {
                ErrorMessage = errorMessages.Any() ? string.Join("\n", errorMessages.Distinct()) : null,
                Markers = allMarkers,
                PointLayers = allPointLayers,
                Rasters = allRasters
            };
        }
        /// <summary>
        /// Builds a suffix for a line name. Black gives an empty string, the contour colour gives a
        /// dash plus the translated Contour, and any other colour gives a dash plus its colour
        /// name; for example, pure red gives -Red.
        /// </summary>
        public static string GetLineNameByColor(Color lineColor)
        {
            if (lineColor == Colors.Black)
                return string.Empty;

            var colorName = lineColor == TCI_CONTOUR_LINE_COLOR ? Translation._("Contour") : getColorName(lineColor);
            return $"-{colorName}";
        }

        /// <summary>
        /// Uses reflection to find a public static System.Drawing.Color property with the same ARGB
        /// value and takes the first match's name. When none matches, the Name of a colour built
        /// from ARGB is its hex value, upper-cased here, so 0xFF123456 gives FF123456.
        /// </summary>
        public static string getColorName(Color color)
        {
            System.Drawing.Color dColor = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
            IEnumerable<System.Drawing.Color> matches = typeof(System.Drawing.Color).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Where(p => ((System.Drawing.Color)p.GetValue(null)).ToArgb() == dColor.ToArgb()).Select(p => (System.Drawing.Color)p.GetValue(null));
            return !matches.Any() ? dColor.Name.ToUpper() : matches.First().Name;
        }
    }
}
