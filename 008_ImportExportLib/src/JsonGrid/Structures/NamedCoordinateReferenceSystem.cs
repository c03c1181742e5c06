namespace ImportExportLib.JsonGrid.Structures
{
    using Newtonsoft.Json;

    /// <summary>
    /// This defines a reference to a standard coordinate system using the name
    /// field
    /// </summary>
    public class NamedCoordinateReferenceSystem : CoordinateReferenceSystem
    {
        /// <summary>
        /// Gets or sets the type of the CRS
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public new NamedProperty properties;
    }
}
