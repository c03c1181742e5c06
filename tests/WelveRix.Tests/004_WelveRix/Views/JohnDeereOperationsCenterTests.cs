using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommonLib.HelperCode;
using ImportExportLib;
using ImportExportLib.JDAdaptHelpers.jdCalls;
using ImportExportLib.JDApiHelper;
using JdEicHelpers;
using JohnDeereInterface.Jd.JdStructures;
using MapLib;
using Newtonsoft.Json;
using TrackMap3D;
using WelveRix.Models;
using WelveRix.Singleton;
using WelveRix.Views.Windows;
using WelveRix.Views.WizardPages;
using Xunit;
using static WelveRix.Tests.ImportExportLibTests.ImportExportTestData;
using static WelveRix.Tests.ImportExportLibTests.JohnDeereTests;

namespace WelveRix.Tests.WelveRix.Views
{
    /// <summary>The export page's uploads and the John Deere window's overlays, against the stand-in service.</summary>
    [Collection("ImportExport")]
    public class JohnDeereOperationsCenterTests
    {

        /// <summary>The first file the folder gets, once the upload that writes it has finished.</summary>
        private static string uploaded(string folder, string pattern, BusyStatus busy)
        {
            var file = WaitFor(() => Directory.Exists(folder) ? Directory.GetFiles(folder, pattern).FirstOrDefault() : null);
            WaitFor(() => busy.ShowBusyIndicator ? null : file);
            return file;
        }

        [Fact]
        public async Task BoundariesGoToTheOrganisationPickedWithOkAndNowhereAfterCancel()
        {
            // The export page's Export, the John Deere window closed with OK, then with Cancel
            var (api, folder, orgs) = SignedInService();
            var project = new LorvaLioProjectVariablesV2 { UtmZone = Zone, UtmNS = NS };
            project.Boundaries = new ObservableCollection<BoundaryLine> { new BoundaryLine { Name = "Boundary", Points = new ObservableCollection<XYZPoint> { At(0, 0, 0), At(40, 0, 0), At(40, 20, 0), At(0, 20, 0), At(0, 0, 0) } } };
            var app = new AppModel { ProjectVariables = project };
            var export = (UploadToJD_Boundary_Export)Export<UploadToJD_Boundary_Export>();
            (export.Client, export.Farm, export.Profile) = ("Client", "Farm", "North block");
            bool? answer = true;
            CommunicationsHub.OnShowUploadJdWindowHandler window = (type, page, rasters) =>
            {
                if (answer == true) // OK hands the session and the organisation picked back, as JdTaskWindow's OK does
                    foreach (var (name, value) in new (string, object)[] { (nameof(JdTaskWindow.LastApi), api), (nameof(JdTaskWindow.LastData), new MyJdTaskData { SelectedPartnerOrg = orgs[1] }) })
                        typeof(JdTaskWindow).GetProperty(name).SetValue(null, value);
                return answer;
            };
            CommunicationsHub.ShowUploadJdWindowRequested += window;
            try
            {
                Assert.True(await WizardPageExport_Vellezo.Export(app, export, WizardPageExport_Vellezo.GetLayers(project).ToList(), null));
                var files = Path.Combine(folder, "organizations", "2", "files");
                var zip = uploaded(files, "*.zip", app.BusyIndicationStatus);
                Assert.Equal("North block.zip", Path.GetFileName(zip));
                var unzipped = Path.GetDirectoryName(TempFile("unzipped"));
                using (var archive = Ionic.Zip.ZipFile.Read(zip))
                    archive.ExtractAll(unzipped);
                var corners = DotSpatial.Data.Shapefile.OpenFile(Path.Combine(unzipped, "North block.shp")).Extent;
                Assert.Equal(ToLatLon(0, 0).Y, corners.MinY, 4);
                Assert.Equal(ToLatLon(40, 20).X, corners.MaxX, 4);

                (answer, export.Profile) = (false, "Second block");
                Assert.False(await WizardPageExport_Vellezo.Export(app, export, WizardPageExport_Vellezo.GetLayers(project).ToList(), null));
                Assert.Equal(new[] { zip }, Directory.GetFiles(files));
            }
            finally
            {
                CommunicationsHub.ShowUploadJdWindowRequested -= window;
            }
        }

        [Fact]
        public void CurvesArriveAsAZippedCardInTheChosenOrganisation()
        {
            var (api, folder, orgs) = SignedInService();
            var export = (UploadToJD_Curve_Export)Export<UploadToJD_Curve_Export>();
            export.Client = "Client"; export.Farm = "Farm"; export.Field = "Field"; export.Profile = "Profile"; export.SystemType = SystemType.GS4;
            export.CurveType = CurveTypes.CurvedTrackLine;
            export.JDApi = api; export.SelectedOrg = orgs[0];
            export.ExportToTempFolder(guidanceLines: new[] { new LineworkPath(Survey(), "Row 1") }, utmZone: Zone, utmNS: NS);
            var busy = new BusyStatus();
            WizardPageExport_Vellezo.UploadToJd(export, new MyJdTaskData { SelectedPartnerOrg = orgs[0] }, busy, null, null);

            var zip = uploaded(Path.Combine(folder, "organizations", "1", "files"), "Curves_*.zip", busy);
            var card = Path.GetDirectoryName(TempFile("card"));
            using (var archive = Ionic.Zip.ZipFile.Read(zip))
                archive.ExtractAll(card);
            var results = Import(ImportFactory.GetImportForFile(Path.Combine(card, "RCD")), Path.Combine(card, "RCD")).Result;
            var path = results.PointLayers.Single(l => l.LineType == ImportPointsType.Drain).Points.Single();
            Assert.InRange(path.Min(p => Math.Abs(p.X - (Origin.X + 9)) + Math.Abs(p.Y - (Origin.Y + 7))), 0, 0.05);
        }

        [Fact]
        public void PrescriptionArrivesAsALayerOfTheChosenField()
        {
            var (api, folder, orgs) = SignedInService();
            var data = Choose(api, orgs[1]);
            var raster = Plane(SurfaceLayerTypesV2.CutFill);
            var export = (UploadToJD_Shapefile_Prescription_Export)Export<UploadToJD_Shapefile_Prescription_Export>();
            export.ColumnHeading = "Cut";
            export.Zones = Shapefile_Prescription_Export.CreateZones(raster, new List<double> { 100.3 });
            export.JDApi = api; export.JdFieldInfo = data.SelectedField.JdFieldInfo;
            export.ExportToTempFolder(new[] { raster }, utmZone: Zone, utmNS: NS);
            var busy = new BusyStatus();
            WizardPageExport_Vellezo.UploadToJd(export, data, busy, "North Rx", new[] { raster });

            var layers = Path.Combine(folder, "organizations", "2", "fields", "1", "mapLayerSummaries");
            var layer = WaitFor(() => Directory.Exists(layers) ? Directory.GetFiles(layers, "North Rx.zip", SearchOption.AllDirectories).FirstOrDefault() : null);
            var item = JsonConvert.DeserializeObject<JdMapLayerItem>(File.ReadAllText(Path.Combine(Path.GetDirectoryName(layer), "item.json")));
            Assert.Equal(ToLatLon(0, 0).Y, item.extent.minimumLatitude, 4);
            Assert.Equal(ToLatLon(40, 20).X, item.extent.maximumLongitude, 4);
        }

        [Fact]
        public void ChosenUploadedLayersBecomeOverlaysWithTheirExtents()
        {
            var (api, folder, orgs) = SignedInService();
            var data = Choose(api, orgs[0]);
            var (sw, ne) = (ToLatLon(0, 0), ToLatLon(40, 20));
            var layer = new JdMapLayerItem
            {
                title = "Cut/fill",
                extent = new JdMapExtentItem { minimumLatitude = sw.Y, minimumLongitude = sw.X, maximumLatitude = ne.Y, maximumLongitude = ne.X },
                resource = new JdMapLayerItem.LayerResource { mimeType = "image/png", metadata = new List<JdMapLayerItem.LayerResource.Metadata> { new JdMapLayerItem.LayerResource.Metadata { value = "cutfill.png" } },
                    rawDataBase64 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==" }
            };
            api.Resources.UploadLayers(data.SelectedField.JdFieldInfo.Links.Single(l => l.Rel == "mapLayerSummaries").Uri,
                new JdMapLayerSummaryItem { mapLayers = new List<JdMapLayerItem> { layer } }, "test");

            JDApiHelper.FetchTasksOfSelectedField(api, data, new BusyStatus(), MyJdTaskWindowTypes.ReadImage);
            var chosen = WaitFor(() => data.LayerImageItems);
            Assert.Equal("Cut/fill", chosen.Single().Name);
            var overlays = new List<OverlayImage>();
            if (!OperatingSystem.IsWindows())
            {
                // WPF decodes the downloaded image with a Windows library: here the download stops there
                Assert.Throws<DllNotFoundException>(() => JdTaskWindow.AddOverlays(api, chosen, overlays));
                return;
            }
            JdTaskWindow.AddOverlays(api, chosen, overlays);

            var extent = overlays.Single().Image.Extent;
            Assert.InRange(Math.Abs(extent.Left - Origin.X) + Math.Abs(extent.Top - Origin.Y), 0, 1);
            Assert.InRange(Math.Abs(extent.Right - Origin.X - 40) + Math.Abs(extent.Bottom - Origin.Y - 20), 0, 1);
        }
    }
}
