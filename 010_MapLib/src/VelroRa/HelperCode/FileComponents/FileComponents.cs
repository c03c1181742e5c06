/*
 * Numbered option sets for a file's data derivative, index kind, layer combination, compression,
 * continuous colour-table projection and value type. All values are explicit, and some names are
 * aliases of existing values.
 */
namespace VelroRa.HelperCode.FileComponents
{
    public enum DataDerivativeTypes
    {
        Raw = 0,
        Surfaced = 1,
        SurfacedAndZoned = 2,
        Imagery = 3,
        Area = 4,
        /// <summary>
        /// Documented is another name for Surfaced (1).
        /// </summary>
        Documented = Surfaced
    }

    public enum IndexTypes
    {
        None = 0,
        Single = 1,
        Multiple = 2,
        NoIndex = None
    }

    public enum LayerCombinations
    {
        None = 0,
        RGB = 1,
        ARGB = 2,
        Subdivide = 3
    }

    public enum PctiCompressionMethods
    {
        None = 0,
        GZipStream = 1,
        NotSpecified = None,
        NoCompression = None,
        /// <summary>
        /// NotSpecified, NoCompression and None are one value, as are InlineGzipper and GZipStream,
        /// so parsing any of these names gives the same value.
        /// </summary>
        InlineGzipper = GZipStream
    }

    public enum PctiContinuousColorTableProjections
    {
        None = 0,
        PlusMinus1StandardDeviations = 1,
        PlusMinus2StandardDeviations = 2,
        PlusMinus3StandardDeviations = 3,
        PlusMinus1to99Percentile = 4,
        PlusMinus5to95Percentile = 5,
        PlusMinus10to90Percentile = 6,
        LogNormal = 7,
        SquareRoot = 8
    }

    public enum PctiDataTypes
    {
        /// <summary>
        /// String is 0, so a default PctiDataTypes reads as String; the numbers differ from
        /// RasterDataTypes, where Double is 5 and not 11.
        /// </summary>
        String = 0,
        Bit = 1,
        Sbyte = 2,
        Byte = 3,
        Int16 = 4,
        Uint16 = 5,
        Int32 = 6,
        Uint32 = 7,
        Int64 = 8,
        Uint64 = 9,
        Float = 10,
        Double = 11,
        RGB24bit = 12,
        ARGB32bit = 13
    }
}
