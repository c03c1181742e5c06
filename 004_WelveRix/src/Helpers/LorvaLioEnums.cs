using System.ComponentModel;

namespace WelveRix.Helpers
{
    /// <summary>
    /// The design tool open in the map window during the design wizard step.
    /// </summary>
    public enum LorvaLioDesignTypes
    {
        None = 0,
        [Description("Best Fit")] BestFit,
        [Description("Single Slope")] SingleSlope,
        [Description("Multi Fit")] MultiFit,
        Smooth,
        Offset,
        Terraces,
        Levees,
        [Description("Surface Drains")] SurfaceDrains,
        [Description("Auto Drains")] AutoDrains,
        [Description("Pattern Drains")] PatternDrains,
        [Description("Manual Drains")] ManualDrains,
        [Description("Elevation Grid")] ElevationGrid,
        [Description("Flow Paths")] FlowPaths,
        [Description("Circle Guide")] CircleGuide,
        Watershed,
        [Description("Markers")] PointLabelManager
    }

    /// <summary>
    /// What the survey records (elevation points, drain paths or boundaries) and which raw layers a redraw concerns.
    /// The first member is the default collection mode.
    /// </summary>
    public enum RawDataModes
    {
        Elevations = 0,
        [Description("Drain Paths")] DrainPaths,
        Boundaries,
        None,
        All,
        [Description("Collection from GPS")] CollectionFromGps,
        [Description("Collection from independent sensor")] CollectionFromIndependantSensor
    }

    /// <summary>
    /// What the map window does when it opens.
    /// </summary>
    public enum LorvaLioWindowOpenActions
    {
        GotoCreateDesignStep = 0,
        OpenElevationSurfacingTab
    }

    public enum UpdateRate
    {
        Normal = 0
    }

    public enum LorvaLioButtonBackgroundColor
    {
        Grey = 0,
        Transparent
    }
}
