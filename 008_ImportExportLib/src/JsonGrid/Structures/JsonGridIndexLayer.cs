namespace ImportExportLib.JsonGrid.Structures
{
    using System;
    using Newtonsoft.Json;

    /// <summary>
    /// A json grid that is index based - e.g. soil index, nutrient index
    /// </summary>
    public class JsonGridIndexLayer : JsonGridLayer
    {
        public JsonGridIndexLayer()
        {
            this.Type = JsonGridLayerTypes.Index.ToString();
        }

        /// <summary>
        /// Gets or sets the actual values - the values of each entry in the index array cooresponds to the
        /// indexes of this object pre-ordered (row scanned - left to right, top to bottom)
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string Values { get; set; }

        /// <summary>
        /// Gets or sets the array of indices
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public JsonGridIndex[] Index { get; set; }
    }
}
