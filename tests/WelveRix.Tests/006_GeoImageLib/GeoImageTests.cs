using System;
using System.IO;
using System.Linq;
using System.Windows;
using BitMiracle.LibTiff.Classic;
using GeoImageLib;
using GeoImageLib.GeoImages;
using GeoImageLib.Vec2Image;
using GeoImageLib.Vec2Image.DataSources;
using ImportExportLib;
using SharpKml.Dom;
using SharpKml.Engine;
using Point = System.Windows.Point;
using Xunit;

namespace WelveRix.Tests.GeoImageLib
{
    // WPF bitmaps need a Dispatcher and System.Drawing needs GDI+, neither of which loads on Linux: these tests
    // check the georeferencing that the image types are built from.
    public class GeoImageTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("geoimage").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        [Fact]
        public void GeoTiffTagsGiveExtentAndPixelSize()
        {
            // 4 x 2 float cells of 2 m, top left corner at 500000 E, 6100004 N, in WGS 84 / UTM zone 55S (EPSG 32755).
            var path = Path.Combine(dir, "grid.tif");
            WriteGeoTiff(path, 4, 2, new double[] { 2, 2, 0 }, new double[] { 0, 0, 0, 500000, 6100004, 0 },
                new short[] { 1, 1, 0, 3, 1024, 0, 1, 1, 1025, 0, 1, 1, 3072, 0, 1, 32755 }, (x, y) => 100f + x + y);

            using (var tiff = Tiff.Open(path, "r"))
            {
                var nice = GeoTiff_Import.TiffNice.Read(tiff);
                Assert.False(nice.IsLatLon);
                Assert.Equal((55, "S"), (nice.UtmZone, nice.UtmNs));
                Assert.Equal((4, 2), (nice.ImageWidth, nice.ImageHeight));
                Assert.Equal(new Rect(500000, 6100000, 8, 4), nice.Envelope);
                Assert.Equal(2, nice.Envelope.Width / nice.ImageWidth);
            }
        }

        [Fact]
        public void PngNeedsItsWorldFileWhichGivesOriginAndPixelSize()
        {
            var png = Path.Combine(dir, "photo.png");
            File.WriteAllBytes(png, Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));

            var missing = Assert.Throws<GeoImageException>(() => GeoImageFactory.Create(png, 55, "S"));
            Assert.Contains("photo.pgw", missing.Message);

            File.WriteAllLines(Path.Combine(dir, "photo.pgw"), new[] { "0.5", "0", "0", "-0.5", "500000.25", "6100000.75" });
            var worldFile = WorldFile.Load(WorldFile.GetWorldFilePathFromImagePath(png).First(File.Exists));
            Assert.Equal((0.5, -0.5), (worldFile.XScale, worldFile.YScale));
            Assert.Equal((500000.25, 6100000.75), (worldFile.XOrigin, worldFile.YOrigin));

            if (OperatingSystem.IsWindows())
            {
                var image = GeoImageFactory.Create(png, 55, "S").Single();
                Assert.Equal(new Rect(500000.25, 6100000.25, 0.5, 0.5), image.Extent);
            }
        }

        [Fact]
        public void GroundOverlayQuadGivesItsBox()
        {
            var path = Path.Combine(dir, "overlay.kml");
            File.WriteAllText(path,
                "<kml xmlns=\"http://www.opengis.net/kml/2.2\" xmlns:gx=\"http://www.google.com/kml/ext/2.2\"><Document>" +
                "<GroundOverlay><name>paddock</name><Icon><href>paddock.png</href></Icon><gx:LatLonQuad>" +
                "<coordinates>151.0,-27.01 151.02,-27.0 151.021,-26.98 151.001,-26.99</coordinates>" +
                "</gx:LatLonQuad></GroundOverlay></Document></kml>");

            var overlay = KML_Import.LoadKMLOrKMZ(path).Root.Flatten().OfType<GroundOverlay>().Single();
            var box = KMLImage.getBoundsFromCoords(overlay.GXLatLonQuad.Coordinates);

            Assert.Equal(-26.98, box.North.Value, 9);
            Assert.Equal(-27.01, box.South.Value, 9);
            Assert.Equal(151.021, box.East.Value, 9);
            Assert.Equal(151.0, box.West.Value, 9);
        }

        [Fact]
        public void ConverterPlacesSquareInsideTheMargins()
        {
            var square = DataSourceHelpers.PointListToSerialArray(new[]
            {
                new Point(100, 200), new Point(110, 200), new Point(110, 210), new Point(100, 210), new Point(100, 200)
            });
            using (var data = new RawData(ShapeType.Polygon))
            {
                data.AddFeature(square, ShapeType.Polygon);
                var conv = new Converter { IsBackgroundColorTransparent = true };
                conv.SetMargin(10);

                System.Drawing.Bitmap bitmap = null;
                try
                {
                    bitmap = conv.Convert(data, 120, 120);
                }
                catch (Exception) when (!OperatingSystem.IsWindows())
                {
                    // No GDI+: the extent and the pixel mapping are set before the drawing starts.
                }

                // 10 m over 100 pixels, plus 10 pixels (1 m) of margin on every side.
                var extent = conv.LastExtent;
                Assert.Equal((99, 111, 199, 211), (extent.MinX, extent.MaxX, extent.MinY, extent.MaxY));
                var pixels = conv.TransformToBitmapSpace(square, data.Extent);
                Assert.Equal(new[] { (10, 110), (110, 110), (110, 10), (10, 10), (10, 110) }, pixels.Select(p => (p.X, p.Y)));

                if (bitmap != null)
                {
                    Assert.NotEqual(0, bitmap.GetPixel(60, 60).A);
                    Assert.Equal(0, bitmap.GetPixel(5, 5).A);
                    bitmap.Dispose();
                }
            }
        }

        /// <summary>Writes a GeoTIFF of 32-bit float cells, row 0 at the top; LibTiff writes the GeoTIFF tags once told of them.</summary>
        internal static void WriteGeoTiff(string path, int width, int height, double[] pixelScale, double[] tiepoint, short[] geoKeys, Func<int, int, float> value)
        {
            Tiff.TiffExtendProc parentExtender = null;
            parentExtender = Tiff.SetTagExtender(tiff =>
            {
                var info = new[]
                {
                    new TiffFieldInfo(TiffTag.GEOTIFF_MODELPIXELSCALETAG, -1, -1, TiffType.DOUBLE, FieldBit.Custom, false, true, "ModelPixelScale"),
                    new TiffFieldInfo(TiffTag.GEOTIFF_MODELTIEPOINTTAG, -1, -1, TiffType.DOUBLE, FieldBit.Custom, false, true, "ModelTiepoint"),
                    new TiffFieldInfo(TiffTag.GEOTIFF_GEOKEYDIRECTORYTAG, -1, -1, TiffType.SHORT, FieldBit.Custom, false, true, "GeoKeyDirectory"),
                };
                tiff.MergeFieldInfo(info, info.Length);
                parentExtender?.Invoke(tiff);
            });
            try
            {
                using (var tiff = Tiff.Open(path, "w"))
                {
                    tiff.SetField(TiffTag.IMAGEWIDTH, width);
                    tiff.SetField(TiffTag.IMAGELENGTH, height);
                    tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                    tiff.SetField(TiffTag.BITSPERSAMPLE, 32);
                    tiff.SetField(TiffTag.SAMPLEFORMAT, SampleFormat.IEEEFP);
                    tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                    tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                    tiff.SetField(TiffTag.ROWSPERSTRIP, height);
                    tiff.SetField(TiffTag.GEOTIFF_MODELPIXELSCALETAG, pixelScale.Length, pixelScale);
                    tiff.SetField(TiffTag.GEOTIFF_MODELTIEPOINTTAG, tiepoint.Length, tiepoint);
                    tiff.SetField(TiffTag.GEOTIFF_GEOKEYDIRECTORYTAG, geoKeys.Length, geoKeys);
                    var row = new byte[width * 4];
                    for (int y = 0; y < height; y++)
                    {
                        Buffer.BlockCopy(Enumerable.Range(0, width).Select(x => value(x, y)).ToArray(), 0, row, 0, row.Length);
                        tiff.WriteScanline(row, y);
                    }
                }
            }
            finally
            {
                Tiff.SetTagExtender(parentExtender);
            }
        }
    }
}
