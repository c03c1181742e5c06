/*
 * Reads an Esri ASCII elevation grid into a raster in UTM coordinates. Scan first checks that the
 * five header keywords are present. It then reopens the file to parse the sizes, lower-left
 * position and cell size, and may set the UTM zone through UtmManager when the extent looks like
 * longitude/latitude. ImportInternal runs Scan first, so a failed scan stops the import and a zone
 * set during the scan is already in place. It then parses the header again, reads an optional
 * nodata_value line and fills the grid row by row, reprojecting lon/lat grids and tagging other
 * grids with the zone UtmManager already holds.
 */
using System;
using System.Collections.Generic;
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
    /// <summary>
    /// Registered with cancellation and raster support; a successful import returns exactly one
    /// raster layer, otherwise an error result.
    /// </summary>
    public class ESRI_ASCII_Import : ImportBase, IImportSingleFile, ICanScan, IImportNeedsUserInput
    {

        /// <summary>
        /// Feeds both Extension and the file dialog filter text, so changing it changes both.
        /// </summary>
        public static string DefaultExtension = ".asc";
        public static string DefaultFileDialogFilter => $"Esri ASCII files (*{DefaultExtension})|*{DefaultExtension}";

        //defines the separator between values in the file, not the ESRI_ASCII_Import seperators
        public static char[] SEPARATOR = new char[] { ' '};
        public string Extension => DefaultExtension;
        public string FileDialogFilter => DefaultFileDialogFilter;
        /// <summary>
        /// No-data marker used when the header has no nodata_value line; cells equal to it are left
        /// at the raster's own null value.
        /// </summary>
        public const double NULL_VALUE = -9999;

        /// <summary>
        /// Passes a translation factory for the display name, the telemetry name, and true for
        /// cancellation and raster support.
        /// </summary>
        public ESRI_ASCII_Import() : base(() => Translation._("Esri ASCII elevations"), "ESRI ASCII", true, true)
        {
        }

        public override string Description => "Import elevation grid data sets from an ASCII format Esri ASCII";

        /// <summary>
        /// Returns null when the header is usable and the position can be placed in a UTM zone,
        /// otherwise a translated message describing the first problem found.
        /// </summary>
        public async Task<string> Scan(string filename, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(filename)) throw new ArgumentException("'filename' cannot be null or whitespace.", nameof(filename));

            StreamReader reader;
            using (Telemetry.TrackFunction(TelemetryName, "Import-Scan"))
            {
                reader = new StreamReader(filename, System.Text.Encoding.ASCII);
                try
                {
                    // A missing line becomes an empty string, so the keyword test fails with a
                    // message instead of a null reference.
                    var buffer = await reader.ReadLineAsync() ?? string.Empty;
                    if (!buffer.StartsWith("ncols", StringComparison.InvariantCultureIgnoreCase))
                        return Translation._("Unable to parse the ESRI grid file. The first line is expected to be ncols <number> but is instead {0}", "\"" + buffer + "\"");
                    buffer = await reader.ReadLineAsync() ?? string.Empty;
                    if (!buffer.StartsWith("nrows", StringComparison.InvariantCultureIgnoreCase))
                        return Translation._("Unable to parse the ESRI grid file. The second line is expected to be nrows <number> but is instead {0}", "\"" + buffer + "\"");
                    buffer = await reader.ReadLineAsync() ?? string.Empty;
                    // Either the center or the corner form is accepted; the second pass below
                    // decides which offset applies.
                    if (!buffer.StartsWith("xllcenter", StringComparison.InvariantCultureIgnoreCase) &&
                        !buffer.StartsWith("xllcorner", StringComparison.InvariantCultureIgnoreCase))
                        return Translation._("Unable to parse the ESRI grid file. The third line is expected to be xllcorner <number> or xllcenter <number> but is instead {0}", "\"" + buffer + "\"");
                    buffer = await reader.ReadLineAsync() ?? string.Empty;
                    if (!buffer.StartsWith("yllcenter", StringComparison.InvariantCultureIgnoreCase)
                        && !buffer.StartsWith("yllcorner", StringComparison.InvariantCultureIgnoreCase))
                        return Translation._("Unable to parse the ESRI grid file. The forth line is expected to be yllcenter <number> or yllcorner <number> but is instead {0}", "\"" + buffer + "\"");
                    buffer = await reader.ReadLineAsync() ?? string.Empty;
                    if (!buffer.StartsWith("cellsize", StringComparison.InvariantCultureIgnoreCase))
                        return Translation._("Unable to parse the ESRI grid file. The fifth line is expected to be cellsize <number> but is instead {0}", "\"" + buffer + "\"");
                }
                finally
                {
                    reader?.Dispose();
                }
            }

            // Reopened so the second pass starts again at the first header line; the keywords are
            // now known to be present, so only their values are parsed.
            reader = new StreamReader(filename, System.Text.Encoding.ASCII);
            try
            {
                int columns;
                string cur;
                // Parse results are ignored; a value that fails to parse stays 0 as set by
                // TryParseNamedValue.
                TryParseNamedValue(await reader.ReadLineAsync(), out cur, out columns);
                int rows;
                TryParseNamedValue(await reader.ReadLineAsync(), out cur, out rows);
                // Each cell needs at least one byte of text, so more cells than file bytes cannot
                // fit; e.g. 1000 x 1000 cells in a 500,000-byte file is rejected. The long cast
                // keeps the product from overflowing int.
                if (columns < 0 || rows < 0 || (long)columns * rows > reader.BaseStream.Length)
                    return Translation._("Unable to parse the ESRI grid file. The grid size {0} x {1} does not match the file", columns, rows);
                double minX = 0, minY = 0;
                bool haveXCorner = false, haveYCorner = false;
                double cellSize;
                double buff;
                // If this line fails to parse, minX stays 0 and is treated as a center value.
                if (TryParseNamedValue(await reader.ReadLineAsync(), out cur, out buff))
                {
                    if (string.Compare(cur, "xllcenter", true) == 0)
                    {
                        minX = buff;
                    }
                    else if (string.Compare(cur, "xllcorner", true) == 0)
                    {
                        minX = buff;
                        haveXCorner = true;
                    }
                }
                if (TryParseNamedValue(await reader.ReadLineAsync(), out cur, out buff))
                {
                    if (string.Compare(cur, "yllcenter", true) == 0)
                    {
                        minY = buff;
                    }
                    else if (string.Compare(cur, "yllcorner", true) == 0)
                    {
                        minY = buff;
                        haveYCorner = true;
                    }
                }
                TryParseNamedValue(await reader.ReadLineAsync(), out cur, out cellSize);
                // Corner coordinates are shifted half a cell to the center of the lower-left cell;
                // e.g. xllcorner 100 with cellsize 10 gives 105.
                if (haveXCorner)
                {
                    minX += cellSize / 2;
                }
                if (haveYCorner)
                {
                    minY += cellSize / 2;
                }
                var XY0 = new Point(minX, minY);
                // The extent steps back half a cell to the outer edge, so in the example it starts
                // at 100 and is cellSize * columns wide.
                var extent = new Rect(XY0.X - cellSize / 2, XY0.Y - cellSize / 2, cellSize * columns, cellSize * rows);

                // For a lon/lat-looking extent the UTM zone may be set here as a side effect,
                // which ImportInternal relies on through its own Scan call.
                if (extent.IsLikelyLonLat() && !UtmManager.SetUTMZoneIfRequired(extent))
                {
                    return Translation._("Can't import the data, it's too far away");
                }


                // Null signals success to callers such as ImportInternal.
                return null;
            }
            finally
            {
                reader?.Dispose();
            }
        }

        internal override async Task<ImportResults> ImportInternal(string filename, Tracker tracker, System.ComponentModel.ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // progress: 0 - 10
            progressChanged.Report(this, 0, Translation._("Opening file"));
            // Runs the full Scan, including any UTM zone change, before the file is read for data.
            var scanError = await Scan(filename);
            if (!string.IsNullOrEmpty(scanError))
            {
                tracker.AddParameter("Scan-Error", scanError);
                tracker.Success = false;
                return ImportResults.Error(scanError);
            }

            using (var reader = new StreamReader(filename, System.Text.Encoding.ASCII))
            {
                string cur;
                int columns;
                // The header is parsed again exactly as in Scan, including the half-cell corner
                // shift.
                TryParseNamedValue(await reader.ReadLineAsync(), out cur, out columns);
                int rows;
                TryParseNamedValue(await reader.ReadLineAsync(), out cur, out rows);
                double minX = 0, minY = 0;
                bool haveXCorner = false, haveYCorner = false;
                double buff;
                if (TryParseNamedValue(await reader.ReadLineAsync(), out cur, out buff))
                {
                    if (string.Compare(cur, "xllcenter", true) == 0)
                    {
                        minX = buff;
                    }
                    else if (string.Compare(cur, "xllcorner", true) == 0)
                    {
                        minX = buff;
                        haveXCorner = true;
                    }
                }
                if (TryParseNamedValue(await reader.ReadLineAsync(), out cur, out buff))
                {
                    if (string.Compare(cur, "yllcenter", true) == 0)
                    {
                        minY = buff;
                    }
                    else if (string.Compare(cur, "yllcorner", true) == 0)
                    {
                        minY = buff;
                        haveYCorner = true;
                    }
                }
                double cellSize;
                TryParseNamedValue(await reader.ReadLineAsync(), out cur, out cellSize);
                if (haveXCorner)
                {
                    minX += cellSize / 2;
                }
                if (haveYCorner)
                {
                    minY += cellSize / 2;
                }
                var XY0 = new Point(minX, minY);
                // The sixth line is read ahead: if it is a nodata_value line it is consumed and
                // the next line fetched; otherwise it stays in buffer and is treated as the first
                // data line.
                string buffer = await reader.ReadLineAsync();
                double nullValue = NULL_VALUE;
                if (TryParseNamedValue(buffer, out cur, out buff))
                {
                    if (string.Compare(cur, "nodata_value", true) == 0)
                    {
                        nullValue = buff;
                        buffer = await reader.ReadLineAsync();
                    }
                }
                var extent = new Rect(XY0.X - cellSize / 2, XY0.Y - cellSize / 2, cellSize * columns, cellSize * rows);

                tracker.AddParameter("Columns", columns);
                tracker.AddParameter("Rows", rows);
                tracker.AddParameter("Position", XY0);

                var rasterMaybeLL = new RasterStoreFast()
                {
                    Envelope = extent,
                };
                // Cells start at the raster's own NullValue, so cells never written, including
                // rows missing from a short file and values equal to nullValue, remain null.
                var grid = rasterMaybeLL.Grid = GridHelpers.InitializeGridWithValue(columns, rows, rasterMaybeLL.NullValue);
                // Values are collected across lines until a full row exists, so a row may span
                // several lines and extra values carry into the next row; e.g. with 4 columns,
                // lines "1 2 3" and "4 5 6" give the row 1 2 3 4 and leave 5 6 waiting.
                var rowBuffer = new List<double>(columns);
                int row = 0;
                while (buffer != null)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var buf = ESRI_ASCII_Import.ParseDoubles(buffer);
                    // The next line is fetched before the current values are used, so the loop
                    // condition sees end of file.
                    buffer = await reader.ReadLineAsync();

                    // Empty lines give null and space-only lines an empty array; both are skipped
                    // without counting a row.
                    if (buf != null && buf.Length > 0)
                    {
                        rowBuffer.AddRange(buf);
                        if (rowBuffer.Count < columns)
                            continue;

                        for (int column = 0; column < columns; column++)
                        {
                            var inputElevation = rowBuffer[column];
                            if (inputElevation != nullValue)
                            {
                                // The first data row lands in grid row 0; rows are not flipped
                                // here.
                                grid[column, row] = inputElevation;
                            }
                        }

                        // Only the consumed row is removed, keeping carried-over values at the
                        // front.
                        rowBuffer.RemoveRange(0, columns);

                        row++;
                        // Stops at the header's row count even if more lines remain.
                        if (row >= rows)
                            break;
                    }
                }
                reader.Close();

                // Reproject
                if (extent.IsLikelyLonLat())
                {
                    // Repeats the zone placement done in Scan; failure returns an error result
                    // with no raster.
                    if (!UtmManager.SetUTMZoneIfRequired(extent))
                    {
                        return new ImportResults()
                        {
                            ErrorMessage = Translation._("Can't import the data, it's too far away"),
                        };
                    }

                    // progress: 85 - 100
                    var raster = LlGrid2UtmGrid.ReprojectLlToUtm(rasterMaybeLL, UtmManager, progressChanged);

                    // Only the reprojected raster is returned, not the lon/lat grid.
                    return new ImportResults()
                    {
                        Rasters = new[] { new ImportRasterLayer(raster) },
                    };
                }
                // Grids that do not look like lon/lat are taken as UTM coordinates and tagged with
                // the zone UtmManager already holds.
                if (UtmManager.IsUTMZoneSet() == false)
                    return ImportResults.Error(Translation._("The import needs to have a UTM zone set."));
                rasterMaybeLL.UTMZone = UtmManager.UTMZone;
                rasterMaybeLL.UTMNS = UtmManager.UTMNS;

                return new ImportResults()
                {
                    Rasters = new[] { new ImportRasterLayer(rasterMaybeLL) }
                };
            }
        }

        /// <summary>
        /// Splits on spaces only, takes the first token as name and parses the second as an int. It
        /// returns true only when that parse succeeds, while name is set whenever a token exists;
        /// e.g. "ncols 250" gives ncols, 250, true, and "ncols" alone gives ncols, 0, false.
        /// </summary>
        public static bool TryParseNamedValue(string buffer, out string name, out int value)
        {
            name = null;
            value = 0;
            if (string.IsNullOrEmpty(buffer)) return false;
            var names = buffer.Split(SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
            if (names.Length > 0)
            {
                name = names[0];
            }
            if (names.Length >= 2 && int.TryParse(names[1], out value))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Same as the int version, but the number is tried with invariant culture first and then
        /// the current culture, so "cellsize 0.5" parses even where the current culture uses a
        /// decimal comma.
        /// </summary>
        public static bool TryParseNamedValue(string buffer, out string name, out double value)
        {
            name = null;
            value = 0;
            if (string.IsNullOrEmpty(buffer)) return false;
            var names = buffer.Split(SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
            if (names.Length > 0)
            {
                name = names[0];
            }
            if (names.Length >= 2 && (double.TryParse(names[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value) || double.TryParse(names[1], out value)))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// returns buffer broken up into multiple double values.  empty values are returned as 0
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static double[] ParseDoubles(string buffer)
        {
            // Returns null for null or empty input but an empty array for a line of spaces; a
            // token that fails both parses stays 0 in the result.
            if (string.IsNullOrEmpty(buffer)) return null;
            var names = buffer.Split(SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
            double[] digits = new double[names.Length];
            for (int c = 0; c < names.Length; c++)
            {
                double value;
                if (double.TryParse(names[c], NumberStyles.Float, CultureInfo.InvariantCulture, out value) || double.TryParse(names[c], out value))
                    digits[c] = value;
            }
            return digits;
        }
    }
}
