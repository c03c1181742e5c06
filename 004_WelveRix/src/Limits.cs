using System;
using System.ComponentModel;

namespace WelveRix
{
    /// <summary>
    /// Why the blade target differs from the design (flags: several limits can act at once).
    /// </summary>
    [Flags]
    public enum Limits
    {
        UnLimited = 0,
        AtCut = 1,
        AtBoth = 2,
        StaticCut = 4,
        StaticFill = 8,
        DynamicCut = 16,
        DynamicFill = 32,
        IgnoreCuts = 64
    }

    /// <summary>
    /// How the maximum cut and fill per pass is limited: by the plan, by a percentage of the local cut/fill, or by a fixed length.
    /// </summary>
    public enum LorvaLioMaxTotalCutFillTypes
    {
        Plan = 0,
        [Description("Percentage of total cut/fill")] Percentage = 1,
        [Description("Static cut/fill limit")] Static = 2,
        PercentageOfTotalCutFill = Percentage,
        StaticCutFillLimit = Static
    }
}
