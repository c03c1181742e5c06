namespace ImportExportLib.JsonGrid.Structures
{
    using Newtonsoft.Json;

    /// <summary>
    /// This is a named property of a CRS
    /// </summary>
    public class NamedProperty
    {
        /// <summary>
        /// Gets or sets the name of the CRS
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string name;
    }
}
