/*
 * Resamples a UTM raster grid onto a regular latitude/longitude grid. CreateGrid first converts
 * the four envelope corners to find the geographic extents, then sizes an empty grid from how many
 * degrees one UTM cell spans at the envelope centre, then fills each geographic cell by converting
 * its centre back to UTM and sampling the source bilinearly or by nearest cell. The result is left
 * in LlGrid and the extents in _extents, which the Min/Max properties read, so CreateGrid must run
 * before those properties are used.
 */
using System;
using System.Windows;
using CommonLib.HelperCode;

namespace MapLib
{
    #region WrapUp

    public class UtmGrid2LlGridNew
    {
        private readonly CoordsConvert _cCon = new CoordsConvert();

        public double[,] LlGrid;

        private Tuple<Point, Point> _extents;

        public double MinLon => _extents.Item1.X;

        public double MinLat => _extents.Item1.Y;

        public double MaxLon => _extents.Item2.X;

        public double MaxLat => _extents.Item2.Y;

        public void CreateGrid<T>(T rasterStore, bool accurate) where T : RasterStore, new()
        {
            // Builds the zone string as the zone number followed by the hemisphere value, such as
            // 33 and N giving 33N; the fill step strips the last character to get the number back.
            var utmZone = rasterStore.UTMZone.ToString() + rasterStore.UTMNS;
            var envelope = rasterStore.Envelope;
            var cellSize = rasterStore.CellWidth;
            var nV = rasterStore.NullValue;
            var utmGrid = rasterStore.GetGrid();
            CreateGrid(utmGrid, nV, cellSize, envelope, utmZone, accurate);
        }

        public void CreateGrid(double[,] utmGrid, double nullValue, double cellSize, Rect envelope, string utmZone, bool accurate, InterpolationMethods interpolationMethod = InterpolationMethods.Bilinear)
        {
            _extents = findLlExtents(envelope, utmZone);
            var emptyGrid = createBlankLlGrid(envelope, utmZone, cellSize, _extents, accurate);
            LlGrid = fillLlGridAccurate(utmGrid, nullValue, envelope, utmZone, emptyGrid, _extents, interpolationMethod);
        }

        /// <summary>
        /// A struct passed by ref, so gp's updates to the running minimum and maximum persist
        /// across the four corner calls.
        /// </summary>
        private struct ExtentAccumulator
        {
            public string zone;
            public double lat;
            public double lon;
            public double minLat;
            public double maxLat;
            public double minLon;
            public double maxLon;
        }

        private Tuple<Point, Point> findLlExtents(Rect envelope, string zone)
        {
            // Infinite starting bounds let the first converted corner set both minimum and
            // maximum.
            var accumulator = new ExtentAccumulator
            {
                zone = zone,
                minLon = double.PositiveInfinity,
                minLat = double.PositiveInfinity,
                maxLon = double.NegativeInfinity,
                maxLat = double.NegativeInfinity,
                lat = 0,
                lon = 0
            };

            var minX = envelope.X;
            var maxX = envelope.X + envelope.Width;
            var maxY = envelope.Y + envelope.Height;
            var minY = envelope.Y;

            // All four corners are converted because UTM grid lines are not aligned with
            // meridians, so the geographic extremes can come from any corner.
            gp(maxY, minX, ref accumulator);
            gp(maxY, maxX, ref accumulator);
            gp(minY, minX, ref accumulator);
            gp(minY, maxX, ref accumulator);
            return Tuple.Create(new Point(accumulator.minLon, accumulator.minLat), new Point(accumulator.maxLon, accumulator.maxLat));
        }

        private double[,] createBlankLlGrid(Rect envelope, string utmZone, double cellSize, Tuple<Point, Point> extents, bool accurate)
        {
            var cs = approximateLlCellSize(envelope, utmZone, cellSize, accurate);
            // One more than the rounded span divided by the cell size, so a span of 0.01 degrees
            // with 0.001-degree cells gives 11.
            var xMax = 1 + Convert.ToInt32(Math.Round((extents.Item2.X - extents.Item1.X) / cs, 0));
            var yMax = 1 + Convert.ToInt32(Math.Round((extents.Item2.Y - extents.Item1.Y) / cs, 0));
            return new double[xMax, yMax];
        }

        /// <summary>
        /// Converts the envelope centre and a point one cell north-east of it, then measures the
        /// degree offset between them. Accurate mode averages the latitude and longitude steps;
        /// otherwise 1.5 times the longitude step is used, so 0.0001 becomes 0.00015 and the grid
        /// has fewer, larger cells.
        /// </summary>
        private double approximateLlCellSize(Rect envelope, string utmZone, double cellSize, bool accurate)
        {
            double utmX = envelope.X + (envelope.Width / 2);
            double utmY = envelope.Y + (envelope.Height / 2);
            var utmX2 = utmX + cellSize;
            var utmY2 = utmY + cellSize;
            double llLon = utmX;
            double llLat = utmY;
            double llLon2 = utmX2;
            double llLat2 = utmY2;
            CoordsConvert.IUTM2LatLon(utmY, utmX, utmZone, ref llLat, ref llLon);
            CoordsConvert.IUTM2LatLon(utmY2, utmX2, utmZone, ref llLat2, ref llLon2);
            if (accurate)
            {
                return (Math.Abs(llLat2 - llLat) + Math.Abs(llLon2 - llLon)) / 2;
            }

            var retVal = 1.5 * Math.Abs(llLon2 - llLon);
            return retVal;
        }

        private double[,] fillLlGridAccurate(double[,] utmGrid, double nullValue, Rect envelope, string utmZone, double[,] emptyGrid, Tuple<Point, Point> extents, InterpolationMethods interpolation = InterpolationMethods.Bilinear)
        {
            double utmX, utmY, value;
            utmX = utmY = 0;
            _cCon.UTMZone = Convert.ToInt32(utmZone.Substring(0, utmZone.Length - 1));

            var yMaxEnv = envelope.Y + envelope.Height;
            var uMW = utmGrid.GetLength(1);
            var uMH = utmGrid.GetLength(0);
            var eW = emptyGrid.GetLength(1);
            var eH = emptyGrid.GetLength(0);

            // Degree size of one output cell in each direction; cell centres sit half a step in
            // from the edges, with rows running south from the maximum latitude and columns
            // running east from the minimum longitude.
            var pixelNSLlSize = (extents.Item2.Y - extents.Item1.Y) / eW;
            var pixelWELlSize = (extents.Item2.X - extents.Item1.X) / eH;

            for (var i = 0; i < eW; i++)
            {
                for (var j = 0; j < eH; j++)
                {
                    var lat = extents.Item2.Y - (i * pixelNSLlSize) - (pixelNSLlSize / 2);
                    var lon = extents.Item1.X + (j * pixelWELlSize) + (pixelWELlSize / 2);
                    CoordsConvert.ConvertLlToUtm(lat, lon, out utmX, out utmY);
                    if (interpolation == InterpolationMethods.Bilinear)
                        value = RasterMorphs.GetRasterValueClosestQuad(utmGrid, envelope, nullValue, utmX, utmY);
                    else
                    {
                        var debugEx = utmX - envelope.X;
                        var debugEy = utmY - envelope.Y;
                        // Points outside the envelope take the null value instead of being read
                        // from the grid.
                        if (debugEx < 0 || debugEx > envelope.Width || debugEy < 0 || debugEy > envelope.Height)
                        {
                            value = nullValue;
                        }
                        else
                        {
                            // The cell index is proportional to the offset within the envelope and
                            // is clamped so a point on the far edge maps to the last index rather
                            // than one past it.
                            var debugX = Math.Min((int)(uMH * debugEx / envelope.Width), uMH - 1);
                            var debugY = Math.Min((int)(uMW * (yMaxEnv - utmY) / envelope.Height), uMW - 1);
                            value = utmGrid[debugX, debugY];
                        }
                    }

                    emptyGrid[j, i] = value;
                }
            }

            return emptyGrid;
        }

        private static void gp(double latitude, double longitude, ref ExtentAccumulator accumulator)
        {
            // Despite the parameter names, these are the UTM northing and easting of one corner;
            // the converted lat/lon is written into the accumulator and then widens its bounds.
            CoordsConvert.IUTM2LatLon(latitude, longitude, accumulator.zone, ref accumulator.lat, ref accumulator.lon);
            if (accumulator.lat < accumulator.minLat) { accumulator.minLat = accumulator.lat; }
            if (accumulator.lat > accumulator.maxLat) { accumulator.maxLat = accumulator.lat; }
            if (accumulator.lon < accumulator.minLon) { accumulator.minLon = accumulator.lon; }
            if (accumulator.lon > accumulator.maxLon) { accumulator.maxLon = accumulator.lon; }
        }
    }

    #endregion WrapUp
}
