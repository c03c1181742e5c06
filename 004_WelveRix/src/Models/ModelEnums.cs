using System.ComponentModel;
using CommonLib.HelperCode;

namespace WelveRix.Models
{
    /// <summary>
    /// The mode the program runs the map window in.
    /// </summary>
    public enum LorvaLioModes
    {
        NormalMapperMode = 0,
        TerrainMode,
        ImplementControl,
        LeadLine,
        Vellezo
    }

    /// <summary>
    /// The text written on each contour (levee) line.
    /// </summary>
    public enum ContourLabelType
    {
        None = 0,
        Altitude,
        [Description("Line Index")] LineIndex,
        [Description("Line Id")] LineId
    }

    /// <summary>
    /// The length unit under which drain design holds drains to the shorter stretch.
    /// </summary>
    public static class ByteLengthType
    {
        public const LengthTypes CompleteZeroPointSeventyEight = LengthTypes.other;
    }

    public enum PdfPageSize
    {
        A4 = 0,
        Letter,
        Legal,
        A3,
        Tabloid,
        A2,
        A1,
        A0,
        A5,
        B5,
        B4
    }

    public enum EnvironmentNames
    {
        Production = 0
    }

    /// <summary>
    /// Where the program runs: this build is a production build.
    /// </summary>
    public static class ApplicationEnvironment
    {
        public static EnvironmentNames Name => EnvironmentNames.Production;
    }

    /// <summary>
    /// The end of the surface split line that is selected.
    /// </summary>
    public enum LineNodes
    {
        None = 0,
        A,
        B
    }
}
