using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using SurfaceLib.HelperCode;
using Xunit;

namespace WelveRix.Tests.ImportExportLib.SurfaceLib
{
    public class SurfacingTests
    {
        static double plane(double x, double y) => 30 + 0.01 * (x - 500000) - 0.02 * (y - 6000000);

        [Fact]
        public void SurveyPassesOnAPlaneSurfaceBackToThePlaneInsideTheBoundary()
        {
            // passes 5 m apart with a point every metre over 100 m x 60 m, none in a 30 m square in the middle
            var store = new PointsStore { UTMNS = "S", UTMZone = 55 };
            for (var y = 6000000.0; y <= 6000060; y += 5)
                for (var x = 500000.0; x <= 500100; x++)
                    if (!(x > 500035 && x < 500065 && y > 6000015 && y < 6000045))
                        store.AddPoint(new XYZPoint(x, y, plane(x, y)));
            var boundary = new List<Point> { new Point(499990, 5999990), new Point(500080, 5999990), new Point(500080, 6000070), new Point(499990, 6000070) };
            var progress = new List<int>();
            var surfacing = new SurfaceCreation(1, 10, 2, SurfaceMethod.ExtrapolateThenInterpolate) { Boundaries = new[] { boundary }, LayerNamePrefix = "Elevation" };
            surfacing.SurfacingProgressUpdateEvent += (s, e) => progress.Add(e.ProgressPercentage);

            var raster = surfacing.CreateSurface(store);

            Assert.Equal((0, 100), (progress.First(), progress.Last()));
            Assert.Equal(("Elevation", "S", 55), (raster.RasterName, raster.UTMNS, raster.UTMZone));
            Assert.Equal(new Rect(499990, 5999990, 90, 80), raster.Envelope);
            for (var c = 0; c < raster.ColumnCount; c++)
                for (var r = 0; r < raster.RowCount; r++)
                {
                    var x = raster.Envelope.X + c + 0.5;
                    var y = raster.Envelope.Bottom - r - 0.5;
                    var z = raster.Grid[c, r];
                    if (x >= 500000 && y >= 6000000 && y <= 6000060 && !(x > 500025 && x < 500075 && y > 6000005 && y < 6000055))
                        Assert.Equal(plane(x, y), z, 6);
                    else if (z != raster.NullValue)
                        Assert.InRange(z - plane(x, y), -0.3, 0.3);
                }
            // the middle of the gap is more than search and extrapolation distance from any point: filled as a gap
            Assert.InRange(raster.GetElevation(500050, 6000030).Value - plane(500050, 6000030), -0.3, 0.3);
        }

        [Fact]
        public void EveryElevationOfMultiPointsGetsARasterOnOneEnvelope()
        {
            var store = new MultiPointsStore { UTMNS = "N", UTMZone = 14 };
            for (var x = 0.0; x <= 60; x += 15)
                for (var y = 0.0; y <= 45; y += 15)
                    store.AddPoint(new MultiXYZPoint<double>(400000 + x, 4000000 + y, new List<double> { 100 + 0.01 * x, -0.2 }));

            var surfaces = new SurfaceCreation(2, 30, 0, SurfaceMethod.Extreme).CreateSurfaces(store).ToList();

            Assert.Equal(2, surfaces.Count);
            Assert.Equal(surfaces[0].Envelope, surfaces[1].Envelope);
            Assert.Equal(100.3, surfaces[0].GetElevation(400030, 4000020).Value, 6);
            Assert.Equal(-0.2, surfaces[1].GetElevation(400070, 4000050).Value, 6);
        }
    }
}
