/*
 * Adds an extension test for whether a DotSpatial projection uses a UTM transform; null returns
 * false.
 */
using DotSpatial.Projections;
using DotSpatial.Projections.Transforms;

namespace ImportExportLib.Helpers
{
    public static class ProjectionInfoExtensions
    {
        public static bool IsUtm(this ProjectionInfo info)
        {
            return info?.Transform is UniversalTransverseMercator;
        }
    }
}
