using System.Windows.Media;
using ThreeD;
using Xunit;

// Grid3d and Grid3dMulti make their WPF transforms (Freezables) in their constructors, which needs a Dispatcher
// (user32), so on Linux the tests go through the logic the grids use: the colour map of the altitude texture,
// the z range of the extent, and the placing of an overlay texture.
namespace WelveRix.Tests.ThreeD
{
    public class SurfaceColoursTests
    {
        [Fact]
        public void ColourMapBlendsItsColoursOverTheRange()
        {
            var map = new ColorMap(100, 0);

            Assert.Equal(Colors.Red, map.GetColor(0));
            Assert.Equal(Colors.Yellow, map.GetColor(25));
            Assert.Equal(Color.FromRgb(255, 127, 0), map.GetColor(12.5));
            Assert.Equal(Colors.Blue, map.GetColor(100));
            Assert.Equal(Colors.Blue, map.GetColor(150));
            map.ShowOutOfRangeAsBlack = true;
            Assert.Equal(Colors.Black, map.GetColor(-1));
        }

        [Fact]
        public void ExtentSkipsNullsAndAnOverlayIsPlacedOnTheGrid()
        {
            var grid = new double[,] { { 5, -9999 }, { double.NaN, 12 } };
            Utility3D.GetMinMax(grid, -9999, out var min, out var max);
            Assert.Equal(5, min);
            Assert.Equal(12, max);
            Utility3D.GetMinMax(new double[,] { { -9999 } }, -9999, out min, out max);
            Assert.True(double.IsNaN(min) && double.IsNaN(max));

            var gridExtent = new Extent3d(0, 0, 5, 100, 50, 12);
            var eastHalf = new Extent3d(50, 0, 0, 150, 50, 0);
            var overlap = Utility3D.CalcTextureCoordinateTransform(gridExtent, eastHalf, out var scaleX, out var offsetX, out var scaleY, out var offsetY);
            Assert.Equal(50, overlap.MinX);
            Assert.Equal(100, overlap.MaxX);
            Assert.Equal(1, scaleX);
            Assert.Equal(-0.5, offsetX);
            Assert.Equal(1, scaleY);
            Assert.Equal(0, offsetY);
            Assert.Null(Utility3D.CalcTextureCoordinateTransform(gridExtent, new Extent3d(200, 0, 0, 300, 50, 0), out _, out _, out _, out _));
        }
    }
}
