using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CommonLib.Comms;
using ImportExportLib.TCISaveFormat;
using NGettext;
using NGettext.Wpf;
using OxyPlot;
using WelveRix.Models;
using WelveRix.ViewModels;
using WelveRix.Views.Windows;
using Xunit;

namespace WelveRix.Tests.WelveRix
{
    [CollectionDefinition(nameof(ShellTests), DisableParallelization = true)]
    public class ShellTestsCollection { }

    /// <summary>The filter window's handle image, the language catalogue and the calibration offsets.
    /// The language and the GPS offsets are process-wide, so these run alone.</summary>
    [Collection(nameof(ShellTests))]
    public class ShellTests
    {
        [Fact]
        public void FilterWindowHandleImageShipsBesideTheProgram()
        {
            // FilterPoints_Vellezo.addAbEditLine reads it beside its own assembly
            var file = Path.Combine(Path.GetDirectoryName(typeof(FilterPoints_Vellezo).Assembly.Location), "Images", "verticalBar.png");
            Assert.True(new OxyImage(File.ReadAllBytes(file)).Height > 0);
        }

        [Fact]
        public void ChoosingGermanTurnsTheMainAndSettingsWindowsTextsIntoItAndBack()
        {
            // App.OnStartup's localizer, then Settings -> language as the settings window sets it
            var cultures = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture, CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture);
            App.SetUpTranslation();
            try
            {
                var settings = new LorvaLioSettings();
                settings.Language = "de-DE";
                Assert.Equal("Öffnen", new GettextExtension("Open").ProvideValue(null));
                var root = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(root, "WelveRix.sln")))
                    root = Path.GetDirectoryName(root);
                var texts = new[] { "MainWindow.xaml", "Views/Windows/SettingsPage_Vellezo.xaml" }
                    .SelectMany(f => Regex.Matches(File.ReadAllText(Path.Combine(root, "004_WelveRix/src", f)), @"\{wpf:Gettext '?(.*?)'?\}"))
                    .Select(m => m.Groups[1].Value.Replace(@"\'", "'")).ToList();
                Assert.True(texts.Count > 70);
                Assert.All(texts, t => Assert.Contains(t, ((Catalog)Translation.Localizer.Catalog).Translations.Keys));

                settings.Language = "en-US";
                Assert.Equal("Open", new GettextExtension("Open").ProvideValue(null));
            }
            finally
            {
                Translation.Localizer = null;
                (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture, CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture) = cultures;
            }
        }

        [Fact]
        public void CalibrationOffsetsAreSavedWithTheProjectAndReadBack()
        {
            // Settings -> calibration -> Apply, the project saved, then opened again (as at a restart)
            var project = new LorvaLioProjectVariablesV2(LorvaLioProjectVariablesV2_JustWhatsSerialised.CurrentVersionNumber) { UtmZone = 55, UtmNS = "S" };
            try
            {
                new LorvaLioSettingsViewModel { XOffset = 0.12, YOffset = -0.3, ZOffset = 0.05 }.ApplyCalibration(project);
                Assert.Equal((0.12, -0.3, 0.05), (GPSManager.Config.XOffset, GPSManager.Config.YOffset, GPSManager.Config.ZOffset));
                var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Field.tci");
                project.Save(file, "Created using tests");

                var opened = LorvaLioProjectVariablesV2_JustWhatsSerialised.Load<LorvaLioProjectVariablesV2_JustWhatsSerialised>(file);
                var page = new LorvaLioSettingsViewModel();
                page.ReadCalibration(opened);
                Assert.Equal((0.12, -0.3, 0.05), (page.XOffset, page.YOffset, page.ZOffset));

                // a project whose zero was never set keeps it unset when the height offset stays 0
                var fresh = new LorvaLioProjectVariablesV2(LorvaLioProjectVariablesV2_JustWhatsSerialised.CurrentVersionNumber);
                new LorvaLioSettingsViewModel { XOffset = 1 }.ApplyCalibration(fresh);
                Assert.False(fresh.IsZeroSet);
            }
            finally
            {
                (GPSManager.Config.XOffset, GPSManager.Config.YOffset, GPSManager.Config.ZOffset) = (0, 0, 0);
            }
        }
    }
}
