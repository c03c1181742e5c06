/*
 * Reads a comma-separated point file and turns it into two raster layers for import. The loader
 * checks a fixed nine-column header, skips the line after it, and keeps rows with usable
 * longitude, latitude, existing elevation, proposed elevation and cut/fill values. It sets the UTM
 * zone from the points' average position and converts every point into that zone. ImportInternal
 * takes either an error message or the converted points, then builds surfaces from the first two
 * values of each point, using the cached SurfacingSearchDistance.
 */
using CommonLib.HelperCode;
using ImportExportLib.Models;
using MapLib;
using NGettext.Wpf;
using SurfaceLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

namespace ImportExportLib.TelvitroLib
{
    public class XyzOut_Import : ImportBase, IImportSingleFile, CommonLib.HelperCode.ICacheable
    {
        public static string DefaultExtension = ".xyzout";
        public static string DefaultFileDialogFilter = "XYZ export (*.xyzout)|*.xyzout";

        public XyzOut_Import()
            : base(() => NGettext.Wpf.Translation._("XYZOut import"), "XyzOut", false, true, false, false)
        {
            // Restoring here means any cached SurfacingSearchDistance is already in place before
            // the first import runs.
            CommonLib.HelperCode.CacheUtil.RestoreFromCache(this);
        }

        public string Extension => DefaultExtension;
        public string FileDialogFilter => DefaultFileDialogFilter;

        public override string Description => NGettext.Wpf.Translation._("Supports bringing in design and elevation surfaces");

        [CommonLib.HelperCode.Cache(30, Int32.MaxValue)]
        public double SurfacingSearchDistance { get; set; }


        internal override async System.Threading.Tasks.Task<ImportResults> ImportInternal(
                string path,
                CommonLib.Tracker tracker,
                System.ComponentModel.ProgressChangedEventHandler progressChanged = null,
                System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            var tuple = await LoadXyzOutToMultiXYZPointAsync(path, UtmManager);
            string error = tuple.Item1;
            List<MultiXYZPoint<double>> points = tuple.Item2;
            // The error check runs before the point list is used, so when the zone check fails the
            // list returned with the error is dropped here.
            if (!String.IsNullOrEmpty(error))
            {
                tracker.Success = false;
                return ImportResults.Error(error);
            }

            var surfacingStore = new MultiPointsStore
            {
                UTMZone = UtmManager.UTMZone,
                UTMNS = UtmManager.UTMNS
            };
            foreach (var point in points)
            {
                // Only Z[0] (existing elevation) and Z[1] (proposed elevation) are stored; the
                // cut/fill value at Z[2] is not used for surfacing.
                surfacingStore.AddPoint(new MultiXYZPoint<double>(
                        point.X, point.Y, new List<double> { point.Z[0], point.Z[1] }));
            }

            // The value 2 matches the two heights stored per point; the code below indexes
            // surfaces[0] and surfaces[1], so CreateSurfaces must return at least two surfaces.
            var surfaceCreator =
                    new SurfaceCreation(2, this.SurfacingSearchDistance, 0);
            var surfaces = surfaceCreator.CreateSurfaces(surfacingStore, cancellationToken).ToList();

            // The first returned surface is tagged as the source layer and the second as the
            // target, and the same types are given to the raster layers below.
            surfaces[0].LayerType = SurfaceLayerTypesV2.IsoscratchSource;
            surfaces[1].LayerType = SurfaceLayerTypesV2.IsoscratchTarget;

            var rasters = new List<ImportRasterLayer>
            {
                new ImportRasterLayer(SurfaceLayerTypesV2.IsoscratchSource, surfaces[0]),
                new ImportRasterLayer(SurfaceLayerTypesV2.IsoscratchTarget, surfaces[1]),
            };
            return new ImportResults()
            {
                Rasters = rasters
            };
        }


        internal static async System.Threading.Tasks.Task<(string, List<MultiXYZPoint<double>>)> LoadXyzOutToMultiXYZPointAsync(
                string filename,
                Models.UTMManager utmManager)
        {
            var points = new List<MultiXYZPoint<double>>();
            var fileText = await CommonLib.HelperCode.FileHelpers.ReadAllTextAsync(filename);
            if (String.IsNullOrEmpty(fileText))
            {
                return (NGettext.Wpf.Translation._("Unable to import, The file was empty."), null);
            }
            // Splitting on all three line-ending forms handles files written with any of them, and
            // RemoveEmptyEntries drops blank lines so they do not count toward dataLength.
            var dataLines = fileText.Split(
                    new[] { Environment.NewLine, "\n", "\r" },
                    StringSplitOptions.RemoveEmptyEntries);
            int dataLength = dataLines.Length;

            // A file holding only one non-empty line has no rows to read after the header.
            if (dataLength <= 1)
            {
                return (NGettext.Wpf.Translation._("The file  does not have any data lines."), null);
            }

            var headerLine = dataLines[0];
            if (!headerLineIsWellFormed(headerLine))
            {
                return (
                        NGettext.Wpf.Translation._("The file did not have an appropriate header line."),
                        null);
            }
            var m = headerLine.Split(',');

            // Parsing starts at index 2, so the line right after the header is never read and at
            // least three non-empty lines are needed.
            if (dataLength <= 2)
            {
                string noMB = NGettext.Wpf.Translation._("The file does not have any non MB data lines");
                return ( noMB, null);
            }

            for (int i = 2; i < dataLength; i++)
            {
                var v = dataLines[i].Split(',');
                // Rows that do not split into exactly nine fields are skipped without an error, so
                // a field containing a comma drops its whole row.
                if (v.Length == 9)
                {
                    double cut = 0, existingElevation = 0, predictedElevation = 0;
                    // Column 1 is longitude and column 2 is latitude, matching the header. Rows
                    // outside the valid range, or with either value exactly 0, are skipped.
                    // Easting and northing in columns 3 and 4 are ignored because UTM is
                    // recomputed below. For example, "7, 174.5, -36.8, e, n, 10.2, 11.0, 0.8, c"
                    // gives X=174.5, Y=-36.8 and Z={10.2, 11.0, 0.8}.
                    if (double.TryParse(v[2].Trim(), out var lat) &&
                        double.TryParse(v[1].Trim(), out var lon) &&
                        lat >= -90 && lat <= 90 && lon >= -180 && lon <= 180 &&
                        lat != 0 && lon != 0 &&
                        (double.TryParse(v[5].Trim(), out existingElevation)) &&
                        (double.TryParse(v[6].Trim(), out predictedElevation)) &&
                        (double.TryParse(v[7].Trim(), out cut)))
                    {

                        MultiXYZPoint<double> newMXYZPoint = new MultiXYZPoint<double>(lon, lat,
                                                                                       new List<double>() { existingElevation, predictedElevation, cut});
                        points.Add(newMXYZPoint);
                    }

                }
            }

            Point centerPoint;
            byte zone;
            if (points.Count == 0)
                return (NGettext.Wpf.Translation._("The file does not have any valid data lines."), null);
            // The centre is the plain mean of the longitudes and latitudes; for example, points at
            // longitude 174 and 176 give a centre longitude of 175.
            centerPoint = new Point(points.Select(p => p.X).Average(), points.Select(p => p.Y).Average());
            // If the zone cannot be set, the points come back with the error while still in
            // longitude and latitude.
            if (!utmManager.SetUTMZoneIfRequired(centerPoint))
                return (NGettext.Wpf.Translation._("The points are too far from the current data."), points);

            zone = utmManager.UTMZone;
            var ns = utmManager.UTMNS;
            for (int j = 0; j < points.Count; j++)
            {
                // Every point is converted with the single zone read above, so all points share
                // one grid.
                var point = CommonLib.HelperCode.CoordsConvert.ConvertLlToUtm(
                        new Point(points[j].X, points[j].Y),
                        zone);
                // A new Z list is built that copies all three values, so the converted point keeps
                // cut/fill even though the import uses only the first two.
                points[j] = new MultiXYZPoint<double>(point.X, point.Y, new List<double> { points[j].Z[0], points[j].Z[1], points[j].Z[2] });
            }
            return (null, points);
        }

        /// <summary>
        /// Each of the nine trimmed header fields must match its expected name in order, ignoring
        /// case only, so a name with different inner spacing, such as "Easting (m)", fails the
        /// check.
        /// </summary>
        private static bool headerLineIsWellFormed(string headerLine)
        {
            var v = headerLine.Split(',');
            if (v.Length == 9 &&
                string.Compare("PointNo", v[0].Trim(), StringComparison.OrdinalIgnoreCase) == 0 &&
                string.Compare("Longitude (deg)", v[1].Trim(), StringComparison.OrdinalIgnoreCase) == 0 &&
                string.Compare("Latitude (deg)", v[2].Trim(), StringComparison.OrdinalIgnoreCase) == 0 &&
                string.Compare("Easting(m)", v[3].Trim(), StringComparison.OrdinalIgnoreCase) == 0 &&
                string.Compare("Northing(m)", v[4].Trim(), StringComparison.OrdinalIgnoreCase) == 0 &&
                string.Compare("Elevation Existing(m)", v[5].Trim(), StringComparison.OrdinalIgnoreCase) == 0 &&
                string.Compare("Elevation Proposed(m)", v[6].Trim(), StringComparison.OrdinalIgnoreCase) == 0 &&
                string.Compare("CutFill(m)", v[7].Trim(), StringComparison.OrdinalIgnoreCase) == 0 &&
                string.Compare("Code", v[8].Trim(), StringComparison.OrdinalIgnoreCase) == 0
            )
            {
                return true;
            }
            return false;
        }

    }
}
