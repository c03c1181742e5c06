namespace ImportExportLib.JsonGrid.Structures
{
    using Newtonsoft.Json;

    /// <summary>
    /// This is the footprint of the json grid - each cell is Cell Size x Cell Size in size, meaning the user can 
    /// effectively generate a layer of this size using this footprint and this size
    /// </summary>
    public class JsonGridFootprint
    {
        /// <summary>
        /// Gets or sets the column count - e.g. number of columns in the grid
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public int ColumnCount { get; set; }

        /// <summary>
        /// Gets or sets the number of rows in the grid
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public int RowCount { get; set; }

        /// <summary>
        /// Gets or sets the CellSize of a grid. Grids are always square
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public double CellSize { get; set; }

        /// <summary>
        /// Gets or sets the origin of the grid. This is defined in the CRS specified
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public double[] Origin { get; set; }

        /// <summary>
        /// Gets or sets the Coordinate Reference System
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public CoordinateReferenceSystem CRS { get; set; }
    }
}
