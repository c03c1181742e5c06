using System;
using CommonLib.HelperCode;
using SurfaceLib.HelperCode;
using Xunit;

namespace WelveRix.Tests.ImportExportLib.SurfaceLib
{
    public class SmoothingTests
    {
        const double Null = double.MaxValue;

        static double plane(int c, int r) => 50 + 0.02 * c - 0.01 * r;

        [Fact]
        public void SmoothingKeepsAPlaneAndFlattensABump()
        {
            var grid = new double[40, 30];
            for (var c = 0; c < 40; c++)
                for (var r = 0; r < 30; r++)
                    grid[c, r] = plane(c, r);
            grid[20, 15] += 1;
            grid[0, 0] = Null;

            var smoothed = PlanarSmoothing.SmoothField(grid, Null, 1, 30, 6, 4);

            Assert.Equal(Null, smoothed[0, 0]);
            Assert.InRange(smoothed[20, 15] - plane(20, 15), 0, 0.2);
            Assert.Equal(plane(5, 25), smoothed[5, 25], 9);
            Assert.Equal(plane(39, 29), smoothed[39, 29], 9);
        }

        [Fact]
        public void KillSlopesBlendsAStepOnlyInsideTheTrackedArea()
        {
            var grid = new double[30, 10];
            var tracking = new float[30, 10];
            for (var c = 0; c < 30; c++)
                for (var r = 0; r < 10; r++)
                {
                    grid[c, r] = c < 15 ? 10 : 10.5;
                    tracking[c, r] = Math.Abs(c - 14.5f) < 8 ? Math.Abs(c - 14.5f) : float.MaxValue;
                }
            var kernel = new PlanarSmoothing.SmoothingKernel(1, 90, 10, 1);

            var (result, slope, blended) = PlanarSmoothing.KillSlopes(grid, Null, 1, kernel, 10, 50, tracking);

            Assert.Equal(BlendResult.ReachedAtOrBelowMaximumSlope, result);
            Assert.InRange(slope, 0, 10);
            Assert.Equal(10, blended[0, 5]);
            Assert.Equal(10.5, blended[29, 5]);
            Assert.Equal(BlendResult.AreaWasFullyFlat, PlanarSmoothing.KillSlopes(blended, Null, 1, kernel, 10, 50, tracking).blendResult);
        }
    }
}
