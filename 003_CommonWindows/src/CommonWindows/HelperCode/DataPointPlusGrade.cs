/*
 * Holds one hover sample for a plot: the X/Y position OxyPlot draws through GetDataPoint, plus
 * elevation, design and desired-design values and their grades, which the interpolating tracker
 * series fills in.
 */
using OxyPlot;

using OxyPlot.Series;
using OxyPlot.Axes;
namespace CommonWindows.HelperCode
{
    /// <summary>
    /// A data point item that provides hovering info on a plot
    /// </summary>
    public class DataPointPlusGrade : IDataPointProvider
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double ElevationGrade { get; set; }
        public double DesignGrade { get; set; }
        public double DesiredDesignGrade { get; set; }
        public double Elevation { get; set; }
        public double Design { get; set; }
        public double DesiredDesign { get; set; }

        /// <summary>
        /// Positive when design lies above elevation; e.g. Design 105 and Elevation 100 give 5.
        /// </summary>
        public double DesignMinusElevation { get { return Design - Elevation; } }

        public DataPoint GetDataPoint()
        {
            return new DataPoint(X, Y);
        }


        /// <summary>
        /// Leaves the level and grade values at zero until assigned.
        /// </summary>
        public DataPointPlusGrade(double x, double y)
        {
            X = x;
            Y = y;
        }

        public DataPointPlusGrade(double x, double y, double elevation, double design, double desiredDesign)
        {
            X = x;
            Y = y;
            Elevation = elevation;
            Design = design;
            DesiredDesign = desiredDesign;
        }
    }
}
