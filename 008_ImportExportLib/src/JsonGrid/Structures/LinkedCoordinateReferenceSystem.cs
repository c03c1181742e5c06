namespace ImportExportLib.JsonGrid.Structures
{
    using Newtonsoft.Json;

    /// <summary>
    /// Defines a coordinate system referencing a file describing the CRS
    /// </summary>
    public class LinkedCoordinateReferenceSystem : CoordinateReferenceSystem
    {
        /// <summary>
        /// Gets or sets the properties of the described CRS
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public new LinkedProperty properties;
    }
}
