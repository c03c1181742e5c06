// Stand-in for the John Deere display-file SDK (not served): the model of an RCD card as the
// callers read and build it. Streams are the card's files; the factory makes them and the
// objects in them (JohnDeere.EIC.ModelsImpl.Factories). Logs, survey data, ditch data, drain
// designs and boundaries are recorded by a display in its own format, which the stand-in can't
// read: for them there are only the interfaces, and a card of the stand-in never holds them.
using System;
using System.Collections.Generic;
using JohnDeere.Common.Models;
using JohnDeere.EIC.Models.FileImport;
using JohnDeere.EIC.Models.Products;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.Models.RCD.Reporting;
using JohnDeere.EIC.Models.RCD.Sequences;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Monitor;
using JohnDeere.EIC.Models.SetupTree.ISOTree;
using JohnDeere.EIC.SpatialTools.Common;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;

namespace JohnDeere.EIC.Models
{
    /// <summary>A guidance object of the program, named and placed under a client, farm and field.</summary>
    public interface IEicObject
    {
        string Name { get; set; }
        string Client { get; }
        string Farm { get; }
        string Field { get; }
    }
}

namespace JohnDeere.EIC.Models.FileImport
{
    /// <summary>One file of an RCD card.</summary>
    public interface IRcdStream : IDisposable
    {
        string Alias { get; }
        void Import();
        void Export();
        void Release();
    }
}

namespace JohnDeere.Common.Models
{
    public interface IClient
    {
        string Name { get; }
    }

    public interface IFarm
    {
        string Name { get; }
        IClient Client { get; }
    }
}

namespace JohnDeere.EIC.Models.SetupTree.ISOTree
{
    /// <summary>A named entry of a setup: a brand, machine, implement, task, variety, operator …</summary>
    public interface ISetupItem
    {
        string Name { get; }
    }
}

namespace JohnDeere.EIC.Models.Products
{
    public interface ICrop
    {
        string Name { get; }
        IList<ISetupItem> Varieties { get; }
    }
}

namespace JohnDeere.EIC.Models.RCD
{
    /// <summary>A minimum bounding rectangle, in degrees.</summary>
    public interface IMBR
    {
        double West { get; }
        double South { get; }
    }
}

namespace JohnDeere.EIC.Models.RCD.Setup
{
    public interface IField
    {
        Guid ID { get; }
        string Name { get; }
        IFarm Farm { get; }
    }

    public interface ISetup
    {
        IList<IClient> Clients { get; }
        IList<IFarm> Farms { get; }
        IList<IField> Fields { get; }
        IList<ICrop> Crops { get; }
        IList<ISetupItem> Brands { get; }
        IList<ISetupItem> MachineModels { get; }
        IList<ISetupItem> Machines { get; }
        IList<ISetupItem> MachineTypes { get; }
        IList<ISetupItem> ImplementModels { get; }
        IList<ISetupItem> Implements { get; }
        IList<ISetupItem> ImplementTypes { get; }
        IList<ISetupItem> Tasks { get; }
    }

    public interface ISetupStream : IRcdStream
    {
        ISetup Setup { get; }
    }
}

namespace JohnDeere.EIC.Models.RCD.Enums
{
    public enum GeometryType { Polyline }

    public enum ProjectionType { Geoid }

    /// <summary>How an AB line was saved: from its A and B points.</summary>
    public enum ABLineSaveMethod { AB }

    public enum BoundaryColumnType { PolygonVortex }

    public enum BoundaryType : byte { Field, Headland, LandUsed, Welldrillingarea, Obstacle, Zone }
}

namespace JohnDeere.EIC.Models.RCD.Sequences
{
    /// <summary>One track of a ditch or levee track set.</summary>
    public interface ITrackData
    {
        Guid ID { get; }
        string Name { get; }
        int NumberOfSegments { get; set; }
        Spatial.ISpatialPoint APoint { get; }
        Spatial.ISpatialPoint BPoint { get; }
        VariableNumber Heading { get; }
        VariableNumber EastShiftComponent { get; }
        VariableNumber NorthShiftComponent { get; }
    }
}

namespace JohnDeere.EIC.Models.RCD.Spatial
{
    /// <summary>A point in degrees, each coordinate a number with its unit.</summary>
    public interface ISpatialPoint
    {
        VariableNumber Latitude { get; }
        VariableNumber Longitude { get; }
    }

    public interface IAPoint
    {
        double Latitude { get; }
        double Longitude { get; }
    }

    public interface IBPoint
    {
        double Latitude { get; }
        double Longitude { get; }
    }

    public interface ITramLineAttribute
    {
        double TramOffset { get; }
        double TramSpacing { get; }
    }

    public interface IABLineSpatialProjection { }

    public interface IABLine
    {
        string Name { get; }
        bool Active { get; }
        ABLineSaveMethod SaveMethod { get; }
        IAPoint APoint { get; }
        IBPoint BPoint { get; }
        VariableNumber Heading { get; }
        VariableNumber EastShiftComponent { get; }
        VariableNumber NorthShiftComponent { get; }
        DateTime LastModified { get; }
        ITramLineAttribute TramLineAttribute { get; set; }
        IABLineSpatialProjection SpatialProjection { get; set; }
    }

    public interface IABCurve
    {
        string Name { get; }
        ISpatialPoint APoint { get; }
        ISpatialPoint BPoint { get; }
        IMBR MBR { get; }
        VariableNumber Heading { get; }
        VariableNumber EastShiftComponent { get; }
        VariableNumber NorthShiftComponent { get; }
        DateTime LastModified { get; }
        DefinedTypeValue SignalType { get; set; }
        GeometryType GeometryType { get; set; }
        int NumberOfSegments { get; set; }
        ISpatialShapeLayer ShapeLayer { get; set; }
        SpatialValue<double> Slope { get; set; }
        ITramLineAttribute TramLineAttribute { get; set; }
    }

    public interface ICurvedTrackLine
    {
        string Name { get; }
        string FileName { get; }
        ISpatialPoint RefPoint { get; }
        VariableNumber EastShiftComponent { get; }
        VariableNumber NorthShiftComponent { get; }
        DateTime LastModified { get; }
        DefinedTypeValue SignalType { get; set; }
        GeometryType GeometryType { get; set; }
        ISpatialShapeLayer ShapeLayer { get; set; }
        SpatialValue<double> Slope { get; set; }
    }

    public interface ICircleTrack { }

    /// <summary>A track of the program's own SWM track sets.</summary>
    public interface IAbLine { }

    public interface IFlag
    {
        string Name { get; }
    }

    public interface IFlagSessionLayer
    {
        IFlag NamedFlag { get; set; }
        IMBR MBR { get; }
        ISpatialShapeLayer ShapeLayer { get; set; }
    }

    public interface IBoundary
    {
        ISpatialShapeLayer ShapeLayer { get; }
        IReadOnlyDictionary<BoundaryColumnType, SpatialValue<byte>> SpatialColumns { get; }
    }

    /// <summary>The levee tracks of a surface water management file.</summary>
    public interface ILeveeTrack
    {
        string FileName { get; }
        DateTime LastModified { get; }
        ISpatialPoint RefPoint { get; }
        GeometryType GeometryType { get; set; }
        DefinedTypeValue SignalType { get; set; }
        ISpatialShapeLayer ShapeLayer { get; set; }
        IList<ITrackData> TrackData { get; }
    }

    /// <summary>The ditch tracks of a surface water management file, with the slope of their points.</summary>
    public interface IDitchTrack : ILeveeTrack
    {
        SpatialValue<byte[]> Slope { get; set; }
    }

    public interface ISurveyData
    {
        ISpatialShapeLayer ShapeLayer { get; }
        SpatialValueNumber ElevationSpatialValue { get; }
        SpatialValue<byte> ElevationQualitySpatialValue { get; }
    }

    public interface IDitchData
    {
        Guid ID { get; }
        Guid DitchTrackDataSetID { get; }
        Guid DitchTrackID { get; }
        ISpatialShapeLayer ShapeLayer { get; }
        SpatialValueNumber ElevationSpatialValue { get; }
    }

    public interface IDrainDesign { }

    public interface IFieldFlagStream : IRcdStream
    {
        IList<IFlagSessionLayer> FlagSessionLayers { get; }
    }

    public interface IFieldImportExportStream : IRcdStream
    {
        IField Field { get; }
        IList<IABLine> ABLines { get; set; }
        IList<ICircleTrack> CircleTracks { get; }
        IList<ICurvedTrackLine> CurvedTrackLines { get; }
    }

    public interface IFieldABCurveStream : IRcdStream
    {
        IField Field { get; }
        IList<IABCurve> ABCurves { get; set; }
    }

    public interface IGlobalStream : IRcdStream
    {
        IList<IABLine> ABLines { get; }
        IList<ICurvedTrackLine> CurvedTrackLines { get; }
    }

    public interface IGlobalABCurveStream : IRcdStream
    {
        IList<IABCurve> ABCurves { get; }
    }

    public interface ISurfaceWaterManagementStream : IRcdStream
    {
        ISetup Setup { get; }
        ISurveyData SurveyData { get; }
        IDitchTrack DitchTrack { get; set; }
        ILeveeTrack LeveeTrack { get; set; }
        IList<IDitchData> DitchData { get; }
        IList<IDrainDesign> DrainDesign { get; }
    }
}

namespace JohnDeere.EIC.Models.RCD.Monitor
{
    /// <summary>What a meter meters, measures, controls or targets.</summary>
    public interface IMeterElement
    {
        Representation Representation { get; }
        bool IsVRColumn { get; }
        VariableNumber VRColumn { get; }
        SpatialValueNumber VRSpatialColumn { get; }
        double Calibration { get; }
        VariableNumber Turnout { get; }
    }
}

namespace JohnDeere.EIC.Models.RCD.Reporting
{
    /// <summary>The task a log was recorded for.</summary>
    public interface ITaskRegion
    {
        string CropSeason { get; }
        VariableNumber LogInterval { get; }
        DateTime LocalTimeStamp { get; }
        DateTime UtcTimeStamp { get; }
        ISetupItem Operator { get; }
        ILogTaskRegionSpatialShapeLayer SpatialLayer { get; }
        IList<ITaskMeasurement> TaskMeasurements { get; }
        IList<ILogOperation> LogOperations { get; }
    }
}

namespace JohnDeere.EIC.Models.RCD.Log
{
    public interface ILogStream : IRcdStream
    {
        IList<ILogBlock> LogBlocks { get; }
    }

    public interface ILogBlock
    {
        IConfigBlock ConfigBlock { get; }
    }

    public interface IConfigBlock
    {
        ISetup Setup { get; }
        ITaskRegion TaskRegion { get; }
        IList<IEquipmentConfiguration> EquipmentConfigurations { get; }
    }

    /// <summary>The logged points; each column's value is the one of the cursor's point.</summary>
    public interface ILogTaskRegionSpatialShapeLayer : ISpatialShapeLayer
    {
        VariableNumber Elevation { get; }
        VariableNumber Heading { get; }
        VariableNumber GPSAccuracy { get; }
        VariableNumber GPSVerticalAccuracy { get; }
        VariableNumber DeltaTime { get; }
        VariableNumber DeltaDistance { get; }
    }

    public interface IEquipmentConfiguration
    {
        IList<INavigationReference> NavigationReferences { get; }
        IList<ISection> Sections { get; }
    }

    public interface INavigationReference
    {
        DefinedTypeValue NavigationType { get; }
        VariableNumber Longitude { get; }
        VariableNumber Latitude { get; }
    }

    public interface ISection
    {
        VariableNumber Width { get; }
        VariableNumber LateralOffset { get; }
        VariableNumber InlineOffset { get; }
    }

    public interface ITaskMeasurement
    {
        IMeter Meter { get; }
    }

    public interface IMeter
    {
        Guid ID { get; }
        bool HasRates { get; }
        IMeterElement MeteredElement { get; }
        IMeterElement MeasuredElement { get; }
        IMeterElement ControlElement { get; }
        IMeterElement TargetElement { get; }
    }

    public interface ILogOperation
    {
        DefinedTypeValue Type { get; }
        IList<IMeter> Meters { get; }
    }
}

namespace JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common
{
    /// <summary>A drain design a display made for a ditch track.</summary>
    public class DrainDesignType : JohnDeere.EIC.Models.RCD.Spatial.IDrainDesign
    {
        public Guid ID { get; set; }
        public Guid DitchDataID { get; set; }
        public Guid DitchTrackDataSetID { get; set; }
        public Guid DitchTrackID { get; set; }
        public DefinedTypeValue DrainType { get; set; }
        public VariableNumber CutVolume { get; set; }
        public VariableNumber EquipmentWidth { get; set; }
        public VariableNumber LinearFitDrainOffset { get; set; }
        public VariableNumber LinearFitDrainSlope { get; set; }
        public VariableNumber MaxBestFitDrainCutDepth { get; set; }
        public VariableNumber MaxBestFitDrainSlope { get; set; }
        public VariableNumber MinBestFitDrainCutDepth { get; set; }
        public VariableNumber MinBestFitDrainSlope { get; set; }
        public ISpatialShapeLayer ShapeLayer { get; set; }
        public SpatialValueNumber ElevationSpatialValue { get; set; }
    }
}
