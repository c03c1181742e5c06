using System;
using System.IO;
using CommonWindows;
using Xunit;

namespace WelveRix.Tests.CommonWindows
{
    [Collection("WebSite")]
    public class ExceptionWindowTests
    {
        [Fact]
        public void ReportTakesTheNewerProjectTheSettingsAndTheLogsThenTheLetter()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ErrorReport_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string write(string name, long length)
                {
                    var path = Path.Combine(folder, name);
                    using (var file = File.Create(path))
                        file.SetLength(length);
                    return path;
                }
                var project = write("Field.tci", 10);
                var autoSave = write("Field.tci.backup", 10);
                File.SetLastWriteTimeUtc(project, DateTime.UtcNow.AddHours(-1));
                var settings = write("settings.json", 5);
                var log = write("App UnhandledException.log", 20);
                var huge = write("huge.log", 500L * 1024 * 1024);

                ExceptionWindow.ErrorLogPath = folder;
                ExceptionWindow.ProjectFilename = project;
                ExceptionWindow.ProjectFilenameAutoSave = autoSave;
                ExceptionWindow.SettingFile = settings;
                ExceptionWindow.CacheFileName = Path.Combine(folder, "no-cache.json");
                ExceptionWindow.ReportZipFileName = null;

                var files = ExceptionWindow.GetFilesForUpload();

                Assert.Equal(new[] { autoSave, settings, log, Path.Combine(folder, ExceptionWindow.LAST_LETTER_FILE_NAME) }, files);
                var letter = File.ReadAllText(files[3]);
                Assert.Contains("Added Field.tci.backup (10b)", letter);
                Assert.Contains("Failed to add huge.log", letter);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
