using System;
using System.Linq;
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
            Assert.Equal(125, options.ImportCubicMeters, 9);
            Assert.Equal(100, options.ImportExportCubicMetersEffective.Value, 9);
            options.ImportCubicMeters = 100;
            Assert.Equal(80, options.ImportExportCubicMetersEffective.Value, 9);

            options.ImportExportCompacted = true;
            options.ImportExportCubicMetersEffective = -40;
            Assert.True(options.IsExporting);
            Assert.False(options.IsImporting);
            Assert.Equal(40, options.ExportCubicMeters, 9);
            Assert.Equal(-40, options.ImportExportCubicMetersEffective.Value, 9);

            options.CompactionRatio = 0;
            Assert.Equal(0.01, options.CompactionRatio);
        }

        [Fact]
        public void CopiesKeepTheFloorShift()
        {
            var source = new DirtBalancingOptions(DirtBalancing.DepthOffset) { DepthOffset = -12 };

            var copy = new DirtBalancingOptions();
            source.CopyTo(copy);
            Assert.True(copy.IsDepthOffset);
            Assert.Equal(-12, copy.VerticalShiftMetersEffective);

            var values = new DirtBalancingOptions();
            source.CopyOnlyValuesTo(values);
            Assert.Equal(-12, values.DepthOffset);
        }

        [Fact]
        public void BalancingShiftsTheDesignToTheChosenRatio()
        {
            const double nul = -9999;
            var original = new double[4, 4];
            var design = new double[4, 4];
            for (int x = 0; x < 4; x++)
                for (int y = 0; y < 4; y++)
                {
                    original[x, y] = 10;
                    design[x, y] = x < 2 ? 10.5 : 10.1;
                }
            design[0, 0] = nul;

            var shifted = (double[,])design.Clone();
            new DirtBalancingOptions(DirtBalancing.VerticalShift) { VerticalShiftMeters = -0.1 }.BalanceGrid(original, ref shifted, nul, 2);
            Assert.Equal(10.4, shifted[1, 0], 9);
            Assert.Equal(nul, shifted[0, 0]);

            var balanced = (double[,])design.Clone();
            new DirtBalancingOptions(DirtBalancing.Both) { CompactionRatio = 1 }.BalanceGrid(original, ref balanced, nul, 2);
            var cutFill = balanced.Cast<double>().Zip(original.Cast<double>(), (d, o) => d == nul ? 0 : d - o).ToList();
            Assert.Equal(cutFill.Where(v => v > 0).Sum(), -cutFill.Where(v => v < 0).Sum(), 2);
            Assert.Equal(nul, balanced[0, 0]);

            var small = new double[2, 2];
            Assert.Throws<ArgumentException>(() => new DirtBalancingOptions().BalanceGrid(original, ref small, nul, 2));
            Assert.Throws<ArgumentOutOfRangeException>(() => new DirtBalancingOptions().BalanceGrid(original, ref balanced, nul, 0));
        }
    }
}
