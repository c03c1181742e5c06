/*
 * Finds the master bench among markers, and tests whether a point is invalid or lies far outside a
 * rectangle.
 */
using CommonLib.HelperCode;
using MapLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ImportExportLib
{
    static public class PointLabelHelpers
    {
        static int _tooFarDistance = 10000;
        static public bool MasterBenchExists(this IEnumerable<PointLabel> markers) => GetMasterBench(markers) != null;

        /// <summary>
        /// Returns the first marker whose trimmed label equals "MB" in any letter case, or null
        /// when none matches or markers is null.
        /// </summary>
        static public PointLabel GetMasterBench(this IEnumerable<PointLabel> markers)
        {
            foreach (var b in markers ?? Enumerable.Empty<PointLabel>())
            {
                if (b.IsMasterBench())
                {
                    return b;
                }
            }
            return null;
        }

        static public bool IsMasterBench(this PointLabel marker) => marker?.Label != null && marker.Label.Trim().Equals("MB", StringComparison.InvariantCultureIgnoreCase);

        static public bool IsFarAway(Rect rect, PointLabel pointLabel) => IsFarAway(rect, pointLabel.Position.ToPoint());

        /// <summary>
        /// True for an invalid point, a point with X or Y at or below zero, or a point more than
        /// 10000 units from a non-empty rect; an empty rect skips the distance test.
        /// </summary>
        static public bool IsFarAway(Rect rect, Point point) => !point.IsValid() || point.X <= 0 || point.Y <= 0 || (!rect.IsEmpty && (rect.DistanceTo(point) > _tooFarDistance));

    }
}
