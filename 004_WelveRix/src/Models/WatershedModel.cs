/*
 * Turns a source raster into a watershed raster using cached settings. The surface is smoothed,
 * then segmented by the chosen algorithm. The resulting labels are shuffled and wrapped in a new
 * raster that takes its zone, hemisphere, envelope and null value from the source.
 */
using System;
using CommonLib.HelperCode;
using WelveRix.Singleton;
using MapLib;
using SurfaceLib.HelperCode;
using SurfaceLib.Watersheds;

namespace WelveRix.Models
{
    [Serializable]
    public class WatershedModel
    {
        /// <summary>
        /// [Cache] properties are filled from the cache when the constructor runs.
        /// </summary>
        [Cache]
        public SegmentationMethods WatershedSegmentationMethod { get; set; } = SegmentationMethods.Pocknee;

        [Cache]
        public double WatershedSurfaceSmoothStrength { get; set; } = 10;

        public WatershedModel()
        {
            CacheUtil.PopulateFromCache(this);
        }

        public RasterStoreFast CreateWatershedRaster(RasterStoreFast sourceRasterstore, System.Threading.CancellationToken token = default)
        {
            var segmentationMethod = WatershedSegmentationMethod;
            var cellSize = sourceRasterstore.CellHeight;
            // Smoothing size is at least one cell height. For example, a 30-unit cell with
            // strength 10 smooths over 30.
            var planarSmoothSize = Math.Max(1 * cellSize, WatershedSurfaceSmoothStrength);
            var nullValue = sourceRasterstore.NullValue;

            // Segmentation runs on a smoothed copy, and the source grid is passed to the smoother
            // rather than changed in place.
            var smoothedSourceRasterstore = sourceRasterstore.Clone(PlanarSmoothing.SmoothField(sourceRasterstore.Grid, nullValue, cellSize, 0, planarSmoothSize, planarSmoothSize, default));

            // Any unlisted method value falls back to Pocknee.
            IWatershedSegmentation watershedSegmentation = segmentationMethod switch
            {
                SegmentationMethods.Rainfall => new WatershedsRainfall(),
                SegmentationMethods.Pocknee => new WatershedsPocknee(),
                SegmentationMethods.Immersion => new WatershedsImmersion(),
                _ => new WatershedsPocknee()
            };

            // Cancellation is checked before and after segmentation and is also handed to the
            // segmenter.
            token.ThrowIfCancellationRequested();
            var (watersheds, count) = watershedSegmentation.GetWatersheds(smoothedSourceRasterstore.Grid, nullValue, 0, token);
            var shuffledWatersheds = WatershedsHelpers.ShuffleWatersheds(watersheds, nullValue, count);
            token.ThrowIfCancellationRequested();

            // The output grid holds the shuffled labels, not the raw segmentation result.
            return new RasterStoreFast(RasterDataTypes.Double, "Watershed")
            {
                UTMNS = sourceRasterstore.UTMNS,
                UTMZone = sourceRasterstore.UTMZone,
                ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable(),
                Envelope = sourceRasterstore.Envelope,
                NullValue = nullValue,
                Grid = shuffledWatersheds
            };
        }

        /// <summary>
        /// Wraps this model as the Data of the watershed redraw arguments.
        /// </summary>
        internal CommunicationsHub.WatershedRedrawArgs ToWatershedRedrawArgs()
        {
            return new() { Data = this };
        }
    }
}
