namespace ImportExportLib.JsonGrid.Structures
{
    using System;
    using Newtonsoft.Json;

    /// <summary>
    /// This is a json grid that has values (e.g. yield, elevation, any real world value) - as opposed to an
    /// index based grid such as soil index
    /// </summary>
    public class JsonGridValueLayer : JsonGridLayer
    {
        public JsonGridValueLayer()
        {
            this.Type = JsonGridLayerTypes.Value.ToString();
        }

        /// <summary>
        /// Gets or sets the name of the layer. This is optional
        /// </summary>
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the type of information contained in the grid. This is optional
        /// </summary>
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string DataType { get; set; }

        /// <summary>
        /// Gets or sets the units of the data. This is optional
        /// </summary>
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string Units { get; set; }

        /// <summary>
        /// Gets or sets the Null value of the data
        /// </summary>
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public double NullValue { get; set; }

        /// <summary>
        /// Gets or sets the optional colors for a default color render in thematic data
        /// </summary>
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public ColorPalette Colors { get; set; }

        /// <summary>
        /// Gets or sets the grid presorted row scanned (left-to-right, top-to-bottom)
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public double[] Values { get; set; }
    }
}
