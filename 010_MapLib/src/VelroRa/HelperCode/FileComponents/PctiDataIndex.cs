using System;
using System.Collections.Generic;

namespace VelroRa.HelperCode.FileComponents {
    /// <summary>
    /// Holds the index of the discrete data values of a layer.
    /// </summary>
    [Serializable]
    public class PctiDataIndex {
        /// <summary>
        /// What type of discrete data is held by this index.
        /// </summary>
        public IndexTypes IndexType { get; set; }

        /// <summary>
        /// Gets or sets the field names that go along with each of the discrete data index values.
        /// </summary>
        public List<string> IndexNames { get; set; } = new List<string>();

        /// <summary>
        /// Gets or sets the data types of the columns that have data in the data index.
        /// </summary>
        public List<PctiDataTypes> IndexDataType { get; set; } = new List<PctiDataTypes>();

        /// <summary>
        /// Hold a zero-based list of all possible values. When the data value in a layer's value array is 1, 
        /// the first value these index list should be displayed. When the data value in a layer's value array 
        /// is 2, the second value in the list should be displayed.
        /// </summary>
        public List<PctiDataIndexEntry> Index { get; set; }
    }

    /// <summary>
    /// Holds a single entry of a data index.
    /// </summary>
    [Serializable]
    public class PctiDataIndexEntry {
        /// <summary>
        /// ID of the field.
        /// </summary>
        public int Key { get; set; }

        /// <summary>
        /// Holds the data that go along with each index entry.
        /// </summary>
        public List<string> Value { get; set; }
    }
}
