using System.Collections.Generic;
using System.IO;
using MapLib;
using VelroRa.HelperCode;
using VelroRa.HelperCode.FileComponents;
using Xunit;
using static WelveRix.Tests.MapLib.MapLibTestData;

namespace WelveRix.Tests.MapLib
{
    public class PctiFileTests
    {
        /// <summary>Writes the layers as a project file does (offsets running on through the layers).</summary>
        private static string writeProject(string folder, params RasterStoreFast[] layers)
        {
            var layerInfos = new List<PctiLayerInfo>();
            var position = 0;
            foreach (var layer in layers)
            {
                var info = PctiWrite.GetPctiLayerInfoFromRasterStore(layer, layer.RasterName, new List<string> { layer.RasterName }, "Meters",
                    DataDerivativeTypes.Documented, PctiWrite.PctiGetSeason("2024"), null, "");
                info.BitmaskStartByteOffset = position;
                position += 4 * PctiRead.GetArrayLength(layer.ColumnCount * layer.RowCount, 32);
                info.DataStartByteOffset = position;
                position += layer.Grid.CalcNonNullCount(layer.NullValue) * PctiDataTypesByteSizes.Sizes[info.DataType];
                layerInfos.Add(info);
            }
            var file = Path.Combine(folder, "project.tci");
            PctiWrite.Create(file, "Grower", "Farm", "Field", "", "", null, "<Project/>", layerInfos, new List<RasterStoreFast>(layers), PctiCompressionMethods.InlineGzipper);
            return file;
        }

        [Fact]
        public void ProjectLayersReadBackAsWritten()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var elevation = Raster(6, 4, 2, (x, y) => x == 0 && y == 0 ? Null : 100 + x * 0.25 - y * 0.5);
            elevation.RasterName = "Elevation Surface";
            var design = Raster(6, 4, 2, (x, y) => y == 3 ? Null : 101.5);
            design.RasterName = "Design Surface";

            var file = writeProject(folder, elevation, design);

            var preview = PctiRead.ReadPctiDocumentPreview(file);
            var info = PctiRead.ReadPctiDocumentInfoSection(file, out var error, PctiHelpers.DocumentLoadCompressionMethod);
            Assert.Equal("", error);
            Assert.Equal("Field", info.Field);
            Assert.Equal(2, info.DataLayers.Count);
            for (var i = 0; i < 2; i++)
            {
                var original = i == 0 ? elevation : design;
                var read = PctiRead.GetRasterStoreFromPcti(file, i, preview.CompressionMethod, out error);
                Assert.Equal("", error);
                Assert.Equal(original.Envelope, read.Envelope);
                Assert.Equal(55, read.UTMZone);
                Assert.Equal("S", read.UTMNS);
                for (var x = 0; x < 6; x++)
                {
                    for (var y = 0; y < 4; y++)
                    {
                        if (original.Grid[x, y] == Null)
                            Assert.Equal(read.NullValue, read.Grid[x, y]);
                        else
                            Assert.Equal(original.Grid[x, y], read.Grid[x, y], 5);
                    }
                }
            }
        }

        [Fact]
        public void FileCreatedInFolderIsSavedUnderTheReturnedName()
        {
            var folder = Directory.CreateTempSubdirectory();
            var layer = Raster(3, 3, 1, (x, y) => x + y);
            var info = PctiWrite.GetPctiLayerInfoFromRasterStore(layer, "Depth 0.5", new List<string>(), "Meters",
                DataDerivativeTypes.Documented, PctiWrite.PctiGetSeason("2024"), null, "");

            var name = PctiWrite.Create(folder, "Grower", "Farm", "Field", "", "", null, "", new List<PctiLayerInfo> { info },
                new List<RasterStoreFast> { layer }, PctiCompressionMethods.InlineGzipper);

            Assert.True(File.Exists(Path.Combine(folder.FullName, name + ".pcti")));
        }

        [Fact]
        public void CorruptFileIsRefused()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var file = writeProject(folder, Raster(3, 3, 1, (x, y) => x + y));
            var bytes = File.ReadAllBytes(file);
            bytes[bytes.Length - 40] ^= 0xFF;
            File.WriteAllBytes(file, bytes);

            var raster = PctiRead.GetRasterStoreFromPcti(file, 0, PctiCompressionMethods.GZipStream, out var error);

            Assert.Null(raster);
            Assert.Contains("corrupted", error);
        }
    }
}
