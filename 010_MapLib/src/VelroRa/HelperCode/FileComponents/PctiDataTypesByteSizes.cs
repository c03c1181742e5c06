/*
 * Maps each fixed-width PctiDataTypes value to its byte count per stored value. This lets encoders
 * size output buffers; types with no entry, such as String and Bit, have no fixed size.
 */
using System.Collections.Generic;

namespace VelroRa.HelperCode.FileComponents {
    public class PctiDataTypesByteSizes {

        private static Dictionary<PctiDataTypes, int> _sizes;
        /// <summary>
        /// Built on the first read and then reused. Looking up a type that is missing from the
        /// table throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<PctiDataTypes, int> Sizes => _sizes 
            ?? (_sizes = new Dictionary<PctiDataTypes, int>() {
                {PctiDataTypes.Sbyte, 1 },
                {PctiDataTypes.Byte, 1 },
                {PctiDataTypes.Int16, 2 },
                {PctiDataTypes.Uint16, 2 },
                {PctiDataTypes.Int32, 4 },
                {PctiDataTypes.Uint32, 4 },
                {PctiDataTypes.Int64, 8 },
                {PctiDataTypes.Uint64, 8 },
                {PctiDataTypes.Float, 4 },
                {PctiDataTypes.Double, 8 },
                {PctiDataTypes.RGB24bit, 3 },
                {PctiDataTypes.ARGB32bit, 4 }
            });
    }
}
