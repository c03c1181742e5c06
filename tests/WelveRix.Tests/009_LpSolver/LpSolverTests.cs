using System;
using System.Linq;
using System.Windows;
using LpSolver;
using OptimisationHelpers;
using Xunit;

namespace WelveRix.Tests.LpSolver
{
    public class LpSolverTests
    {
        private const double Tol = 1e-6;

        private static readonly double[,] Ground =
        {
            { 10.0, 10.1, 10.0 },
            { 10.3, 9.8, 10.2 },
            { 9.9, 10.4, 10.0 },
            { 10.1, 10.0, 9.7 }
        };

        private static Field MakeField()
        {
            var field = Field.MakeFlatField(4, 3, 0, 10, 10, -9999);
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 3; c++)
                    field[r, c] = Ground[r, c];
            return field;
        }

        private static DesignLimits MakeLimits(double cutFillHi, double dirSlopeLoPerCent)
        {
            var limits = new DesignLimits(10, 10, 1.2, null, null, null, null);
            limits.RegionLims.Add(new RegionLimits(10, 10, false, dirSlopeLoPerCent, 1.5, -0.5, 0.5, cutFillHi, cutFillHi));
            return limits;
        }

        [Fact]
        public void OptimiseKeepsSlopeAndCutFillLimitsAndBalances()
        {
            var limits = MakeLimits(0.5, 0.5);

            var cutFill = new lpsolver().Optimise(MakeField(), ref limits, out bool optimal, null);

            Assert.True(optimal);
            double cut = 0, fill = 0;
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 3; c++)
                {
                    Assert.InRange(cutFill[r, c], -0.5 - Tol, 0.5 + Tol);
                    cut -= Math.Min(cutFill[r, c], 0);
                    fill += Math.Max(cutFill[r, c], 0);
                    double design = Ground[r, c] + cutFill[r, c];
                    if (r > 0)
                        Assert.InRange(design - Ground[r - 1, c] - cutFill[r - 1, c], 0.05 - Tol, 0.15 + Tol);
                    if (c > 0)
                        Assert.InRange(design - Ground[r, c - 1] - cutFill[r, c - 1], -0.05 - Tol, 0.05 + Tol);
                }
            Assert.True(cut > 0.1);
            Assert.Equal(1.2 * fill, cut, 6);
        }

        [Fact]
        public void InfeasibleLimitsThrow()
        {
            var tooSteep = MakeLimits(0.01, 1.2);
            Assert.Throws<NoValidSolutionException>(() => new lpsolver().Optimise(MakeField(), ref tooSteep, out _, null));

            // a minimum elevation that needs more fill than the fill limit allows
            var overlapping = new DesignLimits(10, 10, 1.2, null, null, null, null);
            overlapping.RegionLims.Add(new RegionLimits(10, 10, false, null, null, null, null, null, 0.5, hLo: 11));
            var ex = Assert.Throws<ConstraintClashException>(() => new lpsolver().Optimise(MakeField(), ref overlapping, out _, null));
            Assert.Equal(ConstraintType.HeightLB | ConstraintType.MaxFill, ex.ConstraintTypes);
        }

        [Fact]
        public void CancelStopsTheRun()
        {
            var solver = new lpsolver();
            var limits = MakeLimits(0.5, 0.5);

            solver.Optimise(MakeField(), ref limits, out bool optimal, null, (progress, message) => { solver.Cancel(); return false; });

            Assert.False(optimal);
        }

        [Fact]
        public void BalanceDrainKeepsSlopesAndStartAndBalances()
        {
            double[] ground = { 10.0, 10.3, 9.8, 10.1, 9.5, 9.7 };
            var limits = new DrainBalanceLimits
            {
                PointsCount = 6, DrainLengthM = 50, MinSlopePerCent = 0.2, MaxSlopePerCent = 1, CutFillRatio = 1.2,
                MinStartElevationM = 10, MaxStartElevationM = 10
            };

            double[] edit = new lpsolver().BalanceDrain(ground, limits, out bool optimal, null);

            Assert.True(optimal);
            var design = ground.Zip(edit, (g, e) => g + e).ToArray();
            Assert.Equal(10, design[0], 6);
            for (int i = 1; i < design.Length; i++)
                Assert.InRange(design[i - 1] - design[i], 0.02 - Tol, 0.1 + Tol);
            Assert.Equal(1.2 * edit.Where(e => e > 0).Sum(), -edit.Where(e => e < 0).Sum(), 6);
        }

        [Theory]
        [InlineData(0.1, 1.0)]
        [InlineData(0.1, null)]
        [InlineData(null, 1.0)]
        public void OptimizeDrainKeepsDepthAndSlopes(double? minSlopePerCent, double? maxSlopePerCent)
        {
            var ground = new[] { new Point(0, 10.0), new Point(10, 10.2), new Point(25, 9.9), new Point(30, 10.1), new Point(45, 9.6) };
            var limits = new DrainOptimizerLimits { MinDepthM = 0.3, OptimumDepthM = 0.5, MinSlopePerCent = minSlopePerCent, MaxSlopePerCent = maxSlopePerCent };

            double[] edit = new lpsolver().OptimizeDrain(ground, limits, out bool optimal);

            Assert.True(optimal);
            var design = ground.Select((p, i) => new Point(p.X, p.Y + edit[i])).ToArray();
            Assert.All(edit, e => Assert.True(e <= -0.3 + Tol));
            Assert.Contains(edit, e => Math.Abs(e + 0.5) < Tol);
            for (int i = 1; i < design.Length; i++)
                Assert.InRange((design[i - 1].Y - design[i].Y) / (design[i].X - design[i - 1].X), (minSlopePerCent ?? double.NegativeInfinity) / 100 - Tol, (maxSlopePerCent ?? double.PositiveInfinity) / 100 + Tol);
        }
    }
}
