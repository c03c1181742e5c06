using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CommonLib.HelperCode;
using CommonWindows;
using Ionic.Zip;
using Mapper.HelperCode;
using UnlockLib;
using WebSite;
using Xunit;

namespace WelveRix.Tests.WelveRix
{
    /// <summary>The main window's jobs on the company's web site, against its stand-in.</summary>
    [Collection("WebSite")]
    public class WebSiteTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "WebSite_" + Guid.NewGuid().ToString("N"));
        private readonly LocalWebSite site;

        public WebSiteTests()
        {
            site = new LocalWebSite(Path.Combine(root, "site"));
            WebHelpers.WebSiteRoot = site.Root;
        }

        public void Dispose()
        {
            site.Dispose();
            WebHelpers.WebSiteRoot = null;
            Directory.Delete(root, true);
        }

        [Fact]
        public async Task QuickStartGuideIsDownloadedIntoM()
        {
            var pdf = "%PDF-1.4\n%%EOF\n"u8.ToArray();
            File.WriteAllBytes(Path.Combine(site.Folder, "quick_start_v1.1.pdf"), pdf);
            // The program's "../m/" beside its own folder, as OpenManual passes it after the user says yes.
            var guide = Path.Combine(root, "app", "../m/" + "T3C2 UCC2 Quick Reference Guide V1.1.pdf");
            Directory.CreateDirectory(Path.Combine(root, "m"));

            await ManualHelper.downloadManual("https://solrora.example/manuals/quick_start_v1.1.pdf", guide, "quick reference", "solrora.example", new BusyStatus());

            Assert.Equal(pdf, File.ReadAllBytes(Path.Combine(root, "m", "T3C2 UCC2 Quick Reference Guide V1.1.pdf")));
        }

        [Fact]
        public async Task WhatsNewShowsTheChangelogOrFailsWhenTheSiteIsDown()
        {
            File.WriteAllText(Path.Combine(site.Folder, LocalWebSite.ChangelogFile), "1.2.3\n- Drains follow the design");

            Assert.Equal("1.2.3\n- Drains follow the design", await ChangelogUtil.Download(GlobalProperties.ApplicationName, new Version(1, 2, 3)));

            site.Dispose();
            await Assert.ThrowsAsync<HttpRequestException>(() => ChangelogUtil.Download(GlobalProperties.ApplicationName, "1.2.3"));
        }

        [Fact]
        public void SendLeavesTheReportZipOnTheSiteOrStopsWhenTheSiteIsDown()
        {
            var logs = Directory.CreateDirectory(Path.Combine(root, "logs")).FullName;
            File.WriteAllText(Path.Combine(logs, "Field.tci"), "project");
            File.WriteAllText(Path.Combine(logs, "settings.json"), "{}");
            File.WriteAllText(Path.Combine(logs, "App UnhandledException.log"), "log");
            ExceptionWindow.ErrorLogPath = logs;
            ExceptionWindow.ProjectFilename = Path.Combine(logs, "Field.tci");
            ExceptionWindow.ProjectFilenameAutoSave = null;
            ExceptionWindow.SettingFile = Path.Combine(logs, "settings.json");
            ExceptionWindow.CacheFileName = Path.Combine(logs, "no-cache.json");
            ExceptionWindow.ReportZipFileName = null;

            // The Send button's steps: the site check (before the fields), then the zip handed to the uploader
            Assert.True(ExceptionWindow.CanReachReportSite());
            var completed = new TaskCompletionSource<Exception>();
            ExceptionWindow.SendReport("A Farmer", "a@farm.example", "The drains are wrong", "", null, (s, e) => completed.SetResult(e.Error));
            Assert.True(completed.Task.Wait(TimeSpan.FromSeconds(20)));
            Assert.Null(completed.Task.Result);

            var kept = Directory.GetFiles(site.Folder, "ErrorReport_*.zip").Single();
            using (var zip = ZipFile.Read(kept))
                Assert.Equal(new[] { "App UnhandledException.log", "Field.tci", ExceptionWindow.LAST_LETTER_FILE_NAME, "settings.json" }, zip.EntryFileNames.OrderBy(n => n, StringComparer.Ordinal));
            var parameters = File.ReadAllLines(Path.ChangeExtension(kept, ".txt"));
            Assert.Contains("from=a@farm.example", parameters);
            Assert.Contains("reportType=User Report", parameters);

            site.Dispose();
            Assert.False(ExceptionWindow.CanReachReportSite());
        }
    }
}
