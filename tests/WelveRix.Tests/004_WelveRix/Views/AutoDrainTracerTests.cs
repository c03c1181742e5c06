using System.Linq;
using CommonLib.HelperCode;
using MapLib;
using WelveRix.Models;
using WelveRix.Views.Windows.MapperBlades;
using Xunit;
using static WelveRix.Tests.MapLib.MapLibTestData;

namespace WelveRix.Tests.WelveRix.Views
{
    /// <summary>Auto drains: a drain started on the map follows the surface downhill into the project's drain tree.</summary>
    public class AutoDrainTracerTests
    {
        [Fact]
        public void DrainFollowsTheValleyDownhillAndJoinsTheAutoDrains()
        {
            // A valley along y = 5 that falls towards x = 0; the drain starts up the valley side.
            var surface = Raster(20, 11, 2, (x, y) => 100 + 0.1 * x + 0.5 * System.Math.Abs(y - 5));

            var path = AutoDrainTracer.TraceDownhill(surface.Grid, Null, new Point<int>(15, 8));

            Assert.Equal((0, 5), (path.Last().X, path.Last().Y));
            Assert.True(path.Zip(path.Skip(1), (a, b) => surface.Grid[b.X, b.Y] < surface.Grid[a.X, a.Y]).All(lower => lower));

            var autoDrains = new AutoDrains { Tree = new AutoDrainTree() };
            autoDrains.Tree.Insert(path, surface);
            var drain = Assert.Single(autoDrains.GetDrainLines(Enumerable.Empty<DrainLine>()));
            Assert.True(drain.IsAutodrain);
        }

        [Fact]
        public void DrainStopsInAPitAndSkipsNullCells()
        {
            // A bowl whose lowest cell is (3, 3); the cells beside the start are no surface.
            var surface = Raster(7, 7, 1, (x, y) => x == 6 && y == 5 ? Null : (x - 3) * (x - 3) + (y - 3) * (y - 3));

            var path = AutoDrainTracer.TraceDownhill(surface.Grid, Null, new Point<int>(6, 6));

            Assert.Equal((3, 3), (path.Last().X, path.Last().Y));
            Assert.DoesNotContain(path, p => p.X == 6 && p.Y == 5);
            Assert.Empty(AutoDrainTracer.TraceDownhill(surface.Grid, Null, new Point<int>(6, 5)));
        }
    }
}
