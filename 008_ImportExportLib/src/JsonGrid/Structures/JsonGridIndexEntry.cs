namespace ImportExportLib.JsonGrid.Structures
{
    using Newtonsoft.Json;

    /// <summary>
    /// Entries used in the index object for index based grids
    /// </summary>
    public class JsonGridIndexEntry
    {
        /// <summary>
        /// Gets or sets the key of the item (integer id) used in the layer values grid
        /// Min value of entry is 1 - 0 is reserved for a non null value
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public int Key { get; set; }

        /// <summary>
        /// Gets or sets the actual value of the item
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string Val { get; set; }

        /// <summary>
        /// Gets or sets the color of the item for a default color render with thematic grids
        /// </summary>
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string Color { get; set; }
    }
}
