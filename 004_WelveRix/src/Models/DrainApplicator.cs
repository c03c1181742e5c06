using System;
using System.Collections.Generic;
using System.ComponentModel;
using CommonLib;
using CommonLib.HelperCode;
using MapLib;
using MapLib.DesignTools;
using WelveRix.Helpers;

namespace WelveRix.Models
{
    /// <summary>
    /// Cuts drains (and builds roads) into a design surface and puts the result in the project's design layer.
    /// </summary>
    public class DrainApplicator
    {
        /// <param name="surface">The surface the drains are cut into.</param>
        /// <param name="avoidSurface">The design the drains were laid out against (their profiles were fitted to it).</param>
        /// <param name="isProduction">In production a failure is logged and the design is left as it was; otherwise it is thrown.</param>
        /// <param name="cutFillRatio">The cut/fill ratio to balance the field to, NaN to leave it.</param>
        /// <param name="importVolume">The volume to import (positive) or export, 0 for none.</param>
        /// <param name="maximumDrainyness">The deepest cut (metres) a drain may make below the surface.</param>
        public void ApplyDrains(RasterStoreFast surface, RasterStoreFast avoidSurface, List<DrainLine> drains, bool isProduction, double cutFillRatio, double importVolume,
            double maximumDrainyness, ProgressChangedEventHandler progress)
        {
            var project = AppModel.Instance.ProjectVariables;
            var history = project.SurfaceRasterStoresHistory;
            try
            {
                var rasters = history.Current;
                var elevation = DispatcherHelper.RunOnUI(() => rasters.GetValueIfExist(SurfaceLayerTypesV2.Elevation));
                var drained = DrainSurface(surface, elevation, drains, cutFillRatio, importVolume, maximumDrainyness, progress);
                DispatcherHelper.RunOnUI(() =>
                {
                    var design = rasters.GetValueIfExist(SurfaceLayerTypesV2.Design);
                    if (design != null && (design == surface || GridHelpers.AreGridsSameSize(design.Grid, drained.Grid)))
                    {
                        design.Grid = drained.Grid;
                    }
                    else
                    {
                        drained.RasterName = TCI.LayerNames[SurfaceLayerTypesV2.Design];
                        rasters[SurfaceLayerTypesV2.Design] = drained;
                    }
                });
                CutFill.Calculate(AppModel.Instance, project);
            }
            catch (Exception e) when (isProduction && !(e is OperationCanceledException))
            {
                Telemetry.TrackException(e);
            }
            finally
            {
                endTransaction(history);
            }
        }

        /// <summary>
        /// The surface with the drains cut in: limited to <paramref name="maximumDrainyness"/> below the surface, then
        /// shifted to the cut/fill ratio and import volume against the existing ground.
        /// </summary>
        public static RasterStoreFast DrainSurface(RasterStoreFast surface, RasterStoreFast existingGround, IEnumerable<DrainLine> drains, double cutFillRatio, double importVolume,
            double maximumDrainyness, ProgressChangedEventHandler progress = null)
        {
            var output = surface.Clone();
            DrainDesign.CreateDrainsSurface(surface, output, drains, progress);

            var grid = output.Grid;
            var nullValue = output.NullValue;
            for (var x = 0; x < grid.GetLength(0); x++)
            {
                for (var y = 0; y < grid.GetLength(1); y++)
                {
                    var before = surface.Grid[x, y];
                    if (grid[x, y] != nullValue && before != surface.NullValue && before - grid[x, y] > maximumDrainyness)
                    {
                        grid[x, y] = before - maximumDrainyness;
                    }
                }
            }

            if (existingGround != null && (!double.IsNaN(cutFillRatio) || importVolume != 0) && GridHelpers.AreGridsSameSize(existingGround.Grid, grid))
            {
                CutFill.ApplyCutFillRatioAndImportVolume(existingGround.Grid, grid, nullValue, output.Envelope, cutFillRatio, importVolume);
            }

            output.Grid = grid;
            return output;
        }

        private static void endTransaction<T>(UndoRedoHistory<T> history) where T : INotifyPropertyChanged, ICloneable, new()
        {
            try
            {
                history.EndTransaction();
            }
            catch (Exception e)
            {
                // ApplyDrains opens the transaction before calling this; nothing is left to end otherwise.
                Telemetry.TrackException(e);
            }
        }
    }
}
