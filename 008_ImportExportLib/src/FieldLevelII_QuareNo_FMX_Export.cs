/*
 * Exports a design and its cut/fill raster to the older .gps control-file format by reusing the
 * base TMX export with a fixed size limit. InvalidMessage first runs the base checks, then
 * measures the .gps grid that the cut/fill raster would fill around the master benchmark. It warns
 * when that size passes 500000 and rejects an envelope whose longest edge is over 500 pixels.
 * Export resamples every raster to PixelSize before handing over to the base export.
 * GetSuggestedPixelSize doubles the design's cell width until the grid or the edge ratio comes
 * within those limits.
 */
namespace ImportExportLib
{
    using CommonLib;
    using CommonLib.HelperCode;
    using ImportExportLib.QuareNo.HelperCode;
    using JohnDeere.EIC.SpatialTools;
    using JohnDeere.EIC.SpatialTools.Renderings;
    using MapLib;
    using NGettext.Wpf;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// An implementation of the FieldLevelII export in the FMX format.
    /// </summary>
    public class FieldLevelII_QuareNo_FMX_Export : FieldLevelII_QuareNo_TMX_Export
    {
        /// <summary>
        /// Target cell size used by Export for resampling; it raises change notification for bound
        /// UI.
        /// </summary>
        private double _PixelSize;

        public override string Name => Translation._("Field Level II FMX");

        public override string Description => Translation._("Field Level II .gps file in the older FMX format. This differs from the TMX in that it only allows filesizes up to 1mb.");

        /// <summary>
        /// Initializes a new instance of the <see cref="FieldLevelII_QuareNo_FMX_Export"/> class.
        /// </summary>
        public FieldLevelII_QuareNo_FMX_Export()
        {
            // Keeping this false makes InvalidMessage always apply the size and edge checks for
            // this format.
            this.CanExceedMaximumStorageSize = false;
        }

        /// <summary>
        /// Gets or sets the size of each pixel.
        /// </summary>
        /// <value>
        /// The size of the pixel.
        /// </value>
        public double PixelSize
        {
            get { return this._PixelSize; }
            set
            {
                // Skipping equal values avoids raising a change notification when nothing changed.
                if (this._PixelSize == value)
                {
                    return;
                }

                this._PixelSize = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.PixelSize)));
            }
        }

        /// <summary>
        /// Gets an error message if this file can't be exported with the specified options
        /// </summary>
        /// <param name="rastersOrImages">The rasters or images.</param>
        /// <param name="pointLabels">The point labels.</param>
        /// <param name="linework">The linework.</param>
        /// <param name="guidanceLines">The guidance lines.</param>
        /// <param name="surveyPoints">The survey points.</param>
        /// <param name="utmZone">The UTM zone.</param>
        /// <param name="utmNS">The UTM ns.</param>
        /// <returns>System.String.</returns>
        public override string InvalidMessage(IEnumerable<RasterStoreFast> rastersOrImages, IEnumerable<PointLabel> pointLabels, IEnumerable<LineworkPath> linework, IEnumerable<LineworkPath> guidanceLines, IEnumerable<XYZPoint> surveyPoints, int utmZone, string utmNS)
        {
            var baseResult = base.InvalidMessage(rastersOrImages, pointLabels, linework, guidanceLines, surveyPoints, utmZone, utmNS);
            if (!string.IsNullOrEmpty(baseResult))
            {
                return baseResult;
            }

            // Both layer lookups use First, so input without a Design or CutFill raster throws
            // rather than returning a message.
            if (!this.CanExceedMaximumStorageSize)
            {
                var design = rastersOrImages.First(r => r.LayerType == SurfaceLayerTypesV2.Design);
                var cutFill = rastersOrImages.First(r => r.LayerType == SurfaceLayerTypesV2.CutFill);
                // An explicit benchmark wins, then one computed from the point labels, and finally
                // a label at a default XYZPoint.
                var masterBench = this.MasterBenchMark ?? this.GetComputedMasterBench(pointLabels) ?? new PointLabel(new XYZPoint());

                var masterBenchLL = new XYZPoint(CoordsConvert.ConvertUtmToLl(masterBench.Position, utmZone, utmNS), masterBench.Position.Z);
                var quareNoGrid = FindEnclosingEnvelope(design, cutFill, design.CellWidth, masterBenchLL, this.RowDirectionDegrees);
                try
                {
                    // A MasterBenchDistanceException raised while building the grid is turned into
                    // the returned error message.
                    int fileSize = (int)GetQuareNoGridFromUtmGrid(cutFill, quareNoGrid).Item1.getSize();
                    // A large grid only sets Warning and does not make the export invalid. The
                    // message reports size × 2 / 1,000,000, so a size of 600000 is shown as "1.20"
                    // MB.
                    if (fileSize > 500000)
                    {
                        this.Warning = Translation._("It is likely that your control file will end up being too large (it is a bit larger than {0}MB). You should increase the pixel size in order to decrease the file size. Alternatively, if you need the higher definition, you could divide your design into smaller sub-regions.", (fileSize * 2 / 1000000d).ToString("N2"));
                    }
                }
                catch (MasterBenchDistanceException mde)
                {
                    return mde.Message;
                }

                // Uses the raster's current cell width, not PixelSize. For example, a 600 m
                // longest edge with 1 m cells gives a ratio of 600, which is rejected.
                if ((Math.Max(cutFill.Envelope.Width, cutFill.Envelope.Height) / cutFill.CellWidth) > 500d)
                {
                    return Translation._("Your longest edge ({0}) must not be more than 500X your pixel size ({1}).", Units.FormatAsChosenLengthUnits(Math.Max(cutFill.Envelope.Width, cutFill.Envelope.Height), "N2"), Units.FormatAsChosenLengthUnits(cutFill.CellWidth, "N2"));
                }
            }

            return null;

        }

        /// <summary>
        /// Exports the linework to the specified output path.
        /// </summary>
        /// <param name="outputPath">The output path.</param>
        /// <param name="rastersOrImages">The rasters or images.</param>
        /// <param name="markers">The markers.</param>
        /// <param name="lineworks">The lineworks.</param>
        /// <param name="guidanceLines">The guidance lines.</param>
        /// <param name="surveyPoints">The survey points.</param>
        /// <param name="utmZone">The UTM zone.</param>
        /// <param name="utmNS">The UTM ns.</param>
        /// <param name="progressChanged">The progress changed.</param>
        /// <param name="token">The token.</param>
        /// <returns>True if successful.</returns>
        override
        public bool Export(string outputPath, IEnumerable<RasterStoreFast> rastersOrImages = null, IEnumerable<PointLabel> markers = null, IEnumerable<LineworkPath> lineworks = null, IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null, int utmZone = 0, string utmNS = null, ProgressChangedEventHandler progressChanged = null, CancellationToken token = default)
        {
            // resample our dataset
            rastersOrImages = (rastersOrImages ?? new List<RasterStoreFast>()).Select(r => RasterMorphs.ResampleRasterStore(r.Clone(), this.PixelSize));

            // then call the export method

            return base.Export(outputPath, rastersOrImages, markers, lineworks, guidanceLines, surveyPoints, utmZone, utmNS, progressChanged, token);
        }

        /// <summary>
        /// Suggests a pixel size for the control file, using the design's own UTM zone and
        /// hemisphere to place the benchmark. Any failure while measuring is recorded in telemetry,
        /// and the size reached so far is returned.
        /// </summary>
        public static double GetSuggestedPixelSize(RasterStoreFast design, RasterStoreFast cutFill, PointLabel masterBench, double rowDirectionDegrees)
        {
            if (design is null)
            {
                throw new ArgumentNullException(nameof(design));
            }
            if (cutFill is null)
            {
                throw new ArgumentNullException(nameof(cutFill));
            }
            if (masterBench is null)
            {
                throw new ArgumentNullException(nameof(masterBench));
            }

            var masterBenchLL = new XYZPoint(CoordsConvert.ConvertUtmToLl(masterBench.Position, design.UTMZone, design.UTMNS), masterBench.Position.Z);
            // Starting at int.MaxValue means the first pass runs whenever the edge ratio is over
            // 500. If the ratio is 500 or less, the design cell width is returned unchanged.
            int cellCount = int.MaxValue;
            var pixelSize = design.CellWidth;
            var imageWidth = Math.Max(cutFill.Envelope.Width, cutFill.Envelope.Height);
            try
            {
                // The loop stops once either the grid size is 500000 or less or the edge ratio is
                // 500 or less. Because the size doubles after each measurement over the limit, a start of 1 on a
                // 1200 m edge whose grid stays above 500000 tests 1 and then 2, and returns 4.
                while (cellCount > 500000 && (imageWidth / pixelSize) > 500d)
                {
                    var quareNoGrid = FindEnclosingEnvelope(design, cutFill, pixelSize, masterBenchLL, rowDirectionDegrees);
                    cellCount = (int)GetQuareNoGridFromUtmGrid(cutFill, quareNoGrid).Item1.getSize();
                    if (cellCount > 500000)
                    {
                        pixelSize *= 2d;
                    }
                }
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
            }

            return pixelSize;
        }
    }
}
