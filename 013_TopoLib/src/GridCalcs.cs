using CommonLib;
using CommonLib.HelperCode;
using CommonLib.MatrixMath;
using MapLib;
using System;
using System.Linq;
using System.Windows;

namespace TopoLib
{
    public static class GridCalcs
    {
        /// <summary>
        /// Returns the aspect value that is perpendicular to the angle of maximum slope
        /// </summary>
        public static double Aspect(double[,] grid, Rect envelope, double nullValue, Point point, int kernelWidth = 5)
        {
            double[] coefficients = PlaneCoefficientsAtPoint(grid, envelope, nullValue, point, kernelWidth: kernelWidth);

            double aspect = 0;

            if (coefficients != null)
            {
                try
                {
                    aspect = PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(new double[] { coefficients[0] * -1, coefficients[1], coefficients[2] });
                }
                catch (Exception exception)
                {
                    Telemetry.TrackException(exception);
                }
            }
            return aspect;
        }


        /// <summary>
        /// Calculates slope and aspect, using the angle of maximum slope for heading
        /// </summary>
        /// <param name="grid"></param>
        /// <param name="envelope"></param>
        /// <param name="nullValue"></param>
        /// <param name="point"></param>
        /// <param name="kernelWidth"></param>
        /// <returns>Item1 is aspect, item2 is slope (from 0 to 100), and item 3 is elevation</returns>
        public static Tuple<double,double,double> CalculateAspectSlopeAndElevation(double[,] grid, Rect envelope, double nullValue, Point point, int kernelWidth = 5)
        {
            double[] coefficients = PlaneCoefficientsAtPoint(grid, envelope, nullValue, point, kernelWidth: kernelWidth);

            double aspect = 0;
            double slope = 0;
            double elevation = 0;

            try
            {
                aspect = PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(new double[] { coefficients[0] * -1, coefficients[1], coefficients[2] });

                double cellWidth = envelope.Width / grid.GetLength(0);

                slope = PlaneCalcs.CalculatePercentSlopeAlongBearing(new double[] { coefficients[0] / cellWidth * -1, coefficients[1] / cellWidth, coefficients[2] }, aspect);

                if (coefficients[2] != 0)
                {
                    //y-intercept + (a * -1) * (half the width of the kernel - 1) + b * (half the width of the kernel - 1) - I use half the width b/c the plane is calculated through the supplied point, NOT through the center of the space defined by the grid
                    //The minus one is b/c this allows us to use the index of the grid within the formula, remember kernelWidth is always going to be an odd, positive number
                    //therefore, (kernelWidth - 1) / 2 will always return right to the center of the grid and i will calculate the actual elevation at the center of the flattened grid
                    elevation = coefficients[2] + coefficients[1] * (kernelWidth - 1) / 2 + coefficients[0] * (kernelWidth - 1) / 2;
                }
            }
            catch (Exception exception)
            {
                Telemetry.TrackException(exception);
                Console.WriteLine(exception.Message);
            }
            return Tuple.Create(aspect, slope, elevation);
        }

        public static SlopeAndHeading? GetSlopeAndHeadingAtPoint(this RasterStoreFast raster, Point location, int kernelWidth = 5)
        {
            return GetSlopeAndHeadingAtPoint(raster.Grid, raster.Envelope, raster.CellWidth, raster.NullValue, location, kernelWidth);
        }

        public static SlopeAndHeading? GetSlopeAndHeadingAtPoint(double[,] grid, Rect envelope, double cellSize, double nullValue, Point location, int kernelWidth = 5)
        {
            double[] coefficients = PlaneCoefficientsAtPoint(grid, envelope, nullValue, location, kernelWidth);

            if (coefficients == null)
            {
                return null;
            }

            coefficients = new double[] { coefficients[0] / cellSize * -1, coefficients[1] / cellSize, coefficients[2] };

            // a compass bearing (clockwise from north) down the slope, as the map arrows and the KML take it
            double yawAngleinDegrees = PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(coefficients);

            return new SlopeAndHeading(slope: PlaneCalcs.CalculatePercentSlopeAlongBearing(coefficients, yawAngleinDegrees), slopeAngle: yawAngleinDegrees);
        }

        public static double[] PlaneCoefficientsAtPoint(double[,] grid, Rect envelope, double nullValue, Point point, int kernelWidth = 5)
        {
            if (grid == null)
            {
                throw new ArgumentNullException(nameof(grid));
            }

            if ((kernelWidth & 1) == 0 || kernelWidth < 0)
            {
                throw new ArgumentException(message: $"{nameof(kernelWidth)} should be an odd, positive number. Saw: {kernelWidth}", paramName: nameof(kernelWidth));
            }

            double[,] flattenedGrid = new double[kernelWidth, kernelWidth];

            //make sure these are doubles, if they arent, the index OOB checks will not work in some cases
            double rowCount = grid.GetLength(0);
            double columnCount = grid.GetLength(1);

            //this is the center value of the local grid, so we can force the plane through this value to get the elevation of the point
            PoInt pointOfInterestIndex = GridHelpers.GetGridLocation(envelope, grid, point);

            double sum = 0;
            int count = 0;

            for (int y = 0; y < kernelWidth; y++)
            {
                for (int x = 0; x    < kernelWidth; x++)
                {
                    Point<int> indexOfGridValueInMinimumGrid = new Point<int>(pointOfInterestIndex.X - kernelWidth / 2 + y, pointOfInterestIndex.Y - kernelWidth / 2 + x);

                    if (indexOfGridValueInMinimumGrid.X < 0 || indexOfGridValueInMinimumGrid.X > rowCount - 1 || indexOfGridValueInMinimumGrid.Y < 0 || indexOfGridValueInMinimumGrid.Y > columnCount - 1)
                    {
                        flattenedGrid[y, x] = nullValue;
                    }
                    else
                    {
                        double value = grid[indexOfGridValueInMinimumGrid.X, indexOfGridValueInMinimumGrid.Y];

                        flattenedGrid[y, x] = value;

                        if (value != nullValue)
                        {
                            sum += value;
                            count++;
                        }
                    }
                }
            }

            double[] result = null;

            if (count > 0)
            {
                double backupValue = sum / count;
                result = new double[] { 0, 0, backupValue };
            }

            try
            {
                FitPlaneToGridCoefficients fitPlaneToGridCoefficients = new FitPlaneToGridCoefficients();
                result = fitPlaneToGridCoefficients.GetPlaneOfBestFitCoefficients(flattenedGrid, nullValue);

                if (result != null && result.Length != 3)
                {
                    throw new InvalidOperationException("Invalid array length");
                }
            }
            catch (SingularMatrixException exception)
            {
                Telemetry.TrackException(exception, true);
            }
            catch (Exception exception)
            {
                Telemetry.TrackException(exception);
            }

            return result;
        }

        public struct SlopeAndHeading
        {
            public readonly double Heading;
            public readonly double Slope;
            public SlopeAndHeading(double slope, double slopeAngle)
            {
                Slope = slope;
                Heading = slopeAngle;
            }
        }
    }
}
