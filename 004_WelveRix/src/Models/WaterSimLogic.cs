using System;
using CommonLib.HelperCode;
using MapLib;

namespace WelveRix.Models
{
    /// <summary>
    /// Surface-water flow: a depth of rain is put on every cell, and each step moves water from cells to their lower
    /// neighbours (by the height of the water surface). Water that reaches the edge of the field, or a cell without
    /// data, runs off.
    /// </summary>
    public class WaterSimLogic : NotifyPropertyChanged
    {
        private double[,] _ground;
        private double _nullValue;
        private RasterStoreFast _waterRasterStore;
        private int _stepCount;

        /// <summary>Water depth per cell (metres); cells without ground hold the null value.</summary>
        public RasterStoreFast WaterRasterStore
        {
            get => _waterRasterStore;
            private set => setValue(ref _waterRasterStore, value);
        }

        /// <summary>The volume of rain put on the field (cubic metres).</summary>
        public double AppliedVolume { get; private set; }

        public int StepCount
        {
            get => _stepCount;
            private set => setValue(ref _stepCount, value);
        }

        public void Initialize(double rainDepth, RasterStoreFast terrain)
        {
            _ground = (double[,])terrain.Grid.Clone();
            _nullValue = terrain.NullValue;
            var water = new double[_ground.GetLength(0), _ground.GetLength(1)];
            for (var c = 0; c < water.GetLength(0); c++)
            {
                for (var r = 0; r < water.GetLength(1); r++)
                {
                    water[c, r] = hasGround(c, r) ? rainDepth : _nullValue;
                }
            }

            var store = terrain.Clone(water);
            store.RasterName = TCI.LayerNames.TryGetValue(SurfaceLayerTypesV2.WaterDepth, out var name) ? name : SurfaceLayerTypesV2.WaterDepth.ToString();
            store.ContinuousColorTable = ColorTablesLib.DefaultWaterDepthContinuousColorTable();
            WaterRasterStore = store;
            AppliedVolume = store.ZStatistics.Sum * store.CellArea;
            StepCount = 0;
        }

        public void ProcessNextIteration()
        {
            var water = WaterRasterStore.Grid;
            var columns = water.GetLength(0);
            var rows = water.GetLength(1);
            var next = (double[,])water.Clone();
            var dc = new[] { 1, -1, 0, 0 };
            var dr = new[] { 0, 0, 1, -1 };
            var drops = new double[4];
            for (var c = 0; c < columns; c++)
            {
                for (var r = 0; r < rows; r++)
                {
                    if (!hasGround(c, r) || water[c, r] <= 0)
                    {
                        continue;
                    }

                    var level = _ground[c, r] + water[c, r];
                    double totalDrop = 0, maxDrop = 0;
                    for (var k = 0; k < 4; k++)
                    {
                        var nc = c + dc[k];
                        var nr = r + dr[k];
                        // Beyond the field the water runs off as if the ground went on at this cell's height.
                        var neighbourLevel = hasGround(nc, nr) ? _ground[nc, nr] + water[nc, nr] : _ground[c, r];
                        drops[k] = Math.Max(0, level - neighbourLevel);
                        totalDrop += drops[k];
                        maxDrop = Math.Max(maxDrop, drops[k]);
                    }

                    if (totalDrop <= 0)
                    {
                        continue;
                    }

                    // Moving half the largest drop at most keeps the water from sloshing back and forth.
                    var outflow = Math.Min(water[c, r], maxDrop / 2);
                    next[c, r] -= outflow;
                    for (var k = 0; k < 4; k++)
                    {
                        var nc = c + dc[k];
                        var nr = r + dr[k];
                        if (drops[k] > 0 && hasGround(nc, nr))
                        {
                            next[nc, nr] += outflow * drops[k] / totalDrop;
                        }
                    }
                }
            }

            WaterRasterStore.Grid = next;
            StepCount++;
        }

        private bool hasGround(int c, int r) =>
            c >= 0 && r >= 0 && c < _ground.GetLength(0) && r < _ground.GetLength(1) && _ground[c, r] != _nullValue && !double.IsNaN(_ground[c, r]);
    }
}
