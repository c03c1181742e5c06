/*
 * Reads Surfer 6 grid files, text (DSAA) or binary (DSBB), chosen by the first four bytes, into a
 * raster in UTM coordinates. Scan parses the file only when no UTM zone is set yet, so that a
 * lon/lat extent can pick the zone. ImportInternal parses it again, then reprojects lon/lat grids
 * or tags other grids with the current zone. Both readers place grid nodes on the range ends,
 * derive the cell spacing from them and flip rows, so the first file row goes to the last grid
 * row.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommonLib;
using CommonLib.HelperCode;
using ImportExportLib.Helpers;
using ImportExportLib.Models;
using MapLib;
using NGettext.Wpf;

namespace ImportExportLib
{
    public class SurferGrid_Import : ImportBase, IImportSingleFile, ICanScan, IImportNeedsUserInput
    {

        public static string DefaultExtension = ".grd";
        public static string DefaultFileDialogFilter => $"Surfer grid files (*{DefaultExtension})|*{DefaultExtension}";
        /// <summary>
        /// Text cells at or above this value are treated as blank and not written.
        /// </summary>
        private const double NULL_VALUE = 1e+38;
        public string Extension => DefaultExtension;
        public string FileDialogFilter => DefaultFileDialogFilter;

        public SurferGrid_Import() : base(() => Translation._("Surfer grid elevations"), "SurferGrid", true, true)
        {
        }

        public override string Description => Translation._("Import elevation grid data sets from an ASCII format Surfer Grid file");

        /// <summary>
        /// Returns null without reading the file when a zone is already set; otherwise null on
        /// success or a translated message.
        /// </summary>
        public async Task<string> Scan(string filename, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (Telemetry.TrackFunction(TelemetryName, "Scan"))
            {
                if (UtmManager.IsUTMZoneSet() == false)
                {
                    RasterStoreFast formatGrid = null;

                    // Only the four signature bytes are read, and their case is ignored.
                    var buffer = FileHelpers.ReadByteArrayFromDisk(filename, 0, 4);
                    var header = System.Text.Encoding.ASCII.GetString(buffer);
                    if (header.ToUpperInvariant() == "DSAA")
                    {
                        formatGrid = await readSurfer6TextFileAsync(filename, true);
                    }
                    else if (header.ToUpperInvariant() == "DSBB")
                    {
                        formatGrid = readSurfer6BinaryFile(filename, true);
                    }
                    // Covers an unknown signature and any header a reader rejects by returning
                    // null.
                    if (formatGrid == null)
                        return Translation._("This file does not appear to be a valid Surfer Grid file");

                    if (formatGrid.Envelope.IsLikelyLonLat() && !UtmManager.SetUTMZoneIfRequired(formatGrid.Envelope))
                    {
                        return Translation._("The points are too far from the current data.");
                    }

                }
            }

            return null;
        }

        /// <summary>
        /// Parses the file the same way as Scan, so a zone chosen there, or set here, applies to
        /// the reprojection.
        /// </summary>
        internal override async Task<ImportResults> ImportInternal(string filename, Tracker tracker, System.ComponentModel.ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            RasterStoreFast formatGrid = null;

            var buffer = FileHelpers.ReadByteArrayFromDisk(filename, 0, 4);
            var header = System.Text.Encoding.ASCII.GetString(buffer);
            if (header.ToUpperInvariant() == "DSAA")
            {
                formatGrid = await readSurfer6TextFileAsync(filename, true);
            }
            else if (header.ToUpperInvariant() == "DSBB")
            {
                formatGrid = readSurfer6BinaryFile(filename, true);
            }
            if (formatGrid == null)
                return ImportResults.Error(Translation._("This file does not appear to be a valid Surfer Grid file"));

            // Reproject
            if (formatGrid.Envelope.IsLikelyLonLat())
            {
                progressChanged?.Report(this, 90, Translation._("Reprojecting"));
                if (!UtmManager.SetUTMZoneIfRequired(formatGrid.Envelope))
                {
                    return ImportResults.Error(Translation._("The points are too far from the current data"));
                }

                //get average cell size
                var grid = formatGrid.GetGrid();
                var oldProgress = 90;
                var avgCellSize = GetAverageLonLatGridCellSizeinMeters(grid, formatGrid.Envelope, UtmManager);
                formatGrid = LlGrid2UtmGrid.ReprojectLlToUtm(formatGrid, UtmManager, (o, e) =>
                {
                    // Maps reprojection progress into 90–95: a reported 50 percent gives 90 + 250
                    // / 100 = 92 with integer division.
                    progressChanged.TryUpdateProgress(90 + 5 * e.ProgressPercentage / 100,
                        ref oldProgress, this, e.UserState);
                });
            }
            else
            {
                // Grids that do not look like lon/lat are taken as UTM and need a zone already
                // set.
                if (UtmManager.IsUTMZoneSet() == false)
                    return ImportResults.Error(Translation._("The import needs to have a UTM zone set."));
                formatGrid.UTMZone = UtmManager.UTMZone;
                formatGrid.UTMNS = UtmManager.UTMNS;
            }

            // The single layer is named after the file name without its extension.
            return new ImportResults()
            {
                Rasters = new[] { new ImportRasterLayer(formatGrid) {Name = Path.GetFileNameWithoutExtension(filename) } }
            };
        }

        /// <summary>
        /// Header lines in order: DSAA, column and row counts, x min and max, y min and max, z min
        /// and max. Each must yield at least two numbers or null is returned, and the z range is
        /// only checked, not used.
        /// </summary>
        private static async Task<RasterStoreFast> readSurfer6TextFileAsync(string filename, bool readElevations = true)
        {
            using (var reader = new System.IO.StreamReader(filename, System.Text.Encoding.ASCII))
            {
                // Throws, instead of returning null, when the first line is not DSAA ignoring
                // case.
                if ((await reader.ReadLineAsync()).ToUpperInvariant() != "DSAA")
                    throw new Exception(Translation._("Are you sure this is a Surfer Grid? We expect the first line to be 'DSAA'"));

                var gCounts = parseInts(reader.ReadLine());
                if (gCounts == null || gCounts.Length < 2)
                    return null;

                var xPtX = parseDoubles(reader.ReadLine());
                if (xPtX == null || xPtX.Length < 2)
                    return null;

                var yPtX = parseDoubles(reader.ReadLine());
                if (yPtX == null || yPtX.Length < 2)
                    return null;

                var zBuff = parseDoubles(reader.ReadLine());
                if (zBuff == null || zBuff.Length < 2)
                    return null;

                var cols = gCounts[0];
                var rows = gCounts[1];
                // Each cell needs at least one byte of text, so more cells than file bytes is
                // rejected; the long cast avoids int overflow.
                if (cols < 0 || rows < 0 || (long)cols * rows > reader.BaseStream.Length)
                    return null;
                var minX = xPtX[0];
                var minY = yPtX[0];
                var maxX = xPtX[1]; // (0, 1)
                var maxY = yPtX[1];

                var nullValue = NULL_VALUE;
                var XY0 = new System.Windows.Point(minX, minY);
                // Nodes sit on both range ends, so spacing divides by cols - 1; e.g. x from 0 to
                // 90 with 10 columns gives 10, and the envelope then starts at -5 and is 100 wide.
                var xIncrement = cols > 0 ? (maxX - minX) / (cols - 1) : 0;
                var yIncrement = rows > 0 ? (maxY - minY) / (rows - 1) : 0;
                var newRaster = new RasterStoreFast()
                {
                    Envelope = new Rect(XY0.X - xIncrement / 2, XY0.Y - yIncrement / 2, xIncrement * cols, yIncrement * rows)
                };
                if (readElevations)
                {
                    var grid = newRaster.Grid = GridHelpers.InitializeGridWithValue(cols, rows, newRaster.NullValue);
                    int row = 0, col = 0;
                    string buffer;
                    // Values fill columns across lines regardless of line breaks; unparseable
                    // tokens are written as 0.
                    while (row < rows && (buffer = reader.ReadLine()) != null)
                    {
                        var buff = parseDoubles(buffer);
                        if (buff == null || buff.Length < 1)
                            continue;
                        for (int c = 0; c < buff.Length; c++)
                        {
                            var inputElevation = buff[c];
                            // Only values below 1e+38 are written; NaN also fails this test and
                            // stays null.
                            if (inputElevation < nullValue)
                            {
                                // File row 0 goes to grid row rows - 1; e.g. with 5 rows the first
                                // file row lands in grid row 4 and the last in row 0.
                                grid[col, rows - row - 1] = inputElevation;
                            }
                            col++;
                            if (col >= cols)
                            {
                                col = 0;
                                row++;
                                if (row >= rows)
                                {
                                    // Ends the inner loop; the outer while then stops because row
                                    // < rows is false.
                                    break;
                                }
                            }

                        }
                    }
                }

                reader.Close();

                return newRaster;
            }
        }

        private static RasterStoreFast readSurfer6BinaryFile(string filename, bool readElevations = true)
        {
            byte[] fileData = FileHelpers.ReadFileBytes(filename);
            // 56 bytes is the fixed header: 4 signature bytes, two 16-bit counts and six 8-byte
            // doubles.
            if (fileData == null || fileData.Length < 56)
                return null;

            int byteCtr = 4;
            Int16 numCols = BitConverter.ToInt16(fileData, byteCtr);
            byteCtr += 2;
            Int16 numRows = BitConverter.ToInt16(fileData, byteCtr);
            byteCtr += 2;
            double minX = BitConverter.ToDouble(fileData, byteCtr);
            byteCtr += 8;
            double maxX = BitConverter.ToDouble(fileData, byteCtr);
            byteCtr += 8;
            double minY = BitConverter.ToDouble(fileData, byteCtr);
            byteCtr += 8;
            double maxY = BitConverter.ToDouble(fileData, byteCtr);
            byteCtr += 8;
            // The z range is read only to move the offset past it.
            double minZ = BitConverter.ToDouble(fileData, byteCtr);
            byteCtr += 8;
            double maxZ = BitConverter.ToDouble(fileData, byteCtr);
            byteCtr += 8;
            // Each cell is a 4-byte float after the header, so the whole grid must fit in the
            // remaining bytes.
            if (numCols < 0 || numRows < 0 || byteCtr + (long)numCols * numRows * 4 > fileData.Length)
                return null;
            float blankNumber;

            var XY0 = new Point(minX, minY);
            var xIncrement = numCols > 0 ? (maxX - minX) / (numCols - 1) : 0;
            var yIncrement = numRows > 0 ? (maxY - minY) / (numRows - 1) : 0;
            var newRaster = new RasterStoreFast()
            {
                Envelope = new Rect(XY0.X - xIncrement / 2, XY0.Y - yIncrement / 2, xIncrement * numCols, yIncrement * numRows)
            };
            var grid = newRaster.Grid = GridHelpers.InitializeGridWithValue(numCols, numRows, newRaster.NullValue);
            for (int k = 0; k < numRows; k++)
            {
                for (int j = 0; j < numCols; j++)
                {
                    // Cells are stored row by row; e.g. with 3 columns, row 1 column 2 is at 56 +
                    // (1 * 3 + 2) * 4 = 76.
                    blankNumber = BitConverter.ToSingle(fileData, byteCtr + k * numCols * 4 + j * 4);
                    // A cell stays at NullValue when its invariant-culture text equals the blank
                    // marker string; rows are flipped as in the text reader.
                    if (blankNumber.ToString(CultureInfo.InvariantCulture) != "1.70141E+38")
                        grid[j, numRows - k - 1] = blankNumber;
                }
            }

            return newRaster;
        }

        /// <summary>
        /// Splits on spaces and tabs; tokens that fail int parsing stay 0.
        /// </summary>
        private static int[] parseInts(string buffer)
        {
            if (string.IsNullOrEmpty(buffer)) return null;
            var digitBuff = buffer.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            int[] digits = new int[digitBuff.Length];
            for (int c = 0; c < digitBuff.Length; c++)
            {
                int value;
                if (int.TryParse(digitBuff[c], out value))
                    digits[c] = value;
            }
            return digits;
        }

        /// <summary>
        /// Unlike ParseDoubles in the Esri importer, only invariant culture is tried; failing
        /// tokens stay 0.
        /// </summary>
        private static double[] parseDoubles(string buffer)
        {
            if (string.IsNullOrEmpty(buffer)) return null;
            var digitBuff = buffer.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            double[] digits = new double[digitBuff.Length];
            for (int c = 0; c < digitBuff.Length; c++)
            {
                double value;
                if (double.TryParse(digitBuff[c], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    digits[c] = value;
            }
            return digits;
        }

        /// <summary>
        /// Takes one cell of Width / cols by Height / rows centered on the extent center, converts
        /// its opposite corners to UTM and averages the x and y differences. E.g. a 1-degree-wide
        /// extent with 100 columns gives 0.01 degrees, so the corners sit 0.005 either side of the
        /// center.
        /// </summary>
        public static double GetAverageLonLatGridCellSizeinMeters(double[,] grid, Rect lonLatExtent, UTMManager manager)
        {
            // Dimension 0 is columns and dimension 1 rows, matching the grid[col, row] indexing in
            // the readers.
            int cols = grid.GetUpperBound(0) + 1;
            int rows = grid.GetUpperBound(1) + 1;
            var gridLatSizeInDegrees = lonLatExtent.Width / cols;
            var gridLonSizeDegrees = lonLatExtent.Height / rows;
            var ll1 = new Point(lonLatExtent.X + (lonLatExtent.Width / 2) - gridLatSizeInDegrees/2, lonLatExtent.Y + (lonLatExtent.Height / 2) - gridLonSizeDegrees/2);
            var ll2 = new Point(lonLatExtent.X + (lonLatExtent.Width / 2) + gridLatSizeInDegrees/2, lonLatExtent.Y + (lonLatExtent.Height / 2) + gridLonSizeDegrees/2);
            var utmPoint1 = manager.ConvertLlToUtm(ll1);
            var utmPoint2 = manager.ConvertLlToUtm(ll2);
            var utmxdif = (utmPoint2.X - utmPoint1.X);
            var utmydif = (utmPoint2.Y - utmPoint1.Y);
            var avgCellSize = (utmxdif + utmydif) / 2;

            return avgCellSize;
        }
    }
}
