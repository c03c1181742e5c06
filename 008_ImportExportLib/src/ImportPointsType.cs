/*
 * Kinds of imported points, valued in steps of ten; Drain (21) and the simplified survey (41) sit
 * beside Linework and ElevationSurvey.
 */
using System.ComponentModel;

namespace ImportExportLib
{
    public enum ImportPointsType
    {
        Marker = 10,
        Linework = 20,
        Drain = 21,
        Boundary = 30,
        [Description("Elevation Survey (Raw)")]
        ElevationSurvey = 40,
        [Description("Elevation Survey (Simplified)")]
        ElevationSurvey_Simplified = 41,
        Region = 60,
    }
}
