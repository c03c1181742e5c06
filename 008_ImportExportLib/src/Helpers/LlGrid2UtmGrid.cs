/*
 * Resamples a latitude/longitude raster onto a regular UTM grid. The raster overload estimates a
 * UTM cell size from the converted envelope and calls the grid overload. That overload fixes the
 * UTM zone, snaps the bounding box to whole cells and, for each UTM cell center, converts back to
 * lat/long and averages the non-null neighboring source cells. The result is cloned into a new
 * raster that carries the manager's zone and hemisphere and has its null borders trimmed.
 */
using CommonLib.HelperCode;
using ImportExportLib.Models;
using MapLib;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace ImportExportLib.Helpers
{
    public class LlGrid2UtmGrid
    {
        public static RasterStoreFast ReprojectLlToUtm(RasterStoreFast llRaster, UTMManager utmManager, ProgressChangedEventHandler progressCallback = null)
        {
            // Example: a converted envelope 1000 m wide over 100 columns gives 10 m per cell; the
            // width and height figures are averaged before being passed to
            // GetNearestAcceptableGridCellSize.
            var utmCellWidth = utmManager.ConvertLlToUtm(llRaster.Envelope).Width / llRaster.ColumnCount;
            var utmCellHeight = utmManager.ConvertLlToUtm(llRaster.Envelope).Height / llRaster.RowCount;

            var cellSize = GridHelpers.GetNearestAcceptableGridCellSize((utmCellWidth + utmCellHeight) / 2, true);

            double[,] newGrid; Rect bbox;
            ReprojectLlToUtm(llRaster.Grid, llRaster.Envelope, llRaster.NullValue,
                out newGrid, out bbox, cellSize, utmManager, progressCallback);

            var retVal = llRaster.Clone(newGrid);
            retVal.Envelope = bbox;
            retVal.UTMNS = utmManager.UTMNS;
            retVal.UTMZone = utmManager.UTMZone;
            return retVal.TrimNullValues();
        }

        public static void ReprojectLlToUtm(double[,] llGrid, Rect llBBox, double nullValue,
            out double[,] utmGrid, out Rect utmBBox, double pixelSize, UTMManager utmManager,
            ProgressChangedEventHandler progressCallback = null)
        {
            // The source grid is indexed [longitude index, latitude index], so dimension 1 counts
            // latitude steps and dimension 0 counts longitude steps.
            int llCols = llGrid.GetLength(1);
            int llRows = llGrid.GetLength(0);

            var htPerRow = llBBox.Height / llCols;
            var wdPerCol = llBBox.Width / llRows;

            var ulCenter = new Point { X = llBBox.X + wdPerCol / 2d, Y = llBBox.Y + llBBox.Height - htPerRow / 2d };

            // Must run before any conversion so the manager's zone suits this box; a false result
            // aborts with InvalidOperationException.
            if (!utmManager.SetUTMZoneIfRequired(llBBox))
            {
                throw new InvalidOperationException("Unable to reproject the raster as it is too far away from the current UTM zone");
            }

            // Compares the signs of the top and bottom cell-center latitudes; when they differ,
            // two extra points on the equator at the left and right edges are converted so the
            // extremes include the equator crossing.
            bool spansEquator = Math.Sign(ulCenter.Y) != Math.Sign(ulCenter.Y - htPerRow * (llCols - 1));
            var corners = (spansEquator ? new Point[6] : new Point[4]);

            // The corners that aren't affected if the BBOX passes over the equator
            corners[0] = new Point { X = ulCenter.X, Y = ulCenter.Y };
            corners[1] = new Point { X = ulCenter.X + wdPerCol * (llRows - 1), Y = ulCenter.Y };
            corners[2] = new Point { X = ulCenter.X + wdPerCol * (llRows - 1), Y = ulCenter.Y - htPerRow * (llCols - 1) };
            corners[3] = new Point { X = ulCenter.X, Y = ulCenter.Y - htPerRow * (llCols - 1) };

            // If it spans the equator, then we have to be more clever and find the max and min UTM coordinates
            if (spansEquator)
            {
                corners[4] = new Point { X = ulCenter.X, Y = 0 };
                corners[5] = new Point { X = ulCenter.X + wdPerCol * (llRows - 1), Y = 0 };
            }

            var utmCorners = utmManager.ConvertLlToUtm(corners).ToArray();

            // Snaps outward to whole pixels: with pixelSize 10, a minimum X of 500123 becomes
            // 500120 and a maximum of 500987 becomes 500990, giving a width of 870 and 87 columns.
            utmBBox = new Rect
            {
                X = Math.Floor(utmCorners.Min(c => c.X) / pixelSize) * pixelSize,
                Y = Math.Floor(utmCorners.Min(c => c.Y) / pixelSize) * pixelSize
            };

            var maxX = utmCorners.Max(c => c.X);

            utmBBox.Width = Math.Ceiling(maxX / pixelSize) * pixelSize - utmBBox.X;
            utmBBox.Height = Math.Ceiling(utmCorners.Max(c => c.Y) / pixelSize) * pixelSize - utmBBox.Y;

            // Allocate the data grid
            var utmRows = Convert.ToInt32(utmBBox.Height / pixelSize);
            var utmCols = Convert.ToInt32(utmBBox.Width / pixelSize);
            utmGrid = GridHelpers.InitializeGridWithValue(utmCols, utmRows, nullValue);

            if (progressCallback != null)
            {
                progressCallback.Report(0, "Reprojecting");
            }

            #region Setup for Extrac Loop
            double xCoord, yCoord;

            // The loop treats dimension 0 of the UTM grid as columns and dimension 1 as rows.
            int utmNumCols = utmGrid.GetLength(0);
            int utmNumRows = utmGrid.GetLength(1);

            double minxCoord = ulCenter.X;
            double maxxCoord = ulCenter.X + (llRows - 1) * wdPerCol;
            double minyCoord = ulCenter.Y - (llCols - 1) * htPerRow;
            double maxyCoord = ulCenter.Y;
            #endregion

            for (int utmCol = 0; utmCol < utmNumCols; utmCol++)
            {
                xCoord = utmBBox.X + utmCol * pixelSize + pixelSize / 2;

                for (int utmRow = 0; utmRow < utmNumRows; utmRow++)
                {
                    // Rows count down from the top edge, so row 0 is the northernmost cell center.
                    yCoord = utmBBox.Y + utmBBox.Height - utmRow * pixelSize - pixelSize / 2;

                    var utmPoint = new Point(xCoord, yCoord);
                    var llPoint = utmManager.ConvertUtmToLl(utmPoint);

                    // The bounds are the outermost source cell centers, so UTM cells that map into
                    // the outer half-cell border keep the null value.
                    if (llPoint.X >= minxCoord && llPoint.X <= maxxCoord && llPoint.Y >= minyCoord && llPoint.Y <= maxyCoord)
                    {
                        // Floor and ceiling pick the neighboring source indices on each axis: an
                        // offset of 2.4 cells gives 2 and 3, and an exact 2.0 gives 2 for both, so
                        // one cell may fill several of the four slots.
                        int minLongIdx = (int)Math.Floor((llPoint.X - ulCenter.X) / wdPerCol);
                        int maxLongIdx = (int)Math.Ceiling((llPoint.X - ulCenter.X) / wdPerCol);

                        int minLatIdx = (int)Math.Floor((ulCenter.Y - llPoint.Y) / htPerRow);
                        int maxLatIdx = (int)Math.Ceiling((ulCenter.Y - llPoint.Y) / htPerRow);

                        var ul = llGrid[minLongIdx, minLatIdx];
                        var ur = llGrid[minLongIdx, maxLatIdx];
                        var ll = llGrid[maxLongIdx, maxLatIdx];
                        var lr = llGrid[maxLongIdx, minLatIdx];

                        // Averages only non-null neighbors without distance weighting: values 10,
                        // null, 20 and null give 15; if all four are null, the UTM cell keeps the
                        // null value.
                        if (ul != nullValue || ur != nullValue || ll != nullValue || lr != nullValue)
                        {
                            double sum = 0.0;
                            int count = 0;

                            if (ul != nullValue)
                            {
                                sum += ul;
                                count++;
                            }

                            if (ur != nullValue)
                            {
                                sum += ur;
                                count++;
                            }

                            if (ll != nullValue)
                            {
                                sum += ll;
                                count++;
                            }

                            if (lr != nullValue)
                            {
                                sum += lr;
                                count++;
                            }

                            utmGrid[utmCol, utmRow] = sum / count;
                        }
                    }
                }

                progressCallback.ReportWithDebouncing(null, (int)(100.0 * utmCol), utmNumCols, "Reprojecting");
            }
        }
    }
}
