using CommonLib.Models;
using System;
using System.ComponentModel;

namespace MapLib
{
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
        PathCount = 7
    }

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
        DouglasPeucker = 2
    }

    public enum ContourStopReason
    {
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
        [Description("Best fit")]
        BestFit = 1,
        [Description("Linear Fit")]
        Linear = 2,
        [Description("Multi Fit")]
        MultiFit = 3,
        [Description("Optimum Depth")]
        OptimumDepth = 4,
        Manual = 10
    }

    public interface IExportAsMarkers : IHasUtmZoneUtmNs
    {
        System.Collections.Generic.IEnumerable<PointLabel> ExportMarkers();
    }

    public interface IExportToLinework
    {
        System.Collections.Generic.IEnumerable<LineworkPath> ExportAsLinework();
    }
}
