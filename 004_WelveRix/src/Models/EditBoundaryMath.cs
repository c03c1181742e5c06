using System.Collections.Generic;
using System.Linq;
using ClipperLib;
using CommonLib;

namespace WelveRix.Models
{
    /// <summary>
    /// Grows or shrinks boundary polygons (in whole units) by a distance, through Clipper's polygon offsetting.
    /// </summary>
    public static class EditBoundaryMath
    {
        public static IEnumerable<List<IntBoundaryPoint>> OffsetPolygons(List<List<IntBoundaryPoint>> polygons, double delta, JoinBoundaryType joinType)
        {
            var offset = new ClipperOffset();
            foreach (var polygon in polygons)
            {
                offset.AddPath(polygon.Select(p => new IntPoint(p.X, p.Y)).ToList(), toJoinType(joinType), EndType.etClosedPolygon);
            }

            var solution = new List<List<IntPoint>>();
            offset.Execute(ref solution, delta);
            return solution.Select(path => path.Select(p => new IntBoundaryPoint(p.X, p.Y)).ToList());
        }

        private static JoinType toJoinType(JoinBoundaryType joinType)
        {
            switch (joinType)
            {
                case JoinBoundaryType.jtSquare: return JoinType.jtSquare;
                case JoinBoundaryType.jtRound: return JoinType.jtRound;
                default: return JoinType.jtMiter;
            }
        }
    }
}
