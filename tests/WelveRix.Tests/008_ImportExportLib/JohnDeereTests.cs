using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ImportExportLib;
using CommonLib.HelperCode;
using ImportExportLib.JDAdaptHelpers.jdCalls;
using ImportExportLib.JDApiHelper;
using JohnDeereInterface.Jd.JdStructures;
using JohnDeereInterface.JdStructures;
using Newtonsoft.Json;
using JdEicHelpers;
using JohnDeereInterface;
using MapLib;
using Xunit;
using static WelveRix.Tests.ImportExportLibTests.ImportExportTestData;

namespace WelveRix.Tests.ImportExportLibTests
{
    /// <summary>John Deere display cards (RCD) and the Operations Center (its local stand-in).</summary>
    [Collection("ImportExport")]
    public class JohnDeereTests
    {
        [Theory]
        [InlineData(CurveTypes.CurvedTrackLine)]
        [InlineData(CurveTypes.ABCurve)]
        [InlineData(CurveTypes.SplitTrackSet)]
        public async Task GuidanceWrittenToACardIsReadBack(CurveTypes curveType)
        {
            var folder = Path.GetDirectoryName(TempFile("card"));
            var line = new LineworkPath(Survey(), "Row 1");
            var export = (RCD_Curve_Export)Export<RCD_Curve_Export>();
            export.ExportCurves(folder, SystemType.GS4, "Client", "Farm", "Field", "Profile", new[] { line }, new[] { new PointLabel("Flag", At(5, 7, 0)) },
                new[] { curveType }, Zone, NS, curveType);

            var import = (RCD_Import)ImportFactory.GetImportForFile(Path.Combine(folder, "RCD"));
            var results = await Import(import, Path.Combine(folder, "RCD"));

            Assert.Equal(2, import.Aliases.Length); // the flags and the guidance
            Assert.Contains(results.Markers, m => Math.Abs(m.Position.X - (Origin.X + 5)) < 0.05 && Math.Abs(m.Position.Y - (Origin.Y + 7)) < 0.05 && m.Position.Z == 0);
            var path = results.PointLayers.Single(l => l.LineType == ImportPointsType.Drain).Points.Single();
            Assert.InRange(path.Min(p => Math.Abs(p.X - (Origin.X + 9)) + Math.Abs(p.Y - (Origin.Y + 7))), 0, 0.05);
        }

        /// <summary>A signed-in stand-in service whose folder holds two organisations, each with one field.</summary>
        internal static (JdApiCalls api, string folder, List<JdOrganizationItem> orgs) SignedInService()
        {
            CallingAppsSettings.ServiceFolder = Path.GetDirectoryName(TempFile("service"));
            GlobalProperties.TempPath = Path.GetDirectoryName(TempFile("temp"));
            MessageBoxHelper.IsInTest = true;
            foreach (var (id, name) in new[] { ("1", "Dalby Farms"), ("2", "Jondaryan Farms") })
            {
                var field = Path.Combine(CallingAppsSettings.ServiceFolder, "organizations", id, "fields", "1");
                Directory.CreateDirectory(field);
                File.WriteAllText(Path.Combine(field, "..", "..", "item.json"), JsonConvert.SerializeObject(new JdOrganizationItem { Name = name }));
                File.WriteAllText(Path.Combine(field, "item.json"), JsonConvert.SerializeObject(new JdFieldItem { Name = "North",
                    Clients = new JdClientList { Clients = new List<JdNamedItem> { new JdNamedItem { Name = "Client" } } },
                    Farms = new JdFarmList { Farms = new List<JdNamedItem> { new JdNamedItem { Name = "Farm" } } } }));
            }
            var api = new JdApiCalls();
            var redirect = api.getRedirectUrl().Result;
            api.callback(Uri.UnescapeDataString(redirect.Substring(redirect.IndexOf("code=") + 5))).Wait();
            return (api, CallingAppsSettings.ServiceFolder, api.GetOrgs());
        }

        /// <summary>The organisation and its field chosen as the John Deere window chooses them.</summary>
        internal static MyJdTaskData Choose(JdApiCalls api, JdOrganizationItem org)
        {
            var data = new MyJdTaskData { SelectedPartnerOrg = org };
            JDApiHelper.GetFieldsOfSelectedPartnerOrg(api, data, new BusyStatus(), MyJdTaskWindowTypes.UploadShapefilePrescription);
            data.SelectedField = WaitFor(() => data.Fields?.FirstOrDefault(f => f.JdFieldInfo.Links != null));
            return data;
        }

        internal static T WaitFor<T>(Func<T> value) where T : class
        {
            for (var until = DateTime.Now.AddSeconds(30); DateTime.Now < until; Thread.Sleep(50))
                if (value() is T found)
                    return found;
            throw new TimeoutException();
        }

        /// <summary>A boundary off the whole metre is zipped for the upload where it lies.</summary>
        [Fact]
        public void BoundaryForTheUploadKeepsItsFractionalCorners()
        {
            GlobalProperties.TempPath = Path.GetDirectoryName(TempFile("temp"));
            var export = (UploadToJD_Boundary_Export)Export<UploadToJD_Boundary_Export>();
            (export.Client, export.Farm, export.Profile) = ("Client", "Farm", "Block");
            export.ExportToTempFolder(lineworks: new[] { new LineworkPath(new List<XYZPoint> { At(0.9, 0.9, 0), At(40.9, 0.9, 0), At(40.9, 20.9, 0), At(0.9, 20.9, 0), At(0.9, 0.9, 0) }, "Boundary") },
                utmZone: Zone, utmNS: NS);

            var unzipped = Path.GetDirectoryName(TempFile("unzipped"));
            using (var archive = Ionic.Zip.ZipFile.Read(Path.Combine(GlobalProperties.ShapefileUploadTempFolder, "Block.zip")))
                archive.ExtractAll(unzipped);
            var extent = DotSpatial.Data.Shapefile.OpenFile(Path.Combine(unzipped, "Block.shp")).Extent;
            var corners = new[] { ToLatLon(0.9, 0.9), ToLatLon(40.9, 0.9), ToLatLon(40.9, 20.9), ToLatLon(0.9, 20.9) };
            Assert.Equal(corners.Min(c => c.X), extent.MinX, 6);
            Assert.Equal(corners.Min(c => c.Y), extent.MinY, 6);
        }

        [Fact]
        public async Task JdShapefileDownloadComesInInMetresWithoutErrors()
        {
            var (api, folder, orgs) = SignedInService();
            var shp = Path.Combine(Path.GetDirectoryName(TempFile("doc")), "doc", "Harvest.shp");
            var ll = ToLatLon(4, 6);
            Directory.CreateDirectory(Path.GetDirectoryName(shp));
            NetTopologySuite.IO.Esri.Shapefile.WriteAllFeatures(new[] { new NetTopologySuite.Features.Feature(new NetTopologySuite.Geometries.Point(ll.X, ll.Y),
                new NetTopologySuite.Features.AttributesTable { { "Elevation", 101.5 } }) }, shp);
            var operation = Path.Combine(folder, "organizations", "2", "fields", "1", "fieldOperations", "1");
            Directory.CreateDirectory(operation);
            File.WriteAllText(Path.Combine(operation, "item.json"), "{\"Name\":\"Harvest\",\"fieldOperationType\":\"harvest\"}");
            using (var zip = new Ionic.Zip.ZipFile())
            {
                zip.AddDirectory(Path.GetDirectoryName(shp), "doc");
                zip.Save(Path.Combine(operation, "shapefile.zip"));
            }

            var data = Choose(api, orgs[1]);
            JDApiHelper.FetchTasksOfSelectedField(api, data, new BusyStatus(), MyJdTaskWindowTypes.ReadShapefile);
            var import = new JD_Shapefile_Import { JDApi = api, JdFieldOperations = WaitFor(() => data.FieldOperations) };
            var results = await Import(import, JD_Shapefile_Import.NAME_FOR_JDOC_IMPORT);

            var point = results.PointLayers.Single().Points.Single().Single();
            Assert.Equal(101.5, point.Z, 3);
            Assert.InRange(Math.Abs(point.X - (Origin.X + 4)) + Math.Abs(point.Y - (Origin.Y + 6)), 0, 0.01);
        }

        [Fact]
        public async Task AdaptImportOfAJdDataFolderBringsEachLoggedOperation()
        {
            var folder = Path.Combine(Path.GetDirectoryName(TempFile("card")), "JD-Data");
            Directory.CreateDirectory(folder);
            foreach (var (name, z) in new[] { ("harvest", 101.25), ("seeding", 99.5) })
            {
                var a = ToLatLon(2, 3);
                var b = ToLatLon(30, 12);
                File.WriteAllText(Path.Combine(folder, name + ".csv"), $"Grower: Smith\nFarm: Dalby\nField: North\nOperation: {name}\nStart: 2026-03-01T08:00:00\n" +
                    $"End: 2026-03-01T10:30:00\nLongitude,Latitude,Elevation\n{a.X:R},{a.Y:R},{z:R}\n{b.X:R},{b.Y:R},{z + 1:R}\n");
            }

            var import = (ADAPT_Import)ImportFactory.GetImportForFile(Path.Combine(folder, "field.jd-data"));
            var results = await Import(import, folder);

            Assert.Equal(new[] { "harvest", "seeding" }, results.PointLayers.Select(l => l.Name.Split('_').Last().Split(' ')[0]).OrderBy(n => n));
            var seeding = results.PointLayers.Single(l => l.Name.Contains("seeding")).Points.SelectMany(p => p).OrderBy(p => p.X).ToList();
            Assert.Equal(new[] { 99.5, 100.5 }, seeding.Select(p => Math.Round(p.Z, 6)));
            Assert.InRange(Math.Abs(seeding[1].X - (Origin.X + 30)) + Math.Abs(seeding[1].Y - (Origin.Y + 12)), 0, 0.01);
        }
    }
}
