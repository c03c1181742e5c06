// Part of the stand-in for netDxf (not served): the HEADER section this stand-in writes.
namespace netDxf.Header
{
    internal static class HeaderVariables
    {
        /// <summary>The DXF version written: AutoCAD R12 (the entities LWPOLYLINE and ELLIPSE are R13+).</summary>
        public const string AcadVer = "AC1009";
    }
}
