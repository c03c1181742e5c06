// Stand-in for the John Deere display-file SDK (not served): units of measure, by their labels,
// with the factor that converts a value to the base unit of its kind (metres, degrees).
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JohnDeere.UnitSystem
{
    [JsonConverter(typeof(UnitOfMeasureLabelConverter))]
    public class UnitOfMeasure
    {
        internal UnitOfMeasure(string label, string kind, double toBase)
        {
            Label = label;
            Kind = kind;
            ToBase = toBase;
        }

        public string Label { get; }

        internal string Kind { get; }

        internal double ToBase { get; }
    }

    public class UnitSystemManager
    {
        public static UnitSystemManager Instance { get; } = new UnitSystemManager();

        private UnitSystemManager()
        {
            var units = new Dictionary<string, UnitOfMeasure>();
            foreach (var unit in new[]
            {
                new UnitOfMeasure("arcdeg", "angle", 1),
                new UnitOfMeasure("m", "length", 1),
                new UnitOfMeasure("cm", "length", 0.01),
                new UnitOfMeasure("mm", "length", 0.001),
                new UnitOfMeasure("ft", "length", 0.3048),
                new UnitOfMeasure("in", "length", 0.0254)
            })
            {
                units[unit.Label] = unit;
            }
            UnitOfMeasures = units;
        }

        public IReadOnlyDictionary<string, UnitOfMeasure> UnitOfMeasures { get; }
    }

    /// <summary>Stores a unit as its label.</summary>
    internal class UnitOfMeasureLabelConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(UnitOfMeasure);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(((UnitOfMeasure)value).Label);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var label = reader.Value as string;
            if (label == null)
                return null;
            return UnitSystemManager.Instance.UnitOfMeasures.TryGetValue(label, out var unit) ? unit : new UnitOfMeasure(label, label, 1);
        }
    }
}
