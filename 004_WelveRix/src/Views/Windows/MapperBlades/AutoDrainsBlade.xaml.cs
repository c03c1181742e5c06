/*
 * The auto-drain blade: each map click starts a drain that follows the design (or existing)
 * surface downhill, cell by cell to the lowest neighbour, until it reaches a pit or leaves the
 * surface; the paths join the project's auto-drain tree, which makes the auto drain lines.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CommonLib.HelperCode;
using MapLib;
using WelveRix.Models;
using WelveRix.Singleton;

namespace WelveRix.Views.Windows.MapperBlades
{
    public partial class AutoDrainsBlade : UserControl
    {
        public AutoDrainsBlade()
        {
            InitializeComponent();
        }

        private static LorvaLioProjectVariablesV2 project => AppModel.Instance.ProjectVariables;

        private void showUpDownWindowWith2Decimals(object sender, RoutedEventArgs e) => CommunicationsHub.ShowCalculator(sender, 0.01, 0);

        private void checkDepressions_Click(object sender, RoutedEventArgs e)
        {
            CacheUtil.SetCachedValue(project.Temp.GetType() + ":" + nameof(project.Temp.SkipDrawingWaterDepression), project.Temp.SkipDrawingWaterDepression);
            CommunicationsHub.RequestWaterDepressionRedraw();
        }

        /// <summary>Traces a drain from the point downhill and adds it to the auto drains.</summary>
        public void AddDrainFrom(Point start)
        {
            var raster = project.CurrentRaster(SurfaceLayerTypesV2.Design) ?? project.CurrentRaster(SurfaceLayerTypesV2.Original);
            if (raster == null)
                return;
            var cell = raster.UTM2GridPoint_Obsolete(start);
            var path = TraceDownhill(raster.Grid, raster.NullValue, cell);
            if (path.Count < 2)
                return;
            project.AutoDrains.Tree ??= new AutoDrainTree();
            project.AutoDrains.Tree.Insert(path, raster);
            refreshDrains();
        }

        private void buttonDeleteAll_Click(object sender, RoutedEventArgs e)
        {
            project.AutoDrains.Tree = null;
            refreshDrains();
        }

        private static void refreshDrains()
        {
            project.Drains = project.AutoDrains.GetDrainLines(project.Drains?.Where(d => !d.IsAutodrain)).ToObservable();
            CommunicationsHub.ReqestDrainsRedraw();
        }

        /// <summary>
        /// Steepest descent over the grid ([x, y], null cells skipped): from the start cell it steps to
        /// the lowest of the eight neighbours while that is lower, and stops at a pit or the grid's edge.
        /// </summary>
        internal static List<Point<int>> TraceDownhill(double[,] grid, double nullValue, Point<int> start)
        {
            var path = new List<Point<int>>();
            int width = grid.GetLength(0), height = grid.GetLength(1);
            int x = start.X, y = start.Y;
            if (x < 0 || y < 0 || x >= width || y >= height || grid[x, y] == nullValue)
                return path;
            path.Add(new Point<int>(x, y));
            while (path.Count < width * height)
            {
                int bestX = -1, bestY = -1;
                var best = grid[x, y];
                for (var dx = -1; dx <= 1; dx++)
                    for (var dy = -1; dy <= 1; dy++)
                    {
                        int nx = x + dx, ny = y + dy;
                        if ((dx == 0 && dy == 0) || nx < 0 || ny < 0 || nx >= width || ny >= height || grid[nx, ny] == nullValue)
                            continue;
                        if (grid[nx, ny] < best)
                        {
                            best = grid[nx, ny];
                            bestX = nx;
                            bestY = ny;
                        }
                    }
                if (bestX < 0)
                    break;
                x = bestX;
                y = bestY;
                path.Add(new Point<int>(x, y));
            }
            return path;
        }
    }
}
