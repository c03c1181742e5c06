using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using MapLib;
using Xunit;
using static WelveRix.Tests.MapLib.MapLibTestData;

namespace WelveRix.Tests.MapLib
{
    public class TerraceTracerTests
    {
        [Fact]
        public void TerraceStopsAtAStopLineAndOnGroundTooFlat()
        {
            // a plane rising 1 % to the east; the start line runs east across it, a stop line lies across the north
            var surface = Raster(40, 30, 2, (x, y) => 100 + 0.02 * x);
            var set = new TerraceSet("Set", new ObservableCollection<Point> { new Point(500010, 6000030), new Point(500070, 6000030) })
                { HorizontalStartingSteps = true, SampleDistance = 4, InitialTerraceDirection = Handedness.CENTERED };
            var terraces = new TerraceCollection { SelectedSurfaceRasterStore = surface };
            terraces.StopLines.Add(new ObservableCollection<Point> { new Point(500000, 6000045), new Point(500080, 6000045) });
            terraces.TerraceSets.Add(set);
            set.TerraceDistanceFromA = 20;
            set.AddTerraceDistance();
            terraces.TraceTerraces();

            var terrace = set.Terraces.Single();
            Assert.Equal((ContourStopReason.StopLine, ContourStopReason.ReachedEdge), (terrace.LeftStopReason, terrace.RightStopReason));
            Assert.Equal(6000045, terrace.PathLeft.Last().Y, 6);
            Assert.Equal("Line", terrace.LeftStopReasonShort);

            set.SlopePercent = 2; // steeper than the ground
            terraces.TraceTerraces();

            Assert.Equal((ContourStopReason.SurfaceTooFlat, ContourStopReason.SurfaceTooFlat), (terrace.LeftStopReason, terrace.RightStopReason));
            Assert.Single(terrace.GetPath(set.IsUphill));
        }
    }
}
