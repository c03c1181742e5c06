using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommonWindows.HelperCode
{


    public static partial class OxyplotHelpers
    {





        #region Reducing Data Sets, line intersections, zoom syncing


        #region Zoom syncing

        /// <summary>
        /// Syncs the zoom of Axis B to Axis A
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dependent"></param>
        /// <returns></returns>
        public static bool SyncAxisZoom(Axis source, LinearAxisWithZoomSync dependent)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (dependent == null) throw new ArgumentNullException(nameof(dependent));
            if (source.ActualMinimum == dependent.ActualMinimum && source.ActualMaximum == dependent.ActualMaximum) return false;
            dependent.ResetViewMinAndMax();

            dependent.Minimum = source.ActualMinimum;
            dependent.Maximum = source.ActualMaximum;
            return true;
        }


        #endregion   


        /// <summary>
        /// Resets the zoom and performs formatting of the axes. X and Y axes are set to a custom formatter, which adjusts
        /// the precision of the values depending on the axis range.
        /// </summary>
        /// <param name="plot">The plot.</param>
        /// <param name="zoomSeries">Series that should be fitted into default zoom. If null, all line and scatter series will be zoomed (default)</param>
        /// <param name="xLeftBufferPercent">Buffer percent extra zoom out from min of x shown as percentage point of zoom range</param>
        /// <param name="xRightBufferPercent">Buffer percent extra zoom out from max of x shown as percentage point of zoom range</param>
        /// <param name="yLowBufferPercent">Buffer percent extra zoom out from min of y shown as percentage point of zoom range</param>
        /// <param name="yHighBufferPercent">Buffer percent extra zoom out from max of y shown as percentage point of zoom range</param>
        /// <param name="xMinRange">Minimum range in xshown.  If we are zoomed into range that is less all buffer is to this range.</param>
        /// <param name="yMinRange">Minimum range in y shown.  If we are zoomed into range that is less all buffer is to this range.</param>
        public static void ResetZoom(
          PlotModel plot,
          IEnumerable<List<DataPoint>> zoomSeries = null,
          double xLeftBufferPercent = 0,
          double xRightBufferPercent = 0,
          double yLowBufferPercent = 0,
          double yHighBufferPercent = 0,
          double xMinRange = double.PositiveInfinity,
          double yMinRange = double.PositiveInfinity)
        {

            if (zoomSeries == null) zoomSeries = plot?.Series.OfType<DataPointSeries>().Select(s => s.Points); // use the default series
            if (!(zoomSeries?.Any() ?? false)) return; // if still empty then just return

            plot.ResetAllAxes();


            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            Axis xAxis = plot.Axes.FirstOrDefault(a => a.Position == AxisPosition.Top || a.Position == AxisPosition.Bottom);
            Axis yAxis = plot.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left || a.Position == AxisPosition.Right);

            foreach (List<DataPoint> points in zoomSeries.Where(pts => pts != null))
            {
                foreach (DataPoint point in points)
                {
                    // makes sure we ignore invalid values from looping down in plot form maincodebehind
                    if (point.X != double.MaxValue && point.Y != double.MaxValue) // before we ignored any that equal zero but there's no reason to do that, instead just make sure it's not an end point
                    {
                        minX = Math.Min(minX, point.X);
                        maxX = Math.Max(maxX, point.X);
                        minY = Math.Min(minY, point.Y);
                        maxY = Math.Max(maxY, point.Y);
                    }
                }
            }

            // only zoom when values were found
            if (minX != double.MaxValue && maxY != double.MinValue)
            {
                double xRangeInitial = maxX - minX;
                double yRangeInitial = maxY - minY;

                // add the offset to the main values, as well as buffers (which are all 0 by default except for y)
                minX -= 0.01 * xLeftBufferPercent * xRangeInitial;
                maxX += 0.01 * xRightBufferPercent * xRangeInitial;
                minY -= 0.01 * yLowBufferPercent * yRangeInitial;
                maxY += 0.01 * yHighBufferPercent * yRangeInitial;


                // expand calculated range if less than minimun x shown
                if (maxX - minX < xMinRange && !double.IsInfinity(xMinRange))
                {
                    double centralX = 0.5 * (minX + maxX);
                    minX = centralX - xMinRange * 0.5;
                    maxX = centralX + xMinRange * 0.5;
                }

                // expand calculated range if less than minimun y shown
                if (maxY - minY < yMinRange && !double.IsInfinity(yMinRange))
                {
                    double centralY = 0.5 * (minY + maxY);
                    minY = centralY - yMinRange * 0.5;
                    maxY = centralY + yMinRange * 0.5;
                }

                // zoom x and y range to values calculated
                yAxis?.Zoom(minY, maxY);
                xAxis?.Zoom(minX, maxX);
            }

            plot.InvalidatePlot(true);
        }


        #endregion
    }
}
