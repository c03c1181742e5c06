using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using ImportExportLib.TCISaveFormat;
using MapLib;
using WelveRix.Models;
using WelveRix.Views.WizardPages;
using Xunit;
using static WelveRix.Tests.MapLib.MapLibTestData;

namespace WelveRix.Tests.WelveRix
{
    [Collection("ImportExport")]
    public class TerraceTests
    {
        [Fact]
        public void TerraceSetIsTracedAtItsSlopeShownSavedAndExported()
        {
            // As TerracesBlade does it: a set on a start line, terraces added at 15 and 30 m, the slope changed; each
            // change retraces. A 40 × 30-cell field of 2 m cells rising 0.5 % to the east and falling 0.2 % to the north.
            var surface = Raster(40, 30, 2, (x, y) => 100 + 0.005 * 2 * x + 0.002 * 2 * y);
            var project = new LorvaLioProjectVariablesV2(LorvaLioProjectVariablesV2_JustWhatsSerialised.CurrentVersionNumber) { UtmZone = 55, UtmNS = "S" };
            project.SurfaceRasterStoresHistory.Push(new ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast> { [SurfaceLayerTypesV2.Design] = surface });
            var terraces = new TerraceCollection();
            var line = new ObservableCollection<Point> { new Point(500004, 6000030), new Point(500076, 6000030) };
            var set = new TerraceSet("Terrace set 1", line) { HorizontalStartingSteps = true, SampleDistance = 5, InitialTerraceDirection = Handedness.CENTERED };
            set.RefreshPrevailingSlopeAndIsUphill(surface);
            terraces.TerraceSets.Add(set);
            terraces.SelectedSurfaceRasterStore = surface;
            set.TerraceDistanceFromA = 15;
            set.AddTerraceDistance();
            set.AddTerraceDistance();
            set.SlopePercent = 0.3;
            terraces.TraceTerraces();

            Assert.Equal(new[] { 15.0, 30.0 }, set.Terraces.Select(t => t.StartDistance));
            foreach (var terrace in set.Terraces)
            {
                var path = terrace.GetPath(set.IsUphill);
                Assert.True(path.Count > 8);
                Assert.Equal((ContourStopReason.ReachedEdge, ContourStopReason.ReachedEdge), (terrace.LeftStopReason, terrace.RightStopReason));
                for (var i = 1; i < path.Count; i++)
                {
                    var run = Math.Sqrt(Math.Pow(path[i].X - path[i - 1].X, 2) + Math.Pow(path[i].Y - path[i - 1].Y, 2));
                    Assert.InRange(run, 0.01, 5.0001);
                    Assert.Equal(-0.003 * run, path[i].Z - path[i - 1].Z, 6);
                    Assert.Equal(surface.GetElevation(path[i].X, path[i].Y).Value, path[i].Z, 5);
                }
            }
            Assert.Equal(2, new AnnotationShapes().CreateTerraceShapes(terraces).Count);

            // kept when the map closes, saved and re-opened; the export page offers them as linework
            project.TerraceCollection = (TerraceCollection)terraces.Clone();
            project.updateTerraceDrains();
            var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Terraces.tci");
            project.Save(file, "Created using tests");
            var reopened = LorvaLioProjectVariablesV2_JustWhatsSerialised.Load<LorvaLioProjectVariablesV2>(file);
            var reopenedSet = reopened.TerraceCollection.TerraceSets.Single();
            var exported = (System.Collections.Generic.List<LineworkPath>)WizardPageExport_Vellezo.GetLayers(reopened).Single(l => l.Name == "Terraces").Data;
            Assert.Equal(2, exported.Count);
            for (var i = 0; i < 2; i++)
            {
                var path = set.Terraces[i].GetPath(set.IsUphill);
                Assert.Equal(path.Select(p => (p.X, p.Y, p.Z)), reopenedSet.Terraces[i].GetPath(reopenedSet.IsUphill).Select(p => (p.X, p.Y, p.Z)));
                Assert.Equal(path.Select(p => (p.X, p.Y, p.Z)), exported[i].Path.Select(p => (p.X, p.Y, p.Z)));
            }
            Assert.Equal(2, reopened.Drains.Count(d => d.IsTerraceDrain));
        }
    }
}
