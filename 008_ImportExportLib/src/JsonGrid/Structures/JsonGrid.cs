namespace ImportExportLib.JsonGrid.Structures
{
    using System;
    using ImportExportLib.JsonGrid;
    using Newtonsoft.Json;

    /// <summary>
    /// This is the actual json grid
    /// </summary>
    [JsonConverter(typeof(JsonGridConverter))]
    public class JsonGrid
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="JsonGrid"/> class.
        /// </summary>
        public JsonGrid()
        {
            this.Format = "VeltaNo JSON Grid";
            this.Version = 1;
        }

        /// <summary>
        /// Gets or sets a value indicating the required format
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string Format { get; set; }

        /// <summary>
        /// Gets or sets the required version, set to 1.0 for FirstVersion
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public double Version { get; set; }

        /// <summary>
        /// Gets or sets the meta data with optional data
        /// </summary>
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public object MetaData { get; set; }

        /// <summary>
        /// Gets or sets the layer. This has attacked to it a root with optional properties and a required Root
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public IJsonGridLayer Layer { get; set; }
    }
}
