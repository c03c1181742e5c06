using System;
using System.Linq;
using CommonLib.HelperCode;
using SurfaceLib.HelperCode;
using SurfaceLib.Watersheds;
using Xunit;

namespace WelveRix.Tests.ImportExportLib.SurfaceLib
{
    public class WatershedTests
    {
        const double Null = double.MaxValue;

        // a roof: a ridge along column 10 falling to the west and the east edges, one cell without data
        static double[,] roof()
        {
            var grid = new double[21, 11];
            for (var c = 0; c < 21; c++)
                for (var r = 0; r < 11; r++)
                    grid[c, r] = 100 - Math.Abs(c - 10) * 0.1;
            grid[3, 5] = Null;
            return grid;
        }

        [Theory]
        [InlineData(SegmentationMethods.Rainfall)]
        [InlineData(SegmentationMethods.Immersion)]
        [InlineData(SegmentationMethods.Pocknee)]
        public void RoofSplitsIntoTwoWatershedsAtTheRidge(SegmentationMethods method)
        {
            IWatershedSegmentation segmentation = method switch
            {
                SegmentationMethods.Rainfall => new WatershedsRainfall(),
                SegmentationMethods.Immersion => new WatershedsImmersion(),
                _ => new WatershedsPocknee()
            };
            var (watersheds, count) = segmentation.GetWatersheds(roof(), Null, 0);
            var shuffled = WatershedsHelpers.ShuffleWatersheds(watersheds, Null, count);

            Assert.Equal(2, count);
            Assert.Equal(Null, shuffled[3, 5]);
            var cells = from c in Enumerable.Range(0, 21) from r in Enumerable.Range(0, 11) where c != 10 && shuffled[c, r] != Null select (c, r);
            var west = cells.Where(p => p.c < 10).Select(p => shuffled[p.c, p.r]).Distinct().ToList();
            var east = cells.Where(p => p.c > 10).Select(p => shuffled[p.c, p.r]).Distinct().ToList();
            Assert.Single(west);
            Assert.Single(east);
            Assert.NotEqual(west[0], east[0]);
        }

        [Fact]
        public void HollowShallowerThanMinimumDepthJoinsItsNeighbour()
        {
            var grid = roof();
            grid[3, 5] = 99.15;  // a hollow 5 cm below its lowest neighbour on the west slope
            Assert.Equal(3, new WatershedsRainfall().GetWatersheds(grid, Null, 0).count);
            Assert.Equal(2, new WatershedsRainfall().GetWatersheds(grid, Null, 0.1).count);
        }
    }
}
