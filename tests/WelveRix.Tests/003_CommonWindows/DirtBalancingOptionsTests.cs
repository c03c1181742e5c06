using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using Xunit;

namespace WelveRix.Tests.CommonWindows
{
    public class DirtBalancingOptionsTests
    {
        [Fact]
        public void ModesExcludeEachOther()
        {
            var options = new DirtBalancingOptions(DirtBalancing.CutsOnly);
            Assert.True(options.IsCutsOnly);

            options.IsImporting = true;
            Assert.False(options.IsCutsOnly);
            Assert.True(options.IsVolumetric);

            options.IsExporting = true;
            Assert.False(options.IsImporting);

            options.IsVerticallyShifted = true;
            Assert.False(options.IsImportingOrExporting);
            Assert.False(options.IsCompactionRatioSelected);
            options.VerticalShiftMeters = 0.25;
            Assert.Equal(0.25, options.VerticalShiftMetersEffective);
            Assert.Null(options.CompactionRatioEffective);

            options.IsCompactionRatioSelected = true;
            Assert.False(options.IsVerticallyShifted);
            Assert.Null(options.VerticalShiftMetersEffective);
        }

        [Fact]
        public void ImportVolumeIsCompactedByTheRatioUnlessGivenCompacted()
        {
            var options = new DirtBalancingOptions { CompactionRatio = 1.25 };
            options.ImportExportCubicMetersEffective = 100;
            Assert.True(options.IsImporting);
            Assert.Equal(100, options.ImportCubicMeters);
            Assert.Equal(80, options.ImportExportCubicMetersEffective.Value, 9);

            options.ImportExportCompacted = true;
            options.ImportExportCubicMetersEffective = -40;
            Assert.True(options.IsExporting);
            Assert.False(options.IsImporting);
            Assert.Equal(50, options.ExportCubicMeters, 9);
            Assert.Equal(-50, options.ImportExportCubicMetersEffective.Value, 9);

            options.CompactionRatio = 0;
            Assert.Equal(0.01, options.CompactionRatio);
        }
    }
}
