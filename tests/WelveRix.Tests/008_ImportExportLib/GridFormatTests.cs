using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommonLib.HelperCode;
using ImportExportLib;
using MapLib;
using Xunit;
using static WelveRix.Tests.ImportExportLibTests.ImportExportTestData;

namespace WelveRix.Tests.ImportExportLibTests
{
    /// <summary>Surfaces exported by the program's exports and read back by its imports.</summary>
    [Collection("ImportExport")]
    public class GridFormatTests
    {
        [Theory]
        [InlineData("ESRI ASCII", ".asc")]
        [InlineData("JSON grid", ".jsongrid")]
        [InlineData("Briroren earthworks", ".BrirorenEarthworksGrid")]
        [InlineData("Field Level II TMX", ".gps")]
        public async Task SurfaceRoundTrip(string format, string extension)
        {
            var path = TempFile("surface" + extension);
            var elevation = Plane();
            var design = Plane(SurfaceLayerTypesV2.Design, 0.5);
            var cutFill = Plane(SurfaceLayerTypesV2.CutFill, 0.5, flat: true);
            bool exported = format switch
            {
                "ESRI ASCII" => Export<ESRI_ASCII_Export>().Export(path, new[] { elevation }, utmZone: Zone, utmNS: NS),
                "JSON grid" => Export<JSONGrid_Export>().Export(path, new[] { elevation }, utmZone: Zone, utmNS: NS),
                "Briroren earthworks" => ((IExport)System.Activator.CreateInstance(typeof(BrirorenEarthworks_Import).Assembly.GetType("ImportExportLib.BrirorenEarthworks_Export"), true)).Export(path, new[] { elevation, design }, utmZone: Zone, utmNS: NS),
                _ => Export<FieldLevelII_QuareNo_TMX_Export>().Export(path, new[] { design, cutFill },
                    new[] { new PointLabel("MB", At(1, 1, PlaneZ(1, 1) + 0.5)) }, utmZone: Zone, utmNS: NS),
            };
            Assert.True(exported, format);

            var results = await ImportAsTheProgram(path);
            var surface = format is "Field Level II TMX" or "Briroren earthworks"
                ? results.Rasters.First(r => r.Raster.LayerType == SurfaceLayerTypesV2.Design).Raster
                : results.Rasters.Single().Raster;
            double expected = PlaneZ(11, 9) + (format is "ESRI ASCII" or "JSON grid" ? 0 : 0.5);
            Assert.Equal(expected, surface.GetElevation(new System.Windows.Point(Origin.X + 11, Origin.Y + 9)).Value, 2);
        }
    }
}
