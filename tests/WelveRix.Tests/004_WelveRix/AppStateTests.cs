using System;
using System.IO;
using System.Linq;
using CommonLib;
using CommonLib.HelperCode;
using WelveRix.Models;
using Xunit;

namespace WelveRix.Tests.WelveRix
{
    /// <summary>Settings, autosave state and the licence gates.</summary>
    public class AppStateTests
    {
        [Fact]
        public void SettingsAreSavedLoadedAndResetToDefaults()
        {
            var folder = Path.Combine(Path.GetTempPath(), "welverix-settings-" + Guid.NewGuid());
            try
            {
                var settings = LorvaLioSettings.Load(folder, "v2.xml", "v1.xml");
                settings.ZeroCutFillRange = 0.07;
                settings.NudgeIncrement = 0.02;
                settings.BeepOnCollectionLog = true;
                settings.Save(Path.Combine(folder, "v2.xml"));

                var loaded = LorvaLioSettings.Load(folder, "v2.xml", "v1.xml");
                Assert.Equal(0.07, loaded.ZeroCutFillRange);
                Assert.Equal(0.02, loaded.NudgeIncrement);
                Assert.True(loaded.BeepOnCollectionLog);

                var defaults = new LorvaLioSettings();
                loaded.ResetToDefaults();
                Assert.Equal(defaults.ZeroCutFillRange, loaded.ZeroCutFillRange);
                Assert.Equal(defaults.NudgeIncrement, loaded.NudgeIncrement);

                // no settings file yet: the defaults
                Assert.Equal(defaults.NudgeIncrement, LorvaLioSettings.Load(Path.Combine(folder, "new"), "v2.xml").NudgeIncrement);
                File.WriteAllText(Path.Combine(folder, "v2.xml"), "<not settings");
                Assert.Throws<MessageBoxException>(() => LorvaLioSettings.Load(folder, "v2.xml"));
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AutosaveStateRemembersTheOpenProjects()
        {
            var state = AutosaveState.Load();
            try
            {
                state.ProjectFilenames = new[] { "a.tci", "b.tci" };
                Assert.Equal(new[] { "a.tci", "b.tci" }, AutosaveState.Load().ProjectFilenames);
            }
            finally
            {
                state.Clear();
            }

            Assert.Empty(AutosaveState.Load().ProjectFilenames);
        }

        [Fact]
        public void WithoutALicenceTheGatesRefuse()
        {
            // ApplyUnlock finds no active licence (the licence server stand-in refuses) and sets these.
            Telemetry.SetApplication(SolroraSoftwareNames.WelveRix);
            var permissions = new Permissions();
            Assert.False(new UnlockDetailsSnapshot().IsActive(SolroraSoftwareNames.WelveRix));

            permissions.SetUnlicencedPermissions();

            Assert.True(permissions.IsDemo);
            Assert.NotEqual(Permission.Enabled, permissions.CanLoadProject);
            Assert.NotEqual(Permission.Enabled, permissions.CanOutputControlStrings);
            Assert.NotEqual(Permission.Enabled, permissions.CanImport3rdPartyData);
            Assert.NotEqual(Permission.Enabled, permissions.IsAsAppliedEnabled);
            // AppModel's gate at the cut step (== Forbidden) stops recording for an unlicensed user
            Assert.Equal(Permission.Forbidden, permissions.CanOutputControlStrings);
            // shown but refused, not hidden
            Assert.Equal(Permission.Disabled, permissions.CanLoadProject);
        }
    }
}
