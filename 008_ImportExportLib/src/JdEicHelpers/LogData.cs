/*
 * What the RCD import takes from a display's logs and SWM ditch data (in-house JdEicHelpers):
 * the log's metadata and data columns, the equipment width, drain heights and drain designs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonLib.HelperCode;

namespace JdEicHelpers
{
    /// <summary>One data column of a log.</summary>
    public class DataType
    {
        public Guid SourceId { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string Units { get; set; }
    }

    public class EquipmentWidthSection
    {
        public double Width { get; set; }
        public string Units { get; set; }
        public double LateralOffset { get; set; }
        public double InlineOffset { get; set; }
    }

    public class EquipmentWidth
    {
        public List<EquipmentWidthSection> Sections { get; set; } = new List<EquipmentWidthSection>();

        /// <summary>The unit of the sections' widths.</summary>
        public string Units => Sections.FirstOrDefault()?.Units;
    }

    public class LogMetadata
    {
        public List<DataType> AvailableData { get; set; } = new List<DataType>();
        public string Grower { get; set; }
        public string Farm { get; set; }
        public string Field { get; set; }
        public string Season { get; set; }
        public string Crop { get; set; }
        public string Variety { get; set; }
        public string Brand { get; set; }
        public string MachineModel { get; set; }
        public string Machine { get; set; }
        public string MachineType { get; set; }
        public string ImplementModel { get; set; }
        public string Implement { get; set; }
        public string ImplementType { get; set; }
        public string Task { get; set; }
        public string MachineOperator { get; set; }
        public string OperationType { get; set; }
        public double LoggingInterval { get; set; }
        public TimeSpan UtcOffset { get; set; }
        public EquipmentWidth Width { get; set; }
    }

    /// <summary>The heights a display recorded along a ditch track.</summary>
    public class DrainHeights
    {
        public Guid ID { get; set; }
        public Guid DitchTrackDataSetID { get; set; }
        public Guid DitchTrackID { get; set; }
        public List<XYZPoint> Path { get; set; }
    }

    public enum DrainDesignType { Linear, BestFit }

    public class DrainDesignParams
    {
        public double CutVolume { get; set; }
        public double EquipmentWidth { get; set; }
        public DrainDesignType DrainType { get; set; }
        public double LinearFitDrainOffset { get; set; }
        public double LinearFitDrainSlope { get; set; }
        public double MaxBestFitDrainCutDepth { get; set; }
        public double MaxBestFitDrainSlope { get; set; }
        public double MinBestFitDrainCutDepth { get; set; }
        public double MinBestFitDrainSlope { get; set; }
    }

    /// <summary>A drain a display designed along a ditch track.</summary>
    public class DrainDesign
    {
        public Guid ID { get; set; }
        public Guid DitchDataID { get; set; }
        public Guid DitchTrackDataSetID { get; set; }
        public Guid DitchTrackID { get; set; }
        public DrainDesignParams Params { get; set; }
        public List<XYZPoint> Path { get; set; }
    }
}
