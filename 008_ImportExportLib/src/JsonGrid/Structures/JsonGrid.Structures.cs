/*
 * Declares the shared contracts of a JSON grid format: a layer interface, and enums for layer
 * kind, cell data type, range and bounds inclusivity, palette kind, coordinate reference form and
 * file holding. It also declares a palette interface whose type property must be present.
 */
using System;
using Newtonsoft.Json;
using AgGateway.ADAPT.ApplicationDataModel.Prescriptions;

namespace ImportExportLib.JsonGrid.Structures
{
    public interface IJsonGridLayer
    {
        string Type { get; set; }
        JsonGridFootprint Footprint { get; set; }
        string Mask { get; set; }
    }
    public enum JsonGridLayerTypes { Value, Index }
    public enum JsonGridDataTypes
    {
        @bool,
        @sbyte,
        @byte,
        int16,
        uint16,
        int32,
        uint32,
        int64,
        uint64,
        @float,
        @double,
        ARGB
    }
    public enum RangeType { Inclusive, InclusiveMin, InclusiveMax, Exclusive }
    public enum BoundsType { Inclusive, Exclusive }
    public enum ColorPaletteType { Discrete, Continuous }
    public enum CoordinateReferenceSystemTypes { name, link }
    public enum FileHolderType { Link, Inline }

    /// <summary>
    /// Required.Always makes Json.NET throw during deserialization when "type" is missing or null.
    /// </summary>
    public interface IColorPalette { string description { get; set; } string name { get; set; } [JsonProperty(Required = Required.Always)]
        string type { get; set; } }
}
