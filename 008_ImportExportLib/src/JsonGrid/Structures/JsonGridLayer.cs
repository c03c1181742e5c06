namespace ImportExportLib.JsonGrid.Structures
{
    using System;
    using Newtonsoft.Json;

    /// <summary>
    /// The internals of the JsonGrid - this contains the footprint and layer values
    /// </summary>
    public abstract class JsonGridLayer : IJsonGridLayer
    {
        /// <summary>
        /// Gets or sets the type of the JSON grid. This can be of Index or Value
        /// Corresponds to a enum JsonGridLayerTypes
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the footprint of the JSON grid
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public JsonGridFootprint Footprint { get; set; }

        /// <summary>
        /// Gets or sets the optional mask of the footprint where 1 corresponds to a valid spatial object 
        /// and 0 is no spatial information. It is performed in row scanned order (e.g. left -> right, top -> bottom)
        /// </summary>
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string Mask { get; set; }
    }
}
