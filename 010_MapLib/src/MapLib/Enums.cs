/*
 * Shared enumerations for map layers, raster value types, line simplification, contour stopping,
 * drain creation, smoothing, colour schemes and wizard steps, plus two export interfaces. Many of
 * these enums give several names to one value. Such aliases compare equal, and Enum.ToString on a
 * shared value may return any of its names, so text conversion or parsing should not rely on
 * getting a particular alias back.
 */
using CommonLib.Models;
using System;
using System.ComponentModel;

namespace MapLib
{
    /// <summary>
    /// Empty through PathCount have explicit numbers 0 to 7, while BatterLock and the members after
    /// it take implicit numbers 8 to 28 in declaration order; inserting or moving one of those
    /// renumbers every member after it.
    /// </summary>
    public enum SurfaceLayerTypesV2
    {
        [Description("Select type")]
        Empty = 0,
        Elevation = 1,
        Design = 2,
        CutAndFill = 3,
        ElevationAsApplied = 4,
        CutAndFillAsApplied = 5,
        WaterSim = 6,
        PathCount = 7,
        // Layers that are kept apart from the ones above.
        BatterLock,
        LocalFilled,
        OriginalSurface,
        PresetSsmLayer,
        CutFillZones,
        CutFillZonesPrimary,
        Drains,
        DrainsIntersByType,
        FinalResult,
        ResultingGrade,
        File_ResultingGrade,
        ElevationsWithRemoves,
        EditedDemGrid,
        ExistingSlope,
        AsAppliedSlope,
        GroundObject,
        ThematicMap,
        ActualMachine,
        WorkingIndex,
        Hybrid,
        RGB,
        // Other names the callers use for the layers above.
        None = Empty,
        ElevationSurface = Elevation,
        Elevations = Elevation,
        ExistingElevation = Elevation,
        TerrainElevation = Elevation,
        Original = Elevation,
        Primary = Elevation,
        Source = Elevation,
        Prev = Design,
        Base = Elevation,
        CurrentSurface = Elevation,
        CurrentSurfaceOld = CutAndFillAsApplied,
        UnCollected = Design,
        DesignSrc = Elevation,
        File_Original = Elevation,
        Topography = Elevation,
        Slope = Design,
        WorkingDataElevation = Elevation,
        NRCSRegularElevation = Elevation,
        IsoscratchSource = Elevation,
        DesignSurface = Design,
        DesignElevation = Design,
        DesignTare = Design,
        DesignPlan = Design,
        Designed = Design,
        DesignAlternate = Design,
        DesignNoShoulders = Elevation,
        DesignShiftedWithoutVolumeTreatments = Design,
        OriginalDesign = Elevation,
        LevelDesign = Design,
        FinalDesign = Design,
        MachineDesign = Design,
        FinalApply = CutAndFill,
        Current = Elevation,
        Corrected = Design,
        Target = Design,
        Targets = Design,
        Smoothed = Elevation,
        Proposed = Design,
        Plan = Design,
        WorkingDataPlaneOfBestFit = Design,
        IsoscratchTarget = Design,
        CutFill = CutAndFill,
        CutFillMap = CutAndFill,
        CutFillNoFilter = CutAndFill,
        CutFillSurface = CutAndFill,
        Cut = CutAndFill,
        Fill = CutAndFill,
        Cuts = CutAndFill,
        Fills = CutAndFill,
        DifferenceFill = CutAndFill,
        ElevationDifference = CutAndFill,
        DesignChangedAre = CutAndFill,
        Earthworks = CutAndFill,
        ImportedCutFill = CutAndFill,
        ElevationCutFill = CutAndFill,
        WorkingDataCutFill = CutAndFill,
        AsApplied = ElevationAsApplied,
        AsAppliedElevation = ElevationAsApplied,
        AsAppliedDesign = ElevationAsApplied,
        ElevationAsAppliedState = ElevationAsApplied,
        FinalAsApplied = ElevationAsApplied,
        CutFillAsApplied = CutAndFillAsApplied,
        CutFillNoFilterAsApplied = CutAndFillAsApplied,
        ProcessedAsApplied = CutAndFillAsApplied,
        Depression = CutAndFill,
        Depth = Design,
        WaterDepth = WaterSim,
        PassCount = PathCount,
        PassFilter = PathCount
    }

    /// <summary>
    /// Explicit numbers 0 to 13, ordered differently from PctiDataTypes, so a value cannot be cast
    /// straight from one enum to the other.
    /// </summary>
    [Serializable()]
    public enum RasterDataTypes
    {
        Boolean = 0,
        Byte = 1,
        SByte = 2,
        Char = 3,
        Decimal = 4,
        Double = 5,
        Single = 6,
        Int16 = 7,
        UInt16 = 8,
        Int32 = 9,
        UInt32 = 10,
        Int64 = 11,
        UInt64 = 12,
        ARGBByte = 13
    }

    public enum SimplificationMethods
    {
        None = 0,
        Colinear = 1,
        DouglasPeucker = 2,
        /// <summary>
        /// Another name for DouglasPeucker, value 2.
        /// </summary>
        RamerDouglasPeucker = DouglasPeucker
    }

    public enum ContourStopReason
    {
        /// <summary>
        /// Being 0, this is what a default ContourStopReason reads as.
        /// </summary>
        None = 0,
        ReachedEdge = 1,
        SurfaceTooFlat = 2,
        SelfIntersection = 3,
        StopLine = 4,
        Intersection = 5,
        BeyondABLine = 6
    }

    /// <summary>Methods to generate drains from a surface.</summary>
    public enum DrainCreateMethod
    {
        /// <summary>
        /// No member is 0, so default(DrainCreateMethod) names none of them, and 5 to 9 are
        /// unassigned.
        /// </summary>
        [Description("Best fit")]
        BestFit = 1,
        [Description("Linear Fit")]
        Linear = 2,
        [Description("Multi Fit")]
        MultiFit = 3,
        [Description("Optimum Depth")]
        OptimumDepth = 4,
        Manual = 10,
        Optimum = 11,
        Tile = 12,
        /// <summary>
        /// Analytical and LinearTwoPoint equal Linear, and ThreePointMultiPass equals MultiFit.
        /// </summary>
        Analytical = Linear,
        LinearTwoPoint = Linear,
        ThreePointMultiPass = MultiFit,
        BEST_FIT = BestFit,
        LINEAR = Linear,
        /// <summary>
        /// OPTIMIZED equals OptimumDepth (4), while OPTIMUM equals Optimum (11), which is a
        /// different method.
        /// </summary>
        OPTIMIZED = OptimumDepth,
        OPTIMUM = Optimum,
        TILE = Tile
    }

    /// <summary>How strongly an optimised drain's slope changes are limited.</summary>
    public enum SmoothingIntensity
    {
        /// <summary>
        /// Implicit values 0 to 3 in listed order, so Off is the default and Higher compares
        /// greater than Max.
        /// </summary>
        Off,
        Min,
        Max,
        Higher
    }

    /// <summary>Discrete colour schemes for a region's cut/fill map.</summary>
    public enum LorvaLioCutFillColorSchemes
    {
        /// <summary>
        /// DefaultColors is 0 and so the default; the three deviation schemes are 1 to 3.
        /// </summary>
        DefaultColors,
        Trimble1StandardDevitationColors,
        Trimble2StandardDevitationColors,
        Trimble3StandardDevitationColors
    }

    /// <summary>The steps of the program's wizard. The code names one step under several names; those are one value.</summary>
    public enum LorvaLioWizardSteps
    {
        /// <summary>
        /// WelcomeScreen is 0 and None is 1, so an unset step reads as WelcomeScreen, not None.
        /// </summary>
        WelcomeScreen,
        None,
        Start,
        New,
        NewSurface,
        Collection,
        Collect = Collection,
        CollectData = Collection,
        CollectRawMapData = Collection,
        CollectDrains = Collection,
        SurveyWork = Collection,
        ImportSurvey = Collection,
        CollectEquipmentSetup = Collection,
        /// <summary>
        /// A member without an initializer takes the previous member's value plus one, and after an
        /// alias that is the alias's target, so this gets Collection (5) + 1 = 6; adding a new step
        /// renumbers every step after it.
        /// </summary>
        CollectCropMap,
        Boundary,
        ChooseBoundaryPoints,
        ImportFieldBoundary,
        TreatFieldBoundary,
        Analysis,
        ImportSurveyAppend = Analysis,
        CollectElevationPoints = Analysis,
        Elevation = Analysis,
        ImportRawMapData = Analysis,
        SurfaceCreationStep = Analysis,
        /// <summary>
        /// Follows the Analysis aliases, so it is Analysis (11) + 1 = 12.
        /// </summary>
        CropSoilMapping,
        Design,
        DesignStep = Design,
        DesignSurface = Design,
        SelectSurfaceAndDesignGuidelines,
        WarpToLayout,
        GuidanceLines,
        Step4,
        Implementation,
        Mapping = Implementation,
        ImplementMode = Implementation,
        Grading = Implementation,
        PerformCut = Implementation,
        SaveAsTaskDocumentationPdf = Implementation,
        VerificationMachineControl = Implementation,
        StartAsBuilt = Implementation,
        Review,
        ImproveOutput
    }

    /// <summary>
    /// Implementers must also implement IHasUtmZoneUtmNS.
    /// </summary>
    public interface IExportAsMarkers : IHasUtmZoneUtmNS
    {
        System.Collections.Generic.IEnumerable<PointLabel> ExportMarkers();
    }

    public interface IExportToLinework
    {
        System.Collections.Generic.IEnumerable<LineworkPath> ExportAsLinework();
    }
}
