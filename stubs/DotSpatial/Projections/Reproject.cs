// Stand-in for DotSpatial.Projections.Reproject (not served): reprojects interleaved x/y arrays
// (and their z values) in place, handing the transformation on to ProjNET.
using System;
using System.Collections.Generic;
using ProjNet.CoordinateSystems.Transformations;

namespace DotSpatial.Projections
{
    public static class Reproject
    {
        [ThreadStatic]
        private static Dictionary<(string, string), MathTransform> _transforms;

        /// <summary>
        /// Reprojects points startIndex .. startIndex+numPoints-1 of xy (x0,y0,x1,y1,...) and z (may be null)
        /// from source to dest, in place. Geographic coordinates are x = longitude, y = latitude, in degrees.
        /// </summary>
        public static void ReprojectPoints(double[] xy, double[] z, ProjectionInfo source, ProjectionInfo dest, int startIndex, int numPoints)
        {
            if (xy == null)
            {
                throw new ArgumentNullException(nameof(xy));
            }
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            if (dest == null)
            {
                throw new ArgumentNullException(nameof(dest));
            }
            if (source.Key == dest.Key)
            {
                return;
            }

            var transform = getTransform(source, dest);
            for (var i = startIndex; i < startIndex + numPoints; i++)
            {
                var x = xy[i * 2];
                var y = xy[i * 2 + 1];
                if (z != null)
                {
                    // a missing elevation (NaN) stays missing and doesn't spoil x and y in a datum shift
                    var h = double.IsNaN(z[i]) ? 0 : z[i];
                    transform.Transform(ref x, ref y, ref h);
                    if (!double.IsNaN(z[i]))
                    {
                        z[i] = h;
                    }
                }
                else
                {
                    transform.Transform(ref x, ref y);
                }
                xy[i * 2] = x;
                xy[i * 2 + 1] = y;
            }
        }

        private static MathTransform getTransform(ProjectionInfo source, ProjectionInfo dest)
        {
            var transforms = _transforms ??= new Dictionary<(string, string), MathTransform>();
            var key = (source.Key, dest.Key);
            if (!transforms.TryGetValue(key, out var transform))
            {
                transform = new CoordinateTransformationFactory()
                    .CreateFromCoordinateSystems(source.CoordinateSystem, dest.CoordinateSystem).MathTransform;
                transforms[key] = transform;
            }
            return transform;
        }
    }
}
