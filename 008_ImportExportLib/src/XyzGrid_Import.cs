/*
 * Turns a text file of x,y,z lines into one raster layer on a regular grid. Scan reads lines up to
 * the first one that parses, checks it against the current UTM zone and points the shared
 * projection at that zone. ImportInternal calls ReadAsync, which parses each line with
 * ParseXYZGridPoint and converts it to UTM through reprojectPoint; reprojectPoint may set the UTM
 * zone held by UtmManager. ReadAsync also tracks the bounds and the grid spacing and works out the
 * columns and rows. ImportInternal then writes each sample into its cell of a RasterStoreFast
 * grid.
 */
using CommonLib;
using CommonLib.HelperCode;
using ImportExportLib.DotSpatial;
using ImportExportLib.ReprojectionHelpers;
using MapLib;
using NGettext;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    public class XyzGrid_Import : ImportBase, IImportSingleFile, ICanScan, IImportNeedsUserInput, IImportWithReprojection
    {
        public XyzGrid_Import() : base(() => _("Generic XYZ files"), "XYZGrid",true,true)
        {
        }

        public static string DefaultExtension = ".xyz";

        public static string DefaultFileDialogFilter => "Generic XYZ files (*.xyz)|*.xyz";

        public string Extension => DefaultExtension;
        public string FileDialogFilter => DefaultFileDialogFilter;
        public override string Description => _("An interop format to transfer points with an x,y and z position");
        /// <summary>
        /// Comes from ImportFactory.GetProjectionSingleton, so when Scan sets it to UTM, that
        /// choice also applies to the reprojection ReadAsync does later.
        /// </summary>
        public SelectProjectionData Projection { get; set; } = ImportFactory.GetProjectionSingleton();
        public bool SupportsUnitsReprojection => false;
        ///<inheritdoc/>
        internal async override Task<ImportResults> ImportInternal(string path, Tracker tracker, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
        {
            // ReadAsync throws InvalidDataException when the spacing is uneven and reprojectPoint
            // throws InvalidOperationException; neither is caught here.
            var dataTuple = await ReadAsync(path);
            var samples = dataTuple.Item1;
            if (samples == null) return ImportResults.Error(_("No data found"));
            var exportX = dataTuple.Item2.X;
            var exportY = dataTuple.Item2.Y;
            var exportUnProjectedGridSpacingX = dataTuple.Item3;
            var exportUnProjectedGridSpacingY = dataTuple.Item4;
            var exportColumns = dataTuple.Item5;
            var exportRows = dataTuple.Item6;
            // The origin is the centre of the lowest cell, so the extent starts half a cell to the
            // left and below it, e.g. origin X 100, spacing 10 and 5 columns give X 95 to 145.
            var exportExtent = new Rect(exportX - exportUnProjectedGridSpacingX / 2, exportY - exportUnProjectedGridSpacingY / 2, exportUnProjectedGridSpacingX * exportColumns, exportUnProjectedGridSpacingY * exportRows);
            // The extent is already in reprojected coordinates here, so this tests the converted
            // values against the degree ranges.
            if (IsLonLat(exportExtent))
            {
                return ImportResults.Error(_("Lat/Lon XYZ Grids aren't supported at this time. Please lodge a support request if you need it."));
            }
            if (!UtmManager.IsUTMZoneSet()) return ImportResults.Error(_("Can't import the file, the UTM zone is unknown"));
            var output = new RasterStoreFast()
            {
                Envelope = exportExtent,
                UTMZone = UtmManager.UTMZone,
                UTMNS = UtmManager.UTMNS,
            };
            // The grid is indexed [column, row] and filled with the store's null value first, so
            // cells that get no sample stay empty.
            var grid = output.Grid = GridHelpers.InitializeGridWithValue<double>(exportColumns, exportRows, output.NullValue);
            var minX = exportX - exportUnProjectedGridSpacingX / 2;
            var minY = exportY - exportUnProjectedGridSpacingY / 2;
            foreach (var p in samples)
            {
                // Fractional cell position measured from the extent's lower-left corner, e.g. minX
                // 95, spacing 10 and X 120 give 2.5, which falls in column 2.
                var col = (p.X - minX) / exportUnProjectedGridSpacingX;
                var row = (p.Y - minY) / exportUnProjectedGridSpacingY;
                var intCol = col.RoundDownToNearest(1);
                // Rows are flipped so row 0 holds the largest Y, e.g. with 4 rows a Y inside the
                // bottom cell (row 0.5) lands in grid row 3.
                var intRow = (exportRows) - 1 - row.RoundDownToNearest(1);
                if (p.Z < NULL_VALUE)
                {
                    grid[intCol, intRow] = p.Z;
                }
            }
            var result = new ImportResults();
            result.Rasters = new[] { new ImportRasterLayer(output) };
            return result;
        }

        /// <summary>
        /// ESTIMATED value for XYZ Grid Import at or above which a point is treated as having NO data in the XYZ grid file
        /// </summary>
        public const double NULL_VALUE = 1e38;

        /// <summary>
        /// true if the given rectangle appears like the bounds of a lat/lon calculation
        /// </summary>
        internal static bool IsLonLat(Rect Extent)
        {
            var minX = Extent.X;
            var minY = Extent.Y;
            var maxX = Extent.X + Extent.Width;
            var maxY = Extent.Y + Extent.Height;
            // Every edge of the rectangle must fall within longitude -180..180 and latitude
            // -90..90 degrees for it to count as lon/lat.
            return minX >= -180 && minX <= 180 && maxX >= -180 && maxX <= 180
                && minY >= -90 && minY <= 90 && maxY >= -90 && maxY <= 90;
        }
        public async Task<string> Scan(string path, CancellationToken cancellationToken = default)
        {
            if (!File.Exists(path)) return _("Unable to find file");
            // Scan uses no reprojection, so it checks the raw file coordinates.
            using (var reader = new StreamReader(path, Encoding.ASCII))
            {
                string buffer;
                while ((buffer = await reader.ReadLineAsync()) != null)
                {
                    // Only the first line that parses decides the result; lines before it that
                    // fail to parse are skipped.
                    XYZPoint point = ParseXYZGridPoint(buffer);
                    if (point != null)
                    {
                        var extent = new Rect(point.ToPoint(), point.ToPoint());
                        if (IsLonLat(extent))
                        {
                            return _("Lat/Lon XYZ Grids aren't supported at this time. Please lodge a support request if you need it.");
                        }
                        if (!UtmManager.IsUTMZoneSet())
                        {
                            return _("Error: UTM zone wasn't set.");
                        }

                        Projection.SetProjectionToUtm(UtmManager.UTMZone, UtmManager.UTMNS);

                        // An empty string means the file can be imported; any other return value
                        // is a message for the user.
                        return string.Empty;
                    }
                }
            }
            return _("There doesn't appear to be any data in this file");
        }


        internal async Task<(List<XYZPoint> Samples, Point gridOrigin, double exportGridSpacingX, double exportGridSpacingY, int columns, int rows)> ReadAsync(string filename)
        {
            var minX = Double.MaxValue;
            var maxX = Double.MinValue;
            var minY = Double.MaxValue;
            var maxY = Double.MinValue;
            // Smallest nonzero absolute step between consecutive valid points on each axis. In a
            // grid written row by row, the X step shows up inside a row and the Y step where a new
            // row starts.
            var minDistanceX = Double.MaxValue;
            var minDistanceY = Double.MaxValue;
            var samples = new List<XYZPoint>(4096);

            using (var reader = new StreamReader(filename, ASCIIEncoding.ASCII))
            {
                XYZPoint prev=null;
                string buffer;
                while ((buffer = await reader.ReadLineAsync()) != null)
                {
                    XYZPoint point = ParseXYZGridPoint(buffer);
                    // Points are reprojected before they count toward the bounds, so the bounds,
                    // the spacing and the grid are all in the converted coordinates.
                    if (point != null)
                        point = reprojectPoint(point, Projection);


                    if (point != null)
                    {
                        if (point.X < minX)
                            minX = point.X;
                        if (point.X > maxX)
                            maxX = point.X;

                        if (point.Y < minY)
                            minY = point.Y;
                        if (point.Y > maxY)
                            maxY = point.Y;

                        if (prev != null)
                        {
                            var dx = Math.Abs(point.X - prev.X);
                            var dy = Math.Abs(point.Y - prev.Y);
                            if (dx > 0 && dx < minDistanceX)
                            {
                                minDistanceX = dx;
                            }
                            if (dy > 0 && dy < minDistanceY)
                            {
                                minDistanceY = dy;
                            }
                        }
                        prev = point;
                        // Points at or above NULL_VALUE still widen the bounds and set the
                        // spacing, so the grid keeps their cells, but they are not stored as
                        // samples.
                        if (point.Z < NULL_VALUE) samples.Add(point);

                    }

                }
                reader.Close();
            }
            var gridOrigin = new Point(minX, minY);
            // When every point shares one X, no X step is seen and the Y step is used instead (and
            // the other way round). A single point leaves both at MaxValue, which gives a span of
            // 0 and one column.
            var exportGridSpacingX = minDistanceX != Double.MaxValue ? minDistanceX : minDistanceY;
            var exportGridSpacingY = minDistanceY != Double.MaxValue ? minDistanceY : minDistanceX;
            var spanX = (maxX - minX) / exportGridSpacingX;
            var spanY = (maxY - minY) / exportGridSpacingY;
            // The span must be a whole number of cells within 0.001, e.g. X 0 to 100 with spacing
            // 10 gives 10 and 11 columns, while spacing 30 gives 3.33 and throws.
            if (Math.Abs(spanX - Math.Round(spanX)) > 1e-3)
            {
                throw new InvalidDataException(_("The data in this file does not have even X spacing. You cannot export it as an xyz grid."));
            }
            if (Math.Abs(spanY - Math.Round(spanY)) > 1e-3)
            {
                throw new InvalidDataException(_("The data in this file does not have even Y spacing. You cannot export it as an xyz grid."));
            }

            var columns = (int)Math.Round(spanX) + 1;
            var rows = (int)Math.Round(spanY) + 1;
            return (samples, gridOrigin, exportGridSpacingX, exportGridSpacingY, columns, rows);

        }

        private XYZPoint reprojectPoint(XYZPoint p, SelectProjectionData projection)
        {
            // SupportsUnitsReprojection is false, so the projection is requested without unit
            // reprojection.
            var proj = projection.GetSelectedProjectionInfo(UtmManager.UTMZone, UtmManager.UTMNS, SupportsUnitsReprojection);

            //unless the projection from this file is a WGS84 UTM zone - we need to find the UTM zone silently
            if (!(proj.GeographicInfo.Datum.Spheroid.KnownEllipsoid == global::DotSpatial.Projections.Proj4Ellipsoid.WGS_1984 && proj.Zone != null))
            {
                if (!UtmManager.IsUTMZoneSet())
                {
                    var wgsPoint = DotSpatialHelpers.Reproject(p.ToPoint(), proj, ProjectionHelpers.GetLLProjection());
                    if (!UtmManager.SetUTMZoneIfRequired(wgsPoint))
                    {
                        throw new InvalidOperationException(_("Can't import the file, it's too far away from current data. Perhaps try changing the projection info?"));
                    }
                }
            }
            else
            {
                // A WGS84 UTM projection gives its zone and hemisphere directly. A false result
                // from UtmManager ends the import with an error.
                if (!UtmManager.SetUTMZoneIfRequired(proj.Zone.Value, proj.IsSouth ? "S" : "N"))
                {
                    throw new InvalidOperationException(_("Can't import the file, it's too far away from current data. Perhaps try changing the projection info?"));
                }
            }

            // Every point, whatever the branch, ends up in the UTM coordinates that UtmManager
            // uses.
            return UtmManager.Convert2Utm(p, proj);
        }

        /// <summary>
        /// Comma, space, tab and semicolon all separate fields. Because empty entries are removed,
        /// "1,  2\t3" still gives three fields.
        /// </summary>
        public static char[] SEPARATORS = new char[] { ',', ' ', '\t', ';' };

        internal static XYZPoint ParseXYZGridPoint(string buffer)
        {
            if (string.IsNullOrEmpty(buffer)) return null;
            var splitparam = buffer.Split(XyzGrid_Import.SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
            // Lines with more or fewer than three fields, such as headers, return null, and the
            // callers skip them.
            if (splitparam.Length != 3) return null;
            double x;
            double y;
            double z;

            //Test Line was bad if we couldn't get a valid lat, lon, and z
            if (!splitparam[0].TryParseDoubleInvariant(out x)) return null;
            if (!splitparam[1].TryParseDoubleInvariant(out y)) return null;
            if (!splitparam[2].TryParseDoubleInvariant(out z)) return null;

            var point = new XYZPoint(x,y,z);
            return point;
        }
    }
}
