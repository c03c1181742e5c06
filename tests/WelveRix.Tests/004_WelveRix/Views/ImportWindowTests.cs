using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ImportExportLib;
using WelveRix.Models;
using WelveRix.Views.Windows;
using WelveRix.Views.Windows.ImportSubcontrols;
using Xunit;
using static WelveRix.Tests.ImportExportLibTests.ImportExportTestData;

namespace WelveRix.Tests.WelveRix.Views
{
    /// <summary>The import window's steps: the format chosen in the project, its panel filled as its handlers and bindings do, the file chosen, Import.</summary>
    [Collection("ImportExport")]
    public class ImportWindowTests
    {
        /// <summary>A grid comes into a 56 S project with its zone and no message, and into a project without a zone with the zone of its panel.</summary>
        [Theory]
        [InlineData("surface.asc")]
        [InlineData("surface.grd")]
        [InlineData("surface.xyz")]
        public async Task GridTakesTheProjectsZoneOrTheZoneOfItsPanel(string name)
        {
            var path = TempFile(name);
            var nodes = from y in new[] { 0, 2, 4 } from x in new[] { 0, 2, 4 } select (x, y, z: PlaneZ(x, y));
            if (name.EndsWith(".asc"))
                Assert.True(Export<ESRI_ASCII_Export>().Export(path, new[] { Plane() }, utmZone: Zone, utmNS: NS));
            else if (name.EndsWith(".grd")) // Surfer 6 text grid: rows from the south
                File.WriteAllText(path, FormattableString.Invariant($"DSAA\n3 3\n{Origin.X} {Origin.X + 4}\n{Origin.Y} {Origin.Y + 4}\n100 101\n")
                    + string.Join("\n", nodes.Chunk(3).Select(row => string.Join(" ", row.Select(n => FormattableString.Invariant($"{n.z}"))))));
            else
                File.WriteAllText(path, string.Join("\n", nodes.Select(n => FormattableString.Invariant($"{Origin.X + n.x} {Origin.Y + n.y} {n.z}"))));
            var import = ImportFactory.GetImportForFile(path);

            foreach (var project in new[] { new LorvaLioProjectVariablesV2 { UtmZone = Zone, UtmNS = NS }, new LorvaLioProjectVariablesV2() })
            {
                ImportWindow_FilePicker_Vellezo.FormatChosen(import, project);
                bool hasZone = project.UtmZone > 0;
                Assert.Equal(hasZone, import.UtmManager.IsUTMZoneSet()); // the ESRI panel takes a zone only where the project has none
                if (!hasZone && import is XyzGrid_Import)
                    PickProjection(import, Zone);
                else if (!hasZone) // the ESRI and Surfer panels write the zone typed into the import's manager
                    import.UtmManager.SetUtmZone(Zone, NS);
                var message = await ((ICanScan)import).Scan(path);
                if (hasZone)
                    Assert.True(string.IsNullOrEmpty(message), message);

                var results = await import.Import(path);
                Assert.True(results.ErrorMessage == null, results.ErrorMessage);
                var surface = results.Rasters.Single().Raster;
                Assert.Equal((Zone, NS), (surface.UTMZone, surface.UTMNS));
                Assert.Equal(PlaneZ(3, 3), ValueAt(surface, 3, 3).Value, 1);
            }
        }

        /// <summary>The panel's Meters and Feet set the unit a Multiplane file's offsets are read in.</summary>
        [Theory]
        [InlineData(false, 100)]
        [InlineData(true, 30.48)]
        public async Task MultiplaneOffsetsAreReadInTheUnitChosenInThePanel(bool feet, double metres)
        {
            var path = TempFile("plane.txt");
            File.WriteAllText(path, "1,0,0,0,MB,-27:30:00 / 151:54:00,100\n2,100,0,0,I\n");
            var import = ImportFactory.GetImportForFile(path);

            var results = await Import(import, path, afterScan: i => Multiplane_Import_Options_Vellezo.SetLengthType((Multiplane_Import)i, feet));
            var bench = results.Markers.Single().Position;
            var point = results.PointLayers.Single().Points.Single().Single();
            Assert.Equal(metres, Math.Sqrt(Math.Pow(point.X - bench.X, 2) + Math.Pow(point.Y - bench.Y, 2)), 1);
        }
    }
}
