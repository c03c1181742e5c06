// Stand-in for AgGateway ADAPT's ApplicationDataModel (not served): the plain classes of the data model
// that the program reads (catalog of growers, farms and fields; logged data with its operations and time
// scopes). ADAPT plugins fill it; this model has no logic of its own.
using System;
using System.Collections.Generic;
using AgGateway.ADAPT.ApplicationDataModel.Common;
using AgGateway.ADAPT.ApplicationDataModel.Logistics;

namespace AgGateway.ADAPT.ApplicationDataModel.ADM
{
    public class ApplicationDataModel
    {
        public Catalog Catalog { get; set; } = new Catalog();

        public Documents Documents { get; set; } = new Documents();
    }

    public class Catalog
    {
        public List<Grower> Growers { get; set; } = new List<Grower>();

        public List<Farm> Farms { get; set; } = new List<Farm>();

        public List<Field> Fields { get; set; } = new List<Field>();
    }

    /// <summary>An ADAPT plugin: reads one maker's data folder into application data models.</summary>
    public interface IPlugin
    {
        string Name { get; }

        void Initialize(string args);

        IList<ApplicationDataModel> Import(string dataPath);
    }

    public class Documents
    {
        public IEnumerable<LoggedData.LoggedData> LoggedData { get; set; } = new List<LoggedData.LoggedData>();
    }
}

namespace AgGateway.ADAPT.ApplicationDataModel.Common
{
    public class CompoundIdentifier
    {
        public int ReferenceId { get; set; }
    }

    public enum DateContextEnum
    {
        PlannedDateRange,
        WorkDateRange
    }

    public class TimeScope
    {
        public DateContextEnum DateContext { get; set; }

        public DateTime? TimeStamp1 { get; set; }
    }
}

namespace AgGateway.ADAPT.ApplicationDataModel.Logistics
{
    public class Grower
    {
        public CompoundIdentifier Id { get; set; } = new CompoundIdentifier();

        public string Name { get; set; }
    }

    public class Farm
    {
        public CompoundIdentifier Id { get; set; } = new CompoundIdentifier();

        public string Description { get; set; }
    }

    public class Field
    {
        public CompoundIdentifier Id { get; set; } = new CompoundIdentifier();

        public string Description { get; set; }
    }
}

namespace AgGateway.ADAPT.ApplicationDataModel.LoggedData
{
    public class LoggedData
    {
        public int? GrowerId { get; set; }

        public int? FarmId { get; set; }

        public int? FieldId { get; set; }

        public List<TimeScope> TimeScopes { get; set; } = new List<TimeScope>();

        public IEnumerable<OperationData> OperationData { get; set; } = new List<OperationData>();
    }

    public class OperationData
    {
        /// <summary>The kind of operation (harvest, planting, ...), as the plugin names it.</summary>
        public string OperationType { get; set; }

        /// <summary>The logged points of the operation, as the plugin reads them.</summary>
        public Func<IEnumerable<SpatialRecord>> GetSpatialRecords { get; set; }
    }

    public class SpatialRecord
    {
        public Shapes.Shape Geometry { get; set; }
    }

    public class DataGrid
    {
    }

    public enum DeviceElementUseState
    {
    }
}

namespace AgGateway.ADAPT.ApplicationDataModel.Shapes
{
    public abstract class Shape
    {
    }

    /// <summary>Longitude, latitude and elevation in metres.</summary>
    public class Point : Shape
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double? Z { get; set; }
    }
}

namespace AgGateway.ADAPT.ApplicationDataModel.Representations
{
    public class CoordinateSystem
    {
    }
}
