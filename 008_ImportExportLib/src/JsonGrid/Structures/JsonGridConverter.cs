namespace ImportExportLib.JsonGrid.Structures
{
    using System;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// This is a JSON that can read JSON grids into JsonGrid classes
    /// </summary>
    public class JsonGridConverter : JsonConverter
    {
        /// <summary>
        /// This determines if the converter can help with this object
        /// </summary>
        /// <param name="objectType">Type of object</param>
        /// <returns>True if it can convert the object</returns>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(JsonGrid);
        }

        /// <summary>
        /// This reads the JSON when we call JsonGridParser.Parse
        /// </summary>
        /// <param name="reader">reader object</param>
        /// <param name="objectType">This object type</param>
        /// <param name="existingValue">Whatever this is probably null</param>
        /// <param name="serializer">The actual serializer</param>
        /// <returns>A JsonGrid object</returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            if (serializer == null)
            {
                throw new ArgumentNullException("serializer");
            }

            JObject jsonObject = JObject.Load(reader);
            var jsonGrid = new JsonGrid()
            {
                Format = jsonObject["Format"].ToString(),
                Version = (int)jsonObject["Version"],
                MetaData = jsonObject["MetaData"] == null ? null : jsonObject["MetaData"].ToObject<object>()
            };

            if (jsonObject["Layer"]["Type"].ToString().ToLowerInvariant() == JsonGridLayerTypes.Value.ToString().ToLowerInvariant())
            {
                jsonGrid.Layer = jsonObject["Layer"].ToObject<JsonGridValueLayer>(serializer);

                if (jsonObject["Layer"]["Colors"] != null)
                {
                    if (jsonObject["Layer"]["Colors"]["type"].ToString().ToLowerInvariant() == ColorPaletteType.Continuous.ToString().ToLowerInvariant())
                    {
                        ((JsonGridValueLayer)jsonGrid.Layer).Colors = jsonObject["Layer"]["Colors"].ToObject<ContinuousColorPalette>(serializer);
                    }
                    else if (jsonObject["Layer"]["Colors"]["type"].ToString().ToLowerInvariant() == ColorPaletteType.Discrete.ToString().ToLowerInvariant())
                    {
                        ((JsonGridValueLayer)jsonGrid.Layer).Colors = jsonObject["Layer"]["Colors"].ToObject<DiscreteColorPalette>(serializer);
                    }
                    else
                    {
                        throw new Exception("There was a problem reading the color palette type.");
                    }
                }
            }
            else if (jsonObject["Layer"]["Type"].ToString().ToLowerInvariant() == JsonGridLayerTypes.Index.ToString().ToLowerInvariant())
            {
                jsonGrid.Layer = jsonObject["Layer"].ToObject<JsonGridIndexLayer>(serializer);
            }
            else
            {
                throw new Exception("There was a problem reading the layer type.");
            }

            if (jsonObject["Layer"]["Footprint"]["CRS"]["type"].ToString().ToLowerInvariant() == CoordinateReferenceSystemTypes.name.ToString().ToLowerInvariant())
            {
                jsonGrid.Layer.Footprint.CRS = jsonObject["Layer"]["Footprint"]["CRS"].ToObject<NamedCoordinateReferenceSystem>(serializer);
            }
            else if (jsonObject["Layer"]["Footprint"]["CRS"]["type"].ToString().ToLowerInvariant() == CoordinateReferenceSystemTypes.link.ToString().ToLowerInvariant())
            {
                jsonGrid.Layer.Footprint.CRS = jsonObject["Layer"]["Footprint"]["CRS"].ToObject<LinkedCoordinateReferenceSystem>(serializer);
            }
            else
            {
                throw new Exception("Incorrect CRS fount when atetmpting to deserialize " + jsonObject["Layer"]["Footprint"]["CRS"].ToString());
            }

            return jsonGrid;
        }

        /// <summary>
        /// The converter cannot write
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }

        /// <summary>
        /// You should not try to write
        /// </summary>
        /// <param name="writer">Writer</param>
        /// <param name="value">What to write</param>
        /// <param name="serializer">The serializer</param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
