namespace ImportExportLib.JsonGrid.Structures
{
    using Newtonsoft.Json;

    /// <summary>
    /// This is a color that corresponds to a range of values
    /// </summary>
    public class ColorClass
    {
        /// <summary>
        /// Gets or sets the range for the color
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public Range range { get; set; }

        /// <summary>
        /// Gets or sets the string color
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string color { get; set; }
    }
}
