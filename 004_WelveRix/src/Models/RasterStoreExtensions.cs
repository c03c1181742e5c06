using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using MapLib;

namespace WelveRix.Models
{
    public static class RasterStoreExtensions
    {
        /// <summary>
        /// The largest height difference between the raster and the project's selected survey points,
        /// or null when no selected point lies on the raster.
        /// </summary>
        public static double? GetVerticalErrorFromSelectedPoints(this RasterStoreFast raster)
        {
            var points = AppModel.Instance.ProjectVariables.Temp.SelectedElevationList;
            if (raster == null || points == null)
            {
                return null;
            }

            var errors = points.Select(p => (p, z: raster.GetRasterValueClosestQuad(p)))
                .Where(e => e.z != raster.NullValue && !double.IsNaN(e.z) && !double.IsNaN(e.p.Z))
                .Select(e => Math.Abs(e.z - e.p.Z))
                .ToList();
            return errors.Any() ? errors.Max() : null;
        }

        /// <summary>
        /// For each cell of <paramref name="raster"/>, the distance (metres) from its centre to the nearest of the points
        /// (UTM), found cell by cell within <paramref name="distance"/>; cells further away hold float.MaxValue.
        /// </summary>
        public static float[,] MakeProximityMapByPixels(this IEnumerable<Point> points, float distance, RasterStoreFast raster, CancellationToken cancellationToken = default)
        {
            var columns = raster.ColumnCount;
            var rows = raster.RowCount;
            var result = GridHelpers.InitializeGridWithValue(columns, rows, float.MaxValue);
            var cellSize = raster.CellWidth;
            var reach = (int)Math.Ceiling(distance / cellSize);
            var envelope = raster.Envelope;
            foreach (var point in points)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var centre = GridHelpers.GetGridLocation(envelope, raster.Grid, point);
                for (var c = Math.Max(0, centre.X - reach); c <= Math.Min(columns - 1, centre.X + reach); c++)
                {
                    for (var r = Math.Max(0, centre.Y - reach); r <= Math.Min(rows - 1, centre.Y + reach); r++)
                    {
                        var x = envelope.X + (c + 0.5) * cellSize;
                        var y = envelope.Bottom - (r + 0.5) * raster.CellHeight;
                        var d = (float)Math.Sqrt((x - point.X) * (x - point.X) + (y - point.Y) * (y - point.Y));
                        if (d <= distance && d < result[c, r])
                        {
                            result[c, r] = d;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Fills the pinholes surfacing leaves inside a surface: each pass gives every empty cell whose eight neighbours all
        /// hold data the mean of those neighbours (on a plane, exactly the plane). The outer edge and larger gaps stay as they are.
        /// </summary>
        public static void Cromulenting(this RasterStoreFast raster, int passes)
        {
            var grid = raster.Grid;
            for (var pass = 0; pass < passes; pass++)
            {
                GridHelpers.CreepGridInPlaceBySinglePixel(grid, raster.NullValue, 8);
            }

            raster.Grid = grid;
        }
    }
}
