/*
 * Provides a culture-independent check for whether text is numeric, plus enums used by import and
 * export code: local projection kinds, save outcomes, byte-backed LAS point classes with display
 * text in Description attributes, and multiplane point roles. The helper keeps no state.
 */
using System.ComponentModel;
using System.Globalization;

namespace ImportExportLib
{
    public static class ImportExportHelper
    {
        /// <summary>Whether the text is a number (a whole number when integerOnly), in the invariant culture.</summary>
        public static bool isNumeric(string text, bool integerOnly)
        {
            // With integerOnly the text must fit an int, so "1.0" and "3000000000" both give
            // false. Otherwise the Float style accepts a sign, a decimal point and an exponent, so
            // "1e3" gives true, while the invariant culture makes "1,5" fail. Surrounding
            // whitespace is accepted in both modes, and null gives false.
            return integerOnly
                ? int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }
    }

    public enum LocalProjectionTypes { Orthographic, LambertAzimuthalEqualArea, TranverseMercator };
    public enum SaveQuareNoFileResults { Success, FailedDueToSizeConstraints, Failed };

    /// <summary>
    /// Each member's byte value is its stored class code, so renumbering a member changes what is
    /// read and written.
    /// </summary>
    public enum LasPointClasification : byte
    {
        [Description("Created, never classified")]
        CreatedNeverClassified = 0,

        [Description("Unclassified")]
        Unclassified = 1,

        [Description("Ground")]
        Ground = 2,

        [Description("Low Vegetation")]
        VegLow = 3,

        [Description("Medium Vegetation")]
        VegMedium = 4,

        [Description("High Vegetation")]
        VegHigh = 5,

        [Description("Building")]
        Building = 6,

        [Description("Low Point(noise)")]
        NoiseLowPoint = 7,

        [Description("Reserved")]
        Reserved = 8,

        [Description("Water")]
        Water = 9,

        [Description("Rail")]
        Rail = 10,

        [Description("Road Surface")]
        Road = 11,

        /// <summary>
        /// This has the same description text as Reserved, so a Description string cannot be mapped
        /// back to a single value.
        /// </summary>
        [Description("Reserved")]
        Reserved2 = 12,

        [Description("Wire – Guard(Shield)")]
        WireGuard = 13,

        [Description("Wire – Conductor(Phase)")]
        WireConductor = 14,

        [Description("Transmission Tower")]
        TransmissionTower = 15,

        [Description("Wire - Structure Connector(e.g.Insulator)")]
        WireStructureConnector = 16,

        [Description("Bridge Deck")]
        BridgeDeck = 17,

        [Description("High Noise")]
        NoiseHigh = 18,

        [Description("Overhead Structure")]
        OverheadStructure = 19,

        [Description("Ignored Ground")]
        IgnoredGround = 20,

        [Description("Snow")]
        Snow = 21,

        [Description("Temporal Exclusion")]
        Temporal = 22,
    }
}

namespace ImportExportLib.QuareNo.Multiplane
{
	public enum MultiplanePointType { MasterBenchmark, Benchmark, Boundary, Internal, Unknown }
}
