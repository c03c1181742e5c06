using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BitMiracle.LibTiff.Classic;
using CommonLib.HelperCode;
using ImportExportLib;
using Xunit;
using static WelveRix.Tests.ImportExportLibTests.ImportExportTestData;

namespace WelveRix.Tests.ImportExportLibTests
{
    /// <summary>Small files of other programs, read by the import the factory picks.</summary>
    [Collection("ImportExport")]
    public class ReadFormatTests
    {
        /// <summary>Each file holds the plane z = 100 + 0.1 x + 0.2 y around the origin; the value at (2, 2) is read back.</summary>
        [Theory]
        [InlineData("surface.grd")]
        [InlineData("surface.xyz")]
        [InlineData("surface.xml")]
        [InlineData("surface.tif")]
        public async Task SurfaceFileIsRead(string name)
        {
            var path = TempFile(name);
            double z(double x, double y) => 100 + 0.1 * x + 0.2 * y;
            string Xy(double x, double y) => FormattableString.Invariant($"{Origin.X + x} {Origin.Y + y}");
            switch (Path.GetExtension(name))
            {
                case ".grd": // Surfer 6 text grid: rows from the south, 3 x 3 nodes 2 m apart
                    File.WriteAllText(path, "DSAA\n3 3\n" + FormattableString.Invariant($"{Origin.X} {Origin.X + 4}\n{Origin.Y} {Origin.Y + 4}\n100 101.2\n")
                        + string.Join("\n", new[] { 0, 2, 4 }.Select(y => string.Join(" ", new[] { 0, 2, 4 }.Select(x => FormattableString.Invariant($"{z(x, y)}"))))));
                    break;
                case ".xyz":
                    File.WriteAllText(path, string.Join("\n", from y in new[] { 0, 2, 4 } from x in new[] { 0, 2, 4 } select Xy(x, y) + FormattableString.Invariant($" {z(x, y)}")));
                    break;
                case ".xml": // LandXML: two triangles, points as "northing easting z", in WGS 84 UTM 56 S
                    string P(int id, double x, double y) => FormattableString.Invariant($"<P id=\"{id}\">{Origin.Y + y} {Origin.X + x} {z(x, y)}</P>");
                    File.WriteAllText(path, "<LandXML><Units><Metric linearUnit=\"meter\"/></Units><CoordinateSystem epsgCode=\"32756\"/><Surfaces><Surface name=\"Ground\"><Definition><Pnts>"
                        + P(1, 0, 0) + P(2, 10, 0) + P(3, 0, 10) + P(4, 10, 10) + "</Pnts><Faces><F>1 2 3</F><F>2 4 3</F></Faces></Definition></Surface></Surfaces></LandXML>");
                    break;
                default: // GeoTIFF of floats, 4 x 4 pixels of 2 m, in WGS 84 UTM 56 S; LibTiff writes GeoTIFF tags once told of them
                    Tiff.TiffExtendProc parent = null;
                    parent = Tiff.SetTagExtender(t =>
                    {
                        t.MergeFieldInfo(new[] { TiffTag.GEOTIFF_MODELPIXELSCALETAG, TiffTag.GEOTIFF_MODELTIEPOINTTAG }.Select(tag => new TiffFieldInfo(tag, -1, -1, TiffType.DOUBLE, FieldBit.Custom, false, true, tag.ToString()))
                            .Append(new TiffFieldInfo(TiffTag.GEOTIFF_GEOKEYDIRECTORYTAG, -1, -1, TiffType.SHORT, FieldBit.Custom, false, true, "GeoKeys")).ToArray(), 3);
                        parent?.Invoke(t);
                    });
                    using (var tiff = Tiff.Open(path, "w"))
                    {
                        tiff.SetField(TiffTag.IMAGEWIDTH, 4);
                        tiff.SetField(TiffTag.IMAGELENGTH, 4);
                        tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                        tiff.SetField(TiffTag.BITSPERSAMPLE, 32);
                        tiff.SetField(TiffTag.SAMPLEFORMAT, SampleFormat.IEEEFP);
                        tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                        tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                        tiff.SetField(TiffTag.ROWSPERSTRIP, 4);
                        tiff.SetField(TiffTag.GEOTIFF_MODELPIXELSCALETAG, 3, new double[] { 2, 2, 0 });
                        tiff.SetField(TiffTag.GEOTIFF_MODELTIEPOINTTAG, 6, new double[] { 0, 0, 0, Origin.X, Origin.Y + 8, 0 });
                        tiff.SetField(TiffTag.GEOTIFF_GEOKEYDIRECTORYTAG, 12, new short[] { 1, 1, 0, 2, 1024, 0, 1, 1, 3072, 0, 1, 32756 });
                        for (int row = 0; row < 4; row++)
                        {
                            var values = Enumerable.Range(0, 4).Select(col => (float)z(2 * col + 1, 8 - (2 * row + 1))).SelectMany(BitConverter.GetBytes).ToArray();
                            tiff.WriteScanline(values, row);
                        }
                    }
                    Tiff.SetTagExtender(parent);
                    break;
            }

            var results = await ImportAsTheProgram(path, pixelSize: 1);
            var surface = results.Rasters.Single().Raster;
            Assert.Equal(z(3, 3), surface.GetElevation(new System.Windows.Point(Origin.X + 3, Origin.Y + 3)).Value, 1);
        }

        [Fact]
        public async Task LasPointsAreReadInTheChosenProjection()
        {
            var path = TempFile("points.las");
            var points = Survey();
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("LASF"));
                writer.Write(new byte[20]); // source id, encoding, GUID
                writer.Write((byte)1); writer.Write((byte)2);
                writer.Write(new byte[64]); // system, software
                writer.Write((ushort)1); writer.Write((ushort)2024);
                writer.Write((ushort)227); writer.Write(227u); writer.Write(0u);
                writer.Write((byte)0); writer.Write((ushort)20); writer.Write((uint)points.Count);
                writer.Write(new byte[20]); // points by return
                foreach (var v in new[] { 0.01, 0.01, 0.01, Origin.X, Origin.Y, 0,
                             points.Max(p => p.X), points.Min(p => p.X), points.Max(p => p.Y), points.Min(p => p.Y), points.Max(p => p.Z), points.Min(p => p.Z) })
                    writer.Write(v);
                foreach (var p in points)
                {
                    writer.Write((int)Math.Round((p.X - Origin.X) * 100)); writer.Write((int)Math.Round((p.Y - Origin.Y) * 100)); writer.Write((int)Math.Round(p.Z * 100));
                    writer.Write((ushort)0); writer.Write((byte)0); writer.Write((byte)2); writer.Write((sbyte)0); writer.Write((byte)0); writer.Write((ushort)0);
                }
            }

            var import = ImportFactory.GetImportForFile(path);
            Assert.IsType<LAS_Import>(import);
            var results = await Import(import, path, afterScan: i => ((LAS_Import)i).Projection.CoordinateSystemType = GenericCoordinateSystemTypes.UTM);

            var read = results.PointLayers.Single().Points.SelectMany(p => p).ToList();
            Assert.Equal(points.Count, read.Count);
            Assert.Equal(points[3].Z, read.OrderBy(p => p.X).ElementAt(3).Z, 2);
        }
    }
}
