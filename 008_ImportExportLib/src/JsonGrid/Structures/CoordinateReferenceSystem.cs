namespace ImportExportLib.JsonGrid.Structures
{
    using Newtonsoft.Json;

    /// <summary>
    /// This defines a coordinate reference system with the required fields name and properties
    /// </summary>
    public class CoordinateReferenceSystem
    {
        /// <summary>
        /// Gets or sets the name of the CRS
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string type;

        /// <summary>
        /// Gets or sets the properties of the CRS
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public object properties;
    }
}
