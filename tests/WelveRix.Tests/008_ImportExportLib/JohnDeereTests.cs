using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ImportExportLib;
using ImportExportLib.JDAdaptHelpers.jdCalls;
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
            Assert.Contains(results.Markers, m => Math.Abs(m.Position.X - (Origin.X + 5)) < 0.05 && Math.Abs(m.Position.Y - (Origin.Y + 7)) < 0.05);
            var path = results.PointLayers.Single(l => l.LineType == ImportPointsType.Drain).Points.Single();
            Assert.InRange(path.Min(p => Math.Abs(p.X - (Origin.X + 9)) + Math.Abs(p.Y - (Origin.Y + 7))), 0, 0.05);
        }

        [Fact]
        public void CurvesUploadedToTheOperationsCenterArriveInItsFolder()
        {
            CallingAppsSettings.ServiceFolder = Path.GetDirectoryName(TempFile("service"));
            var organization = Path.Combine(CallingAppsSettings.ServiceFolder, "organizations", "4711");
            Directory.CreateDirectory(organization);
            File.WriteAllText(Path.Combine(organization, "item.json"), "{\"Name\":\"Dalby Farms\"}");

            var api = new JdApiCalls();
            Assert.Throws<System.Net.Http.HttpRequestException>(() => api.GetOrgs());
            var redirect = api.getRedirectUrl().Result;
            api.callback(Uri.UnescapeDataString(redirect.Substring(redirect.IndexOf("code=") + 5))).Wait();
            var org = api.GetOrgs().Single();

            var export = (UploadToJD_Curve_Export)Export<UploadToJD_Curve_Export>();
            export.Client = "Client"; export.Farm = "Farm"; export.Field = "Field"; export.Profile = "Profile"; export.SystemType = SystemType.GS4;
            export.CurveType = CurveTypes.CurvedTrackLine;
            export.ExportToTempFolder(guidanceLines: new[] { new LineworkPath(Survey(), "Row 1") }, utmZone: Zone, utmNS: NS);
            var zip = TempFile("Curves.zip");
            using (var archive = new Ionic.Zip.ZipFile())
            {
                archive.AddDirectory(CommonLib.HelperCode.GlobalProperties.CurverUploadTempFolder);
                archive.Save(zip);
            }

            api.PushFile(org.Links.Single(l => l.Rel == "uploadFile").Uri, zip);
            Assert.True(File.Exists(Path.Combine(organization, "files", "Curves.zip")));
        }
    }
}
