using System;
using System.Windows;
using CommonLib.HelperCode;
using SurfaceLib.HelperCode;
using Xunit;

namespace WelveRix.Tests.ImportExportLib.SurfaceLib
{
    public class DirectionalBestFitTests
    {
        [Fact]
        public void FitsSlopesAlongAndAcrossTheDirectionAndKeepsAFixedOne()
        {
            // 2 % rise towards bearing 30, 1 % rise towards bearing 120, on 2 m cells
            var grid = new double[30, 20];
            for (var c = 0; c < 30; c++)
                for (var r = 0; r < 20; r++)
                {
                    var p = new Point(2 * c + 1, 40 - 2 * r - 1);
                    var along = p.X * Math.Sin(Math.PI / 6) + p.Y * Math.Cos(Math.PI / 6);
                    var across = p.X * Math.Cos(Math.PI / 6) - p.Y * Math.Sin(Math.PI / 6);
                    grid[c, r] = 20 + 0.02 * along + 0.01 * across;
                }
            grid[4, 4] = double.MaxValue;
            var fit = new ElevationGridToDirectionalPlaneOfBestFit(grid, new Rect(0, 0, 60, 40), double.MaxValue, 2);
            var completed = 0;
            fit.ProcessingCompletededEvent += _ => completed++;

            fit.CreateDirectionalPlaneOfBestFitUsingRegression(30, DirectionalBestFitMethods.AutoFit, DirectionalBestFitMethods.AutoFit, 0, 0,
                false, 0, 0, false, 0, 0, false, false, -1, 0.5);

            Assert.Equal(1, completed);
            Assert.Equal(2, fit.PrimaryPercentSlope, 9);
            Assert.Equal(1, fit.SecondaryPercentSlope, 9);
            Assert.Equal(grid[10, 10] + 0.5, fit.DirectionalPlaneOfBestFitGrid[10, 10], 9);
            Assert.Equal(double.MaxValue, fit.DirectionalPlaneOfBestFitGrid[4, 4]);

            fit.CreateDirectionalPlaneOfBestFitUsingRegression(30, DirectionalBestFitMethods.ManualSlope, DirectionalBestFitMethods.AutoFit, 3, 0,
                false, 0, 0, true, -0.5, 0.5, false, false, -1, 0);
            Assert.Equal(3, fit.PrimaryPercentSlope, 9);
            Assert.Equal(0.5, fit.SecondaryPercentSlope, 9);
        }
    }
}
