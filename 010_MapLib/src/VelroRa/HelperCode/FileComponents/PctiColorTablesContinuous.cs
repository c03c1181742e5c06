using System;
using System.Linq;

namespace VelroRa.HelperCode.FileComponents {
    /// <summary>
    /// Holds the color attributes for a continuous layer.
    /// </summary>
    [Serializable]
    public class PctiColorTablesContinuous {
        /// <summary>
        /// Holds relative red intensity values for each data value bin. There should be 256 values in this array.
        /// </summary>
        public int[] RedIntensity { get; set; } = new int[256];

        /// <summary>
        /// Holds relative green intensity values for each data value bin. There should be 256 values in this array.
        /// </summary>
        public int[] GreenIntensity { get; set; } = new int[256];

        /// <summary>
        /// Holds relative blue intensity values for each data value bin. There should be 256 values in this array.
        /// </summary>
        public int[] BlueIntensity { get; set; } = new int[256];

        /// <summary>
        /// Holds opacity values for each data value bin. There should be 256 values in this array.
        /// </summary>
        public int[] Opacity { get; set; } = Enumerable.Repeat(255, 256).ToArray();

        /// <summary>
        /// Projections
        /// </summary>
        public PctiContinuousColorTableProjections Projection { get; set; }
    }
}
