/*
 * Builds display names for DotSpatial projections. NiceName takes the first non-blank name from
 * the projection itself, then its geographic info, datum and spheroid, and trims a few known
 * fragments from it. ProjectionInfoHolder, which is marked obsolete, pairs a name given by the
 * caller with a projection and exposes the trimmed name through NiceName.
 */
using CommonLib;
using DotSpatial.Projections;
using System;
using System.Linq;

namespace ImportExportLib.ReprojectionHelpers
{
    [Obsolete("Don't use, just use a projectionInfo directly")]
    public class ProjectionInfoHolder
    {
        public ProjectionInfoHolder(string name, ProjectionInfo pi)
        {
            Name = name;
            Projection = pi;
        }
        public string Name { get; }
        public string CleanName { get { return Projection.NiceName(); } }
        public ProjectionInfo Projection { get; }
    }

    public static class ProjectionInfoExtentions
    {
        public static string NiceName(this ProjectionInfo projection)
        {
            string name = null;
            // Fallback order is projection, geographic info, datum, spheroid; when all four are
            // blank it logs the projection and returns null, so CleanName can be null.
            if (!string.IsNullOrWhiteSpace(projection.Name)) { name = projection.Name; }
            else if (!string.IsNullOrWhiteSpace(projection.GeographicInfo.Name)) { name = projection.GeographicInfo.Name; }
            else if (!string.IsNullOrWhiteSpace(projection.GeographicInfo.Datum.Name)) { name = projection.GeographicInfo.Datum.Name; }
            else if (!string.IsNullOrWhiteSpace(projection.GeographicInfo.Datum.Spheroid.Name)) { name = projection.GeographicInfo.Datum.Spheroid.Name; }
            else { Telemetry.Info("Completely blank projection encountered", ("value", projection)); return name; }


            // Trimming runs before underscores become spaces because each pattern contains
            // underscores, e.g. "WGS_1984_UTM_Zone_55S" becomes "UTM_Zone_55S" and then "UTM Zone
            // 55S".
            if (name.StartsWith("GCS_")) { name = name.Substring("GCS_".Length); }
            if (name.Contains("_D1983UTMZone")) { name = name.Replace("_D1983UTMZone", "_"); }
            if (name.Contains("WGS_1984_")) { name = name.Replace("WGS_1984_", ""); }
            name = name.Replace("_", " ");
            return name;
        }


    }
}
