using System;

namespace VelroRa.HelperCode.FileComponents {
    /// <summary>
    /// Holds arbitrary data in a layer that may be pieces of data that are meant to be used
    /// by a specific application. The purpose of this class is to allow for future extensibility of the format.
    /// </summary>
    [Serializable]
    public class PctiExtendedData {
        /// <summary>
        /// The name or identifier of the custom value.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// The value of name.
        /// </summary>
        public string Value { get; set; } = string.Empty;
    }
}
