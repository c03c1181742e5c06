using System.Linq;
using CommonLib.HelperCode;
using Xunit;

namespace WelveRix.Tests.ImportExportLib.SurfaceLib
{
    public class PointsStoreTests
    {
        [Fact]
        public void DeDuplicateMergesPointsWithinToleranceAndKeepsCallersPoints()
        {
            var first = new XYZPoint(100, 200, 1);
            var store = new PointsStore { UTMNS = "S", UTMZone = 55 };
            store.AddPoint(first);
            store.AddPoint(new XYZPoint(100.6, 200, 3));
            store.AddPoint(new XYZPoint(105, 190, 2));
            store.AddPoint(new XYZPoint(101.2, 200, 7));

            store.DeDuplicate(1);

            Assert.Equal(new[] { (100.0, 200.0, 2.0), (105.0, 190.0, 2.0), (101.2, 200.0, 7.0) }, store.Points.Select(p => (p.X, p.Y, p.Z)));
            Assert.Equal(1, first.Z);
            Assert.Equal((100, 105), (store.XStats.Minimum, store.XStats.Maximum));
            Assert.Equal((190, 200), (store.YStats.Minimum, store.YStats.Maximum));
        }
    }
}
