/*
 * An axis-aligned bounding box that grows as points, coordinate arrays, features or feature lists
 * are included. Every overload fans down to the single-point Include, which can first pass each
 * point through a transform. A private flag makes the first included point set all four bounds,
 * and later points only widen them. Transform maps the box into another coordinate system through
 * its four corners.
 */
using System;
using System.Collections.Generic;
using GeoImageLib.Vec2Image.CoordinateTransform;

namespace GeoImageLib.Vec2Image.DataSources
{
    public class Extent
    {
        /// <summary>
        /// False until a bound-setting constructor runs or the first Include; while it is false,
        /// the default zero bounds are replaced rather than widened.
        /// </summary>
        private bool _initialized;

        public Extent()
        {

        }

        public Extent(Extent extent)
        {
            MinX = extent.MinX;
            MaxX = extent.MaxX;
            MinY = extent.MinY;
            MaxY = extent.MaxY;
            _initialized = extent._initialized;
        }

        /// <summary>
        /// A zero-size box at one point that counts as initialized, so later Includes widen from
        /// it.
        /// </summary>
        public Extent(double x, double y)
        {
            MinX = x;
            MinY = y;
            MaxX = x;
            MaxY = y;
            _initialized = true;
        }

        public Extent(double minX, double minY, double maxX, double maxY)
        {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
            _initialized = true;
        }

        public double MinX { get; set; }
        public double MaxX { get; set; }
        public double MinY { get; set; }
        public double MaxY { get; set; }
        /// <summary>
        /// Clamped, so a box whose minimum exceeds its maximum reports 0 rather than a negative
        /// size.
        /// </summary>
        public double Width
        {
            get
            {
                var width = MaxX - MinX;
                return width >= 0 ? width : 0;
            }
        }
        public double Height
        {
            get
            {
                var height = MaxY - MinY;
                return height >= 0 ? height : 0;
            }
        }
        public double AspectRatio
        {
            get
            {
                // Returns 0 instead of dividing by a zero height, as for a box built from a single
                // point.
                return Height == 0 ? 0 : Width / Height;
            }
        }

        public double CenterX
        {
            get
            {
                return (MinX + MaxX) / 2;
            }
        }

        public double CenterY
        {
            get
            {
                return (MinY + MaxY) / 2;
            }
        }

        public void Include(double x, double y)
        {
            Include(x, y, null);
        }

        public void Include(double x, double y, ICoordinateTransform transform)
        {
            if (transform != null)
            {
                transform.Transform(ref x, ref y);
            }

            // The first point defines the box exactly; without this step the default zeros would
            // stay as a bound.
            if (!_initialized)
            {
                MinX = x;
                MaxX = x;
                MinY = y;
                MaxY = y;
                _initialized = true;
                return;
            }
            // While MinX ≤ MaxX, a value above MaxX cannot also be below MinX, so the else branch
            // is enough.
            if (x > MaxX)
            {
                MaxX = x;
            }
            else if (x < MinX)
            {
                MinX = x;
            }

            if (y > MaxY)
            {
                MaxY = y;
            }
            else if (y < MinY)
            {
                MinY = y;
            }
        }

        public void Include(double[] coordinates)
        {
            Include(coordinates, null);
        }

        public void Include(double[] coordinates, ICoordinateTransform transform)
        {
            if (coordinates == null)
            {
                return;
            }
            // Rounds the length down to even so a trailing unpaired value is ignored: length 7
            // gives 6, that is, three points.
            var pointCount = (coordinates.Length >> 1) << 1;
            for (var i = 0; i < pointCount; i += 2)
            {
                Include(coordinates[i], coordinates[i + 1], transform);
            }
        }

        public void Include(List<double[]> shapes)
        {
            Include(shapes, null);
        }

        public void Include(List<double[]> shapes, ICoordinateTransform transform)
        {
            if (shapes == null)
            {
                return;
            }
            foreach (var shape in shapes)
            {
                Include(shape, transform);
            }
        }

        public void Include(Feature feature)
        {
            Include(feature, null);
        }

        public void Include(Feature feature, ICoordinateTransform transform)
        {
            if (feature == null)
            {
                return;
            }
            foreach (var shape in feature.Parts)
            {
                Include(shape, transform);
            }
        }

        public void Include(List<Feature> features)
        {
            Include(features, null);
        }

        public void Include(List<Feature> features, ICoordinateTransform transform)
        {
            if (features == null)
            {
                return;
            }
            foreach (var feature in features)
            {
                foreach (var shape in feature.Parts)
                {
                    Include(shape, transform);
                }
            }
        }

        public Extent Transform(ICoordinateTransform transform)
        {
            // Corners as (x, y) pairs in the order (MinX,MinY), (MinX,MaxY), (MaxX,MaxY),
            // (MaxX,MinY).
            double[] temp = { MinX, MinY, MinX, MaxY, MaxX, MaxY, MaxX, MinY };
            temp = Utility.Transform(temp, transform);
            // The new MinX comes from the two MinX corners (indices 0 and 2), MinY from the two
            // MinY corners (1 and 7), MaxX from the MaxX corners (4 and 6) and MaxY from the MaxY
            // corners (3 and 5).
            return new Extent(Math.Min(temp[0], temp[2]), Math.Min(temp[1], temp[7]),
                Math.Max(temp[4], temp[6]), Math.Max(temp[3], temp[5]));
        }

        /// <summary>
        /// Overwrites the bounds in place, so every holder of this instance sees the new box.
        /// </summary>
        public void CopyFrom(Extent extent)
        {
            MinX = extent.MinX;
            MaxX = extent.MaxX;
            MinY = extent.MinY;
            MaxY = extent.MaxY;
        }
    }
}
