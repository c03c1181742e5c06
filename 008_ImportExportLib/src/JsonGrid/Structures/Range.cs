namespace ImportExportLib.JsonGrid.Structures
{
    using System;
    using ImportExportLib.JsonGrid;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// These are min and max bounds for a range of values. Depending on the type of the Range, it is 
    /// exclusive on either end or inclusive. 
    /// Exclusive = (min, max)        
    /// Inclusive = [min, max]        
    /// Minexclusive = (min, max]        
    /// Maxexclusive = [min, max)
    /// </summary>
    public class Range
    {
        /// <summary>
        /// Gets or sets the type of the range
        /// </summary>
        public string type { get; set; }

        /// <summary>
        /// Gets or sets the min value for the range
        /// </summary>
        public double min { get; set; }

        /// <summary>
        /// Gets or sets the max value of the range
        /// </summary>
        public double max { get; set; }
    }
}
