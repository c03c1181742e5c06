/*
 * Base for file importers: Import wraps the subclass's ImportInternal in a telemetry tracker and
 * cleans the result before returning it. Pixel size and projection are recorded when the importer
 * implements those interfaces, and the projection is cached only after an import with neither
 * error nor warning. Cleaning drops empty or invalid point layers, rasters with no statistics or
 * an unusable extent, and markers at invalid positions, turning any drop into one warning.
 * Cancellation is marked on the tracker and rethrown; other exceptions are tracked and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonLib;
using CommonLib.HelperCode;
using ImportExportLib.Models;
using MapLib;
using NGettext.Wpf;

namespace ImportExportLib
{
    public abstract class ImportBase : IImport
    {
        /// <summary>
        /// Held as a factory, so Name re-runs it on every read and returns whatever Translation
        /// gives at that moment.
        /// </summary>
        private readonly Func<string> _name;

        /// <summary>
        /// Defaults to UTMManager.I; subclasses read and set the UTM zone through this property.
        /// </summary>
        public UTMManager UtmManager { get; set; } = UTMManager.I;

        public abstract string Description { get; }

        public ImportBase(Func<string> name, string telemetryName, bool supportsCancellation = false, bool supportsRasters = false, bool supportsMarkers = false, bool supportsPoints = false)
        {
            this._name = name;
            SupportsCancellation = supportsCancellation;
            SupportsRasters = supportsRasters;
            SupportsMarkers = supportsMarkers;
            SupportsPoints = supportsPoints;
            TelemetryName = telemetryName;
        }

        public string Name => _name?.Invoke();

        public bool SupportsCancellation { get; }
        public bool SupportsRasters { get; }
        public bool SupportsMarkers { get; }
        public bool SupportsPoints { get; }

        protected string TelemetryName { get; }

        /// <summary>
        /// Public entry point; subclasses supply only ImportInternal, and every result passes
        /// through the cleaning below.
        /// </summary>
        public async Task<ImportResults> Import(string path, System.ComponentModel.ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var tracker = Telemetry.TrackFunction(TelemetryName, "Import", cancellationToken))
            {
                if (this is IImportWithPixelSize ips)
                {
                    tracker.AddParameter("PixelSize", ips.PixelSize);
                }

                if (this is IImportWithReprojection ipr)
                {
                    tracker.AddParameter("Projection", ipr.Projection?.SelectedProjection?.ToProj4String());
                }

                try
                {
                    var retValue = await ImportInternal(path, tracker, progressChanged, cancellationToken);

                    var badPoints = new List<string>();

                    // Clear any invalid layers
                    List<ImportPointsLayer> pointLayers = retValue.PointLayers.OrEmptyIfNull().Where(p => p.Points?.Any() == true).ToList();
                    // The filtered list objects are assigned back, so the removals in the loops
                    // below show up in retValue.
                    retValue.PointLayers = pointLayers;
                    // A raster whose ZStatistics count is zero holds no data and is dropped.
                    List<ImportRasterLayer> rasterLayers = retValue.Rasters.OrEmptyIfNull().Where(p => p.Raster.ZStatistics.Count != 0).ToList();
                    retValue.Rasters = rasterLayers;
                    List<ImportMarkerLayer> markerLayers = retValue.Markers.OrEmptyIfNull().ToList();
                    retValue.Markers = markerLayers;

                    // Remove point layers that contain an invalid point
                    foreach (var badPoint in pointLayers.ToList())
                    {
                        if (badPoint.Points.Any(pointList => pointList.Any(p => !p.IsValid())))
                        {
                            badPoints.Add(badPoint.Name);
                            pointLayers.Remove(badPoint);
                        }
                    }

                    // Remove rasters that don't contain anything
                    foreach (var badRaster in rasterLayers.ToList())
                    {
                        // Rasters with an empty extent or a corner that fails IsValid are removed;
                        // continue skips the NaN handling for them.
                        if (badRaster.Extent.IsEmpty || !badRaster.Extent.TopLeft.IsValid() || !badRaster.Extent.BottomRight.IsValid())
                        {
                            badPoints.Add(badRaster.Name);
                            rasterLayers.Remove(badRaster);
                            continue;
                        }

                        // Fix rasters if the whole thing is missing
                        badRaster.Raster.Grid.ReplaceValueInPlace(Double.NaN, badRaster.Raster.NullValue);
                        if (double.IsNaN(badRaster.Raster.ZStatistics.Mean))
                        {
                            badRaster.Raster.ZStatistics = null;
                        }
                    }

                    // Remove markers that are invalad
                    foreach (var badMarker in markerLayers.ToList())
                    {
                        if (!badMarker.Position.IsValid())
                        {
                            badPoints.Add(badMarker.Name);
                            markerLayers.Remove(badMarker);
                        }
                    }

                    // Names are gathered only to test whether anything was removed; this warning
                    // replaces any warning set by ImportInternal.
                    if (badPoints.Any())
                    {
                        retValue.WarningMessage = Translation._("Some data was ignored as it had invalid/out of range data. This is normally either an error in the selected projection or a problem with the file.");
                    }

                    if (retValue.ErrorMessage != null)
                    {
                        tracker.Success = false;
                        tracker.AddParameter("Error", retValue.ErrorMessage);
                    }
                    if (retValue.WarningMessage != null)
                    {
                        tracker.AddParameter("Warning", retValue.WarningMessage);
                    }
                    // The projection is cached only when the result carries neither an error nor a
                    // warning.
                    if (retValue.ErrorMessage == null && retValue.WarningMessage == null)
                    {
                        if (this is IImportWithReprojection ipr2) CacheUtil.CacheValues(ipr2.Projection);
                    }

                    retValue.Filename = path;
                    retValue.SourceImport = this;

                    return retValue;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is not tracked as an exception; the tracker is marked as
                    // user-cancelled and the exception passes to the caller.
                    tracker.IsUserCancelled = true;
                    throw;
                }
                catch (AggregateException ae) when (ae.InnerException is OperationCanceledException)
                {
                    tracker.IsUserCancelled = true;
                    throw;
                }
                catch (Exception ex)
                {
                    tracker.TrackException(ex);
                    // Any other exception is recorded on the tracker before being rethrown.
                    throw ex;
                }
            }
        }

        internal abstract Task<ImportResults> ImportInternal(string path, Tracker tracker, System.ComponentModel.ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default(CancellationToken));


        /// <summary>
        /// Shared messages for subclasses, translated again on each access.
        /// </summary>
        internal static string EmptyFileMessage => Translation._("No data was found in the given file.");
        internal static string PixelSizeErrorMessage => Translation._("Please specify the pixel size.");
    }
}
