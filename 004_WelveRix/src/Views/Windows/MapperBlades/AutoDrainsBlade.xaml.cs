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
            var path = AutoDrainTracer.TraceDownhill(raster.Grid, raster.NullValue, cell);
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
    }
}
