using System;
using System.Windows;
using TopoLib;
using Xunit;

namespace WelveRix.Tests.TopoLib
{
    public class SlopeAtPointTests
    {
        [Fact]
        public void SlopeAspectAndElevationOfASurfaceRisingEast()
        {
            // 2 m cells, z = 100 + 0.02 per metre east (first grid index), level north-south
            var grid = new double[11, 11];
            for (int x = 0; x < 11; x++)
                for (int y = 0; y < 11; y++)
                    grid[x, y] = 100 + 0.02 * 2 * x;
            var envelope = new Rect(0, 0, 22, 22);

            var (aspect, slope, elevation) = GridCalcs.CalculateAspectSlopeAndElevation(grid, envelope, -9999, new Point(11, 11));

            Assert.Equal(270, aspect, 6); // falls to the west
            Assert.Equal(-2, slope, 6);   // per cent, along the fall
            Assert.Equal(100.2, elevation, 6);

            var heading = GridCalcs.GetSlopeAndHeadingAtPoint(grid, envelope, 2, -9999, new Point(11, 11)).Value;
            Assert.Equal(-2, heading.Slope, 6);
        }
    }
}
