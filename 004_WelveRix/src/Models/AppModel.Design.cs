using CommonLib.HelperCode;
using MapLib;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using WelveRix.Helpers;

namespace WelveRix.Models
{
    public partial class AppModel
    {
        private const int ApplyDrainsProgressStageIndex = 0;
        private readonly Dictionary<int, int> _lastReportedProgressByStage = new Dictionary<int, int>();

        /// <summary>
        /// Drops the current surface layers, the auto drains and the levees without asking anything, then surfaces the points
        /// again; with <paramref name="deleteOnly"/> the points are not surfaced again.
        /// </summary>
        public Task UnattendedSurfacing(bool deleteOnly) => RecreateLevels(true, deleteOnly);

        /// <summary>
        /// The design was edited on the map: cut/fill and the earthworks statistics follow it.
        /// </summary>
        public void ActiveDesignChanged()
        {
            CutFill.Calculate(this);
            DesignStatsCalculator.GenerateAndLogStats(this);
        }

        /// <summary>
        /// Warns when the design reaches outside the surveyed surface, or has holes where the survey has heights:
        /// those cells are left out of the report's volumes.
        /// </summary>
        public void CheckForOOBorHoleDetectionAlarms()
        {
            var rasters = ProjectVariables.SurfaceRasterStoresHistory?.Current;
            var design = rasters?.GetValueIfExist(SurfaceLayerTypesV2.Design);
            var elevation = rasters?.GetValueIfExist(SurfaceLayerTypesV2.Elevation);
            if (design == null || elevation == null || !GridHelpers.AreGridsSameSize(design.Grid, elevation.Grid))
            {
                return;
            }

            var (outside, holes) = countOutOfBoundsAndHoles(design.Grid, design.NullValue, elevation.Grid, elevation.NullValue);
            if (outside > 0 || holes > 0)
            {
                MessageBoxHelper.ShowNonblocking(Translation._("The design has {0} cells outside the surveyed surface and {1} holes inside it. These cells are not counted in the report.", outside, holes), Translation._("Caution"));
            }
        }

        internal static (int outside, int holes) countOutOfBoundsAndHoles(double[,] design, double designNull, double[,] elevation, double elevationNull)
        {
            int outside = 0, holes = 0;
            for (var x = 0; x < design.GetLength(0); x++)
            {
                for (var y = 0; y < design.GetLength(1); y++)
                {
                    var hasDesign = design[x, y] != designNull && !double.IsNaN(design[x, y]);
                    var hasElevation = elevation[x, y] != elevationNull && !double.IsNaN(elevation[x, y]);
                    if (hasDesign && !hasElevation)
                    {
                        outside++;
                    }
                    else if (!hasDesign && hasElevation)
                    {
                        holes++;
                    }
                }
            }

            return (outside, holes);
        }

        /// <summary>
        /// The crossings of other drains with <paramref name="drain"/>, with the design height each crossing has now.
        /// </summary>
        private IEnumerable<IntersectionInfo> DrainsWhichWillBeAffected(DrainLine drain)
        {
            var design = ProjectVariables.SurfaceRasterStoresHistory?.Current?.GetValueIfExist(SurfaceLayerTypesV2.Design);
            var drains = ProjectVariables.CurrentDrains ?? Enumerable.Empty<DrainLine>();
            return IntersectionInfo.CalcIntersections(drain, drains, design);
        }

        /// <summary>
        /// Shows the progress of a stage of work, leaving out changes smaller than <paramref name="minimumProportion"/>.
        /// </summary>
        private void ProgressChangedIfMoreThanProportionIndicated(object sender, ProgressChangedEventArgs e, int stageIndex, double minimumProportion)
        {
            lock (_lastReportedProgressByStage)
            {
                if (_lastReportedProgressByStage.TryGetValue(stageIndex, out var last) && e.ProgressPercentage < 100 &&
                    Math.Abs(e.ProgressPercentage - last) < minimumProportion * 100)
                {
                    return;
                }

                _lastReportedProgressByStage[stageIndex] = e.ProgressPercentage;
            }

            BusyIndicationStatus.BusyIndicatorProgressValue = e.ProgressPercentage;
        }
    }
}
