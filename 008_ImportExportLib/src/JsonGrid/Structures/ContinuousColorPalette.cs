namespace ImportExportLib.JsonGrid.Structures
{
    using Newtonsoft.Json;

    /// <summary>
    /// A continuous color palette for gradients. Color stops are placed on evenly distributed points along the
    /// min-max range of a layer. Colors along the slots are calculated using 3rd order AKIMA interpolation between
    /// color stop points
    /// </summary>
    public class ContinuousColorPalette : ColorPalette
    {
        public ContinuousColorPalette()
        {
            this.type = ColorPaletteType.Continuous.ToString();
        }

        /// <summary>
        /// Gets or sets the REQUIRED array of strings that are colors for color stops. The colors should be ordered from 
        /// low to high values
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string[] colors { get; set; }

        /// <summary>
        /// Gets or sets a value indicating OPTIONALLY whether the color palette should be inverted when rendering
        /// </summary>
        public bool inverted { get; set; }

        /// <summary>
        /// Gets or sets a value indicating OPTIONALLY which projection to use when using remapping the color palette
        /// </summary>
        public string projection { get; set; }
    }
}
