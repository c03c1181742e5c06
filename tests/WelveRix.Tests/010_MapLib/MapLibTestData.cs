using System;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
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

        /// <summary>40 m west to east, ground falling 1 % with a 0.4 m hump in the middle, and a multi-fit drain along its middle row.</summary>
        public static (RasterStoreFast ground, DrainLine drain) HumpAndDrain(int rows)
        {
            var ground = Raster(40, rows, 1, (x, y) => 100 - 0.01 * x + (x >= 15 && x < 25 ? 0.4 : 0));
            var y0 = ground.Envelope.Y + rows / 2.0;
            var drain = new DrainLine
            {
                Name = "D1",
                CreateMethod = DrainCreateMethod.MultiFit,
                MultiFitMinSlopeAsPercent = 0.1,
                MultiFitMaxSlopeAsPercent = 2,
                MultiFitCutFillRatio = 1,
                DrainBottomWidth = 2,
                Points = new[] { new XYZPoint(ground.Envelope.X + 0.5, y0, 0), new XYZPoint(ground.Envelope.X + 39.5, y0, 0) }.ToObservable()
            };
            return (ground, drain);
        }
    }
}
