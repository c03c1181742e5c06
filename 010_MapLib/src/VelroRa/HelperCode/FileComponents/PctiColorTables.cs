using System;

namespace VelroRa.HelperCode.FileComponents {
    /// <summary>
    /// Holds the color table with attributes for rendering each layer as a heat map in an end user application.
    /// </summary>
    /// <seealso cref="PctiColorTablesContinuous" />
    /// <seealso cref="PctiColorTablesDiscrete" />
    [Serializable]
    public class PctiColorTables {
        /// <summary>
        /// Holds the color attributes for a continuous layer.
        /// </summary>
        public PctiColorTablesContinuous Continuous { get; set; }

        /// <summary>
        /// Holds the color attributes for a discrete layer.
        /// </summary>
        public PctiColorTablesDiscrete Discrete { get; set; }
    }
}
