using System;
using System.Collections.Generic;
using System.Linq;
using OptimisationHelpers;
using Xunit;

namespace WelveRix.Tests.OptimisationHelpers
{
    public class LimitsTests
    {
        [Fact]
        public void ValidateReportsEachClash()
        {
            var limits = new DesignLimits(1, 1, 0, fillMax: -1, cutMax: 5, rowRateMax: -1, crossRateMax: null);
            var low = Field.MakeFlatField(2, 2, 1, 1, 1, -9999);
            var high = Field.MakeFlatField(2, 2, 2, 1, 1, -9999);
            high[1, 1] = 0.5;
            limits.RegionLims.Add(new RegionLimits(1, 1, true, dirSlopeLo: 0, dirSlopeHi: 2, crossSlopeLo: 3, crossSlopeHi: 1, cutHi: -1, fillHi: 1, fieldLo: low, fieldHi: high));

            var types = limits.Validate().Select(e => e.ConstraintTypes).ToList();

            Assert.Equal(new[]
            {
                ConstraintType.CutFillRatio, ConstraintType.FillTotalUB, ConstraintType.DirRateUB, ConstraintType.MaxCut,
                ConstraintType.DirSlopeLB | ConstraintType.GilgaiBusting,
                ConstraintType.CrossSlopeLB | ConstraintType.CrossSlopeUB, ConstraintType.DesignLB | ConstraintType.DesignUB
            }, types);

            // a design limit above the upper one outside the region is no clash
            limits.RegionLims[0].Region = (r, c) => r == 0;
            Assert.DoesNotContain(ConstraintType.DesignLB | ConstraintType.DesignUB, limits.Validate().Select(e => e.ConstraintTypes));

            Assert.Throws<InvalidModelException>(() => new DesignLimits(1, 1, 1, null, null, null, null, import: -1).Validate());
            Assert.Equal(ConstraintType.MinimumDepth | ConstraintType.OptimumDepth,
                Assert.Single(new DrainOptimizerLimits { MinDepthM = 1, OptimumDepthM = 0.5 }.Validate()).ConstraintTypes);
        }

        [Fact]
        public void LimitsMatchOnlyFieldsOfTheirPixelSize()
        {
            var field = Field.MakeFlatField(2, 2, 0, 2, 3, -9999);
            var limits = new DesignLimits(2, 3, 1, null, null, null, null);
            Assert.True(limits.Matches(field));

            limits.RegionLims.Add(new RegionLimits(2, 2, false, null, null, null, null));
            Assert.False(limits.Matches(field));
            Assert.False(new DesignLimits(2, 3, 1, null, null, null, null, Field.MakeFlatField(2, 2, 0, 3, 3, -9999)).Matches(field));
        }

        [Fact]
        public void CutFillComesFromVariablesFixedPixelsAndNulls()
        {
            var field = Field.MakeFlatField(2, 2, 10, 1, 1, -9999);
            field[1, 1] = null;
            var fixedPixels = Field.MakeFlatField(2, 2, null, 1, 1, -9999);
            fixedPixels[1, 0] = 10.25;
            var vars = new List<(OmniVarType, int, int)> { (OmniVarType.Cut, 0, 0), (OmniVarType.Fill, 0, 0), (OmniVarType.Fill, 0, 1), (OmniVarType.Top, 0, 1) };

            var cutFill = Field.ConstructCutFill(new[] { 0.5, 0.125, 0.25, 1 }, vars, fixedPixels, field);

            Assert.Equal(new double[,] { { -0.375, 0.25 }, { 0.25, -9999 } }, cutFill);
        }
    }
}
