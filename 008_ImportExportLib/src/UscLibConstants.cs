using CommonLib.HelperCode;

namespace ImportExportLib
{
    internal static class UscLibConstants
    {
        /// <summary>The length unit assumed for imported values until the user picks another.</summary>
        public const InteropLengthUnits LengthInteropUnits = InteropLengthUnits.METER;
    }
}
