using System;
using System.Collections.Generic;

namespace VelroRa.HelperCode.FileComponents {
    /// <summary>
    /// Holds the color attributes for a discrete layer.
    /// </summary>
    [Serializable]
    public class PctiColorTablesDiscrete {
        /// <summary>
        /// The list of <see cref="PctiColorTableEntry"/>s.
        /// </summary>
        public List<PctiColorTableEntry> ColorTableEntries { get; set; }
    }
}
