namespace ImportExportLib.JsonGrid.Structures
{
    using Newtonsoft.Json;

    /// <summary>
    /// This is a color palette object
    /// </summary>
    public class ColorPalette : IColorPalette
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ColorPalette"/> class.
        /// </summary>
        public ColorPalette()
        {
            this.name = "Default palette name";
        }

        /// <summary>
        /// Gets or sets the REQUIRED name of the palette
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string name { get; set; }

        /// <summary>
        /// Gets or sets the OPTIONAL description of the palette
        /// </summary>
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string description { get; set; }

        /// <summary>
        /// Gets or sets the REQUIRED type of the color palette
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string type { get; set; }
    }
}
