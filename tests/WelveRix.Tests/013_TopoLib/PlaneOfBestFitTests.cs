using CommonLib.HelperCode;
using TopoLib;
using Xunit;

namespace WelveRix.Tests.TopoLib
{
    public class PlaneOfBestFitTests
    {
        private const double Null = -9999;

        [Fact]
        public void PlaneFittedToATiltedGridReturnsItsSlopes()
        {
            // z = 10 + 0.25 per step of the first index + 0.5 per step of the second, with two holes
            var grid = new double[6, 5];
            for (int x = 0; x < 6; x++)
                for (int y = 0; y < 5; y++)
                    grid[x, y] = 10 + 0.25 * x + 0.5 * y;
            grid[1, 1] = Null;
            grid[4, 2] = Null;

            var plane = FitPlaneToGrid.GetPlaneOfBestFit(grid, out var coefficients, Null);

            Assert.Equal(0.5, coefficients[0], 9);
            Assert.Equal(0.25, coefficients[1], 9);
            Assert.Equal(10, coefficients[2], 9);
            Assert.Equal(Null, plane[1, 1]);
            Assert.Equal(10 + 0.25 * 5 + 0.5 * 4, plane[5, 4], 9);

            // the largest slope of that plane, as the design takes it (a 1 m cell): sqrt(0.25² + 0.5²)
            var parameters = new PlaneParameters(-coefficients[1], coefficients[0], 1.0, coefficients[2]);
            Assert.Equal(55.9017, PlaneCalcs.CalculateMaximumPositivePercentSlope(parameters), 4);
        }
    }
}
