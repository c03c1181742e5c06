namespace ImportExportLib.JsonGrid.Structures
{
    using Newtonsoft.Json;

    /// <summary>
    /// This is a discrete color palette object
    /// </summary>
    public class DiscreteColorPalette : ColorPalette
    {
        public DiscreteColorPalette()
        {
            this.type = ColorPaletteType.Discrete.ToString();
        }

        /// <summary>
        /// Gets or sets the REQUIRED colors of the palette. These are the actual enum'd range with their color
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public ColorClass[] colors { get; set; }
    }
}
