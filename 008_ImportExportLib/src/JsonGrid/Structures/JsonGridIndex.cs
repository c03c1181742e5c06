namespace ImportExportLib.JsonGrid.Structures
{
    using System;
    using Newtonsoft.Json;

    /// <summary>
    /// An index object used in thematic index grids. These are values assigned to an integer
    /// key used in the Values field
    /// </summary>
    public class JsonGridIndex
    {
        /// <summary>
        /// Gets or sets the name of the index map
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the index of the thematic - defines what the thematic value corresponds to
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public JsonGridIndexEntry[] Index { get; set; }

        /// <summary>
        /// Gets or sets the optional datatype of the index
        /// </summary>
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string DataType { get; set; }

        /// <summary>
        /// Gets or sets the optional units of the index
        /// </summary>
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string Units { get; set; }
    }
}
