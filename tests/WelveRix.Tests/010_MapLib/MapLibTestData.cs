using System;
using System.Windows;
using MapLib;

namespace WelveRix.Tests.MapLib
{
    /// <summary>Small rasters built in code for the MapLib tests.</summary>
    internal static class MapLibTestData
    {
        public const double Null = double.MaxValue;

        /// <summary>A raster of columns × rows cells of the given size, south-west corner at (x0, y0).</summary>
        public static RasterStoreFast Raster(int columns, int rows, double cellSize, Func<int, int, double> value, double x0 = 500000, double y0 = 6000000)
        {
            var raster = new RasterStoreFast(RasterDataTypes.Double, "test")
            {
                UTMZone = 55,
                UTMNS = "S",
                Envelope = new Rect(x0, y0, columns * cellSize, rows * cellSize)
            };
            var grid = new double[columns, rows];
            for (var x = 0; x < columns; x++)
            {
                for (var y = 0; y < rows; y++)
                {
                    grid[x, y] = value(x, y);
                }
            }
            raster.Grid = grid;
            return raster;
        }
    }
}
