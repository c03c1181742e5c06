namespace ImportExportLib.JsonGrid.Structures
{
    using Newtonsoft.Json;

    /// <summary>
    /// This is the properties of an object that links another piece
    /// of information
    /// </summary>
    public class LinkedProperty
    {
        /// <summary>
        /// Gets or sets where the link points to
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string href;

        /// <summary>
        /// Gets or sets the optional type of the information
        /// </summary>
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string type;
    }
}
