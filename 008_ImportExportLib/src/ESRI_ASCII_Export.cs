/*
 * Writes raster surfaces as ESRI ASCII grid text: one file for a single surface, or a folder of
 * files when there are several. ExportAsync picks the single-file or folder path, and the folder
 * path calls exportSingleAsync once per surface. Each file has a header (size, lower-left origin,
 * cell size, no-data value) followed by cell values, top row first. The public settings control
 * whether the grid is in UTM or resampled to lat/lon, whether the origin is a corner or a cell
 * center, whether rows end with line breaks, and which no-data value is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CommonLib;
using System.Windows;
using MapLib;
using CommonLib.HelperCode;
using System.Threading.Tasks;
using NGettext.Wpf;
using System.ComponentModel;
using ImportExportLib.Models;


namespace ImportExportLib
{
    /// <summary>
    /// The base exporter implements neither IExportSingleFile nor IExportFolder, so ExportAsync
    /// asks GetExportType for a nested single-file or folder instance. That instance only decides
    /// the path; the writing methods run on this instance with its own settings.
    /// </summary>
    public class ESRI_ASCII_Export: INotifyPropertyChanged, IExportSingleFileOrFolder
    {
        public bool SupportsRasters => true;
        /// <summary>
        /// Only rasters are supported, and every raster type in IExportHelpers.AllRasterTypes is
        /// accepted.
        /// </summary>
        public IEnumerable<SurfaceLayerTypesV2> SupportedRasters => IExportHelpers.AllRasterTypes;
        public bool SupportsLinework => false;
        public bool SupportsMarkers => false;
        public bool SupportsGuideLines => false;
        public bool SupportsImages => false;
        public bool SupportsSurvey => false;
        public string Name => "ESRI ASCII";
        public string Description => "Exports surfaces as a grid of points in Lat/Lon.";
        public string RequiredDescription => "Surfaces";

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        string warning;
        public string Warning
        {
            get => warning;
            set
            {
                // Equal strings return early, so PropertyChanged fires only on a real change;
                // Error below follows the same rule.
                if (string.Equals(warning, value, StringComparison.Ordinal)) { return; }
                warning = value;
                OnPropertyChanged(nameof(Warning));
            }
        }

        string error;
        public string Error
        {
            get => error;
            set
            {
                if (string.Equals(error, value, StringComparison.Ordinal)) { return; }
                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        /// <summary>
        /// When false, no line break is written after a row, so every value ends up on one line
        /// separated by spaces.
        /// </summary>
        private bool includeNewLineBetweenRows = true; 
        public bool IncludeNewLineBetweenRows
        {
            get => includeNewLineBetweenRows;
            set
            {
                if (includeNewLineBetweenRows == value) { return; }
                includeNewLineBetweenRows = value;
                OnPropertyChanged(nameof(IncludeNewLineBetweenRows));
            }
        }

        /// <summary>
        /// True resamples the grid into lat/lon; false writes the raster's own UTM cells unchanged.
        /// </summary>
        private bool exportInLatLonOrUtm = false;
        public bool ExportInLatLonOrUtm
        {
            get => exportInLatLonOrUtm;
            set
            {
                if (exportInLatLonOrUtm == value) { return; }
                exportInLatLonOrUtm = value;
                OnPropertyChanged(nameof(ExportInLatLonOrUtm));
            }
        }

        /// <summary>
        /// True writes XLLCORNER/YLLCORNER; false writes XLLCENTER/YLLCENTER, shifted half a cell
        /// inward.
        /// </summary>
        private bool exportAsCornerOrCenterOfExtent = false;
        public bool ExportAsCornerOrCenterOfExtent
        {
            get => exportAsCornerOrCenterOfExtent;
            set
            {
                if (exportAsCornerOrCenterOfExtent == value) { return; }
                exportAsCornerOrCenterOfExtent = value;
                OnPropertyChanged(nameof(ExportAsCornerOrCenterOfExtent));
            }
        }

        /// <summary>
        /// Written as NODATA_VALUE in the header, and written in place of every cell equal to the
        /// raster's NullValue.
        /// </summary>
        private double noData_Value = -9999;
        public double NoData_Value
        {
            get => noData_Value;
            set
            {
                if (noData_Value == value) { return; }
                noData_Value = value;
                OnPropertyChanged(nameof(NoData_Value));
            }
        }

        /// <summary>
        /// Returns the shared sanity-check message, or null when the inputs can be exported.
        /// </summary>
        public string InvalidMessage(IEnumerable<RasterStoreFast> rastersOrImages, IEnumerable<PointLabel> pointLabels, IEnumerable<LineworkPath> linework, IEnumerable<LineworkPath> guidanceLines, IEnumerable<XYZPoint> surveyPoints, int utmZone, string utmNS)
        {
            var sanity = IExportHelpers.IsValidSanityCheck(this, rastersOrImages, pointLabels, linework, guidanceLines, surveyPoints, utmZone);
            if (sanity is not null) return sanity;
            return null;
        }
        public bool Export(string outputPath, IEnumerable<RasterStoreFast> rasters = null, IEnumerable<PointLabel> markers = null, IEnumerable<LineworkPath> lineworks = null, IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null, int utmZone = default, string utmNS = null, ProgressChangedEventHandler progressChanged = null, CancellationToken token = default)
        {
            // Blocks the caller until the async export finishes on the thread pool; through
            // Task.Result, failures arrive wrapped in an AggregateException.
            return Task.Run(async () => await ExportAsync(outputPath, rasters, markers, lineworks, guidanceLines, surveyPoints, utmZone, utmNS, progressChanged, token)).Result;
        }
        public async Task<bool> ExportAsync(string outputPath, IEnumerable<RasterStoreFast> rasters = null, IEnumerable<PointLabel> markers = null, IEnumerable<LineworkPath> lineworks = null, IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null, int utmZone = default, string utmNS = null, ProgressChangedEventHandler progressChanged = null, CancellationToken token = default)
        {
            // Records the item counts up front. The disposed telemetry scope then carries Success,
            // set only when the export returns normally.
            using var telemetry = Telemetry.TrackFunction(
                "ESRI ASCII",
                "Export",
                token,
                ("Raster count", rasters?.Count()),
                ("Linework count", lineworks?.Count()),
                ("GuidanceLines count", guidanceLines?.Count()),
                ("SurveyPoints count", surveyPoints?.Count()));

            try
            {
                // Determine the actual exporter to use
                IExport exportType = this;
                // Only the base class reaches GetExportType; the nested subclasses already
                // implement one of the two interfaces.
                if (exportType is not IExportSingleFile and not IExportFolder)
                {
                    exportType = GetExportType(rasters, markers, lineworks, guidanceLines, surveyPoints, utmZone, utmNS);
                }
                // A single-file instance always takes the single path, using only the first
                // raster. A folder instance always takes the folder path.
                var exportSuccess = (exportType is IExportSingleFile || Path.GetExtension(outputPath) != null && exportType is not IExportFolder) ?
                    await exportSingleAsync(outputPath, rasters.First(), progressChanged, token) :
                    await exportFolderAsync(outputPath, rasters, progressChanged, token);
                telemetry.Success = exportSuccess;
                return exportSuccess;
            }
            catch (Exception ex)
            {
                telemetry.TrackException(ex);
                throw ex;
            }
        }

        public IExport GetExportType(IEnumerable<RasterStoreFast> rasterOrImages = null, IEnumerable<PointLabel> markers = null, IEnumerable<LineworkPath> lineworks = null, 
            IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null, int utmZone = default, string utmNS = null)
        {
            // A null, empty or one-item sequence all satisfy "is not > 1", so they give the
            // single-file variant; two or more give the folder variant. All six settings are
            // copied so either variant behaves like this instance.
            return rasterOrImages?.Count() is not > 1 ? 
                new ESRI_ASCII_ExportSingle { ExportInLatLonOrUtm = this.ExportInLatLonOrUtm, ExportAsCornerOrCenterOfExtent = this.ExportAsCornerOrCenterOfExtent, IncludeNewLineBetweenRows = this.IncludeNewLineBetweenRows, NoData_Value = this.NoData_Value, Warning = this.Warning, Error = this.Error } 
                : new ESRI_ASCII_ExportFolder { ExportInLatLonOrUtm = this.ExportInLatLonOrUtm, ExportAsCornerOrCenterOfExtent = this.ExportAsCornerOrCenterOfExtent, IncludeNewLineBetweenRows = this.IncludeNewLineBetweenRows, NoData_Value = this.NoData_Value, Warning = this.Warning, Error = this.Error }; 
        }

        /// <summary>
        /// Takes its extension and dialog filter from ESRI_ASCII_Import, so exported files match
        /// what the importer expects.
        /// </summary>
        public class ESRI_ASCII_ExportSingle : ESRI_ASCII_Export, IExportSingleFile
        {
            public static string DefaultFileDialogFilter => ESRI_ASCII_Import.DefaultFileDialogFilter;

            public static string DefaultExtension => ESRI_ASCII_Import.DefaultExtension;

            public string Extension => DefaultExtension;

            public string FileDialogFilter => DefaultFileDialogFilter;
        }
        /// <summary>
        /// Supplies only the translated description shown in the folder picker.
        /// </summary>
        public class ESRI_ASCII_ExportFolder : ESRI_ASCII_Export, IExportFolder
        {
            public string FolderDialogDescription => Translation._("This folder will have all the selected items saved in it");
        }

        public async Task<bool> exportSingleAsync(string outputPath, RasterStoreFast raster, ProgressChangedEventHandler progressChanged = null, CancellationToken token = default)
        {
            // The converter uses the raster's own zone and hemisphere, both for the extent and for
            // each lat/lon sample below.
            var utmManager = new UTMManager(raster.UTMZone, raster.UTMNS);
            // File.CreateText creates or overwrites the file. If the export is cancelled, the file
            // is closed with only the rows written so far.
            using var outputFileWriter = File.CreateText(outputPath);
            var exportInLatOrLongExtent = ExportInLatLonOrUtm ? 
                raster.Envelope.ConvertToLL(raster.UTMZone, raster.UTMNS) : 
                raster.Envelope;
            // In lat/lon mode the cell size is the length of the vector between the converted
            // envelope center and the converted point MovePoint(45, CellWidth) gives from it,
            // rounded to the nearest 0.0000001. Rows and columns keep the UTM counts.
            var cellWidth = ExportInLatLonOrUtm ?
                ((utmManager.ConvertUtmToLl(raster.Envelope.GetCenter()) - utmManager.ConvertUtmToLl(raster.Envelope.GetCenter().MovePoint(45, raster.CellWidth))) as Vector?).Value.Length.RoundToNearest(0.0000001) :
                raster.CellWidth;
            //Write header
            await outputFileWriter.WriteAsync(
                $"NCOLS {raster.ColumnCount}\r\n" +
                $"NROWS {raster.RowCount}\r\n");
            if (ExportAsCornerOrCenterOfExtent) //Corner
            {
                await outputFileWriter.WriteAsync(
                $"XLLCORNER {exportInLatOrLongExtent.X }\r\n" +
                $"YLLCORNER {exportInLatOrLongExtent.Y}\r\n");
            }
            else //Center
            {
                // The center of the lower-left cell: with X = 1000 and a cell size of 2, XLLCENTER
                // is 1001.
                await outputFileWriter.WriteAsync(
                $"XLLCENTER {exportInLatOrLongExtent.X + cellWidth / 2 }\r\n" +
                $"YLLCENTER {exportInLatOrLongExtent.Y + cellWidth / 2}\r\n");
            }
            await outputFileWriter.WriteAsync(
                $"CELLSIZE {cellWidth}\r\n" +
                $"NODATA_VALUE {NoData_Value}\r\n"
                );
            var rowBuilder = new StringBuilder();
            // Row 0 is the top of the grid, as ESRI ASCII expects.
            for (int j = 0; j < raster.RowCount; ++j)
            {
                for (int i = 0; i < raster.ColumnCount; ++i)
                {
                    // Lat/lon mode samples the center of cell (i, j): latitude is the top edge
                    // minus (j + 0.5) cells, longitude is the left edge plus (i + 0.5) cells. That
                    // point is converted back to UTM and sampled from the raster. For j = 0 the
                    // latitude is half a cell below the top edge.
                    var value = ExportInLatLonOrUtm ?
                        raster.GetRasterValueClosestQuad(utmManager.ConvertLlToUtm(exportInLatOrLongExtent.Y + exportInLatOrLongExtent.Height - cellWidth * (j + 0.5),
                        exportInLatOrLongExtent.X + cellWidth * (i + 0.5))) :
                        raster[i,j];
                    // Each value is written straight to the file, followed by a space, including
                    // the last value in the row.
                    outputFileWriter.Write(value == raster.NullValue ? NoData_Value : value);
                    outputFileWriter.Write(" "); 
                }
                // Values never go through rowBuilder, so this step only adds the line break when
                // IncludeNewLineBetweenRows is true.
                if(IncludeNewLineBetweenRows)
                    await outputFileWriter.WriteLineAsync(rowBuilder.ToString());
                else
                    await outputFileWriter.WriteAsync(rowBuilder.ToString());
                rowBuilder.Clear();
                // Progress is reported once per row. Cancellation is checked after each complete
                // row and throws OperationCanceledException.
                progressChanged?.ReportWithDebouncing(this, j, raster.RowCount, (object)null);
                token.ThrowIfCancellationRequested();

            }
            return true;
        }
        internal async Task<bool> exportFolderAsync(string outputfolder, IEnumerable<RasterStoreFast> rasters, ProgressChangedEventHandler progressChanged = null, CancellationToken token = default)
        {
            // Works whether or not the folder already exists. The sequence is copied to a list so
            // it is enumerated only once and can be indexed.
            Directory.CreateDirectory(outputfolder);
            var rastersList = rasters.ToList();
            for (int i = 0; i < rastersList.Count; i++)
            {
                var raster = rastersList[i];
                // Blank names fall back to the translated "Surface"; GetNextUniqueFilename in
                // createFilePath keeps repeated names from overwriting each other.
                var name = string.IsNullOrWhiteSpace(raster.RasterName) ? Translation._("Surface") : raster.RasterName;
                // Each raster gets its own slice of the progress range using integer division:
                // with 3 rasters the slices are 0–33, 33–66 and 66–100. The loop stops at the
                // first export that returns false.
                if (!await exportSingleAsync(createFilePath(name.MakeValidFileName()), raster, progressChanged.GetRescaled(100 * i / rastersList.Count, 100 * (i + 1) / rastersList.Count), token))
                    return false;
            }
            return true;

            string createFilePath(string name)
            {
                // The extension is the one the single-file variant declares.
                return FileHelpers.GetNextUniqueFilename(Path.Combine(outputfolder, name + ESRI_ASCII_ExportSingle.DefaultExtension));
            }
        }
    }
}
