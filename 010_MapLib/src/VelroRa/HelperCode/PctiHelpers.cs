using VelroRa.HelperCode.FileComponents;

namespace VelroRa.HelperCode
{
    public static class PctiHelpers
    {
        /// <summary>
        /// The compression assumed when a document section is read back: not specified, so the
        /// reader tries the plain section first and then the compressed one.
        /// </summary>
        public static PctiCompressionMethods DocumentLoadCompressionMethod => PctiCompressionMethods.NotSpecified;
    }
}
