/*
 * Rebuilds the project's elevation surfaces, or fills in layers derived from a design surface that
 * already exists. The rebuild path clears automatic drains, levees and the current surface layers,
 * then relies on the automatic search-radius step and on SurfaceDataPoints. The reuse path
 * recomputes nothing; it only patches missing layers and region rasters.
 */
using CommonLib;
using CommonLib.HelperCode;
using MapLib;
using NGettext.Wpf;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using static ImportExportLib.TCISaveFormat.LorvaLioProjectVariablesV2_JustWhatsSerialised;

namespace WelveRix.Models
{
    partial class AppModel
    {
        public async Task RecreateLevels(bool forceRecreate = false, bool deleteOnly = false)
        {
            var exisitingSurfaces = this.ProjectVariables.SurfaceRasterStoresHistory;
            // A missing OriginalDesign layer triggers a full rebuild, and the null-conditional
            // chain treats a missing history or current store the same way.
            if (forceRecreate || exisitingSurfaces?.Current?.GetValueIfExist(SurfaceLayerTypesV2.OriginalDesign) == null)
            {
                this.ProjectVariables.Drains?.RemoveAll(this.ProjectVariables.Drains.Where(d => d.IsAutodrain));
                this.DeleteAllLevees(false);
                this.ProjectVariables?.SurfaceRasterStoresHistory?.Current?.Clear();

                this.ProjectVariables.SurfacingSearchDistanceElevation = DEFAULT_SURFACING_SEARCH_DISTANCE;
                var combined = this.GetCombinedElevationPoints();
                // With deleteOnly, or with no elevation points, the method stops after clearing
                // and leaves the project with no surface layers.
                if (deleteOnly || combined == null || !combined.Any())
                {
                    return;
                }
                // Surfacing runs only when the radius step reports success.
                if (await this.AutoSetSurfaceSearchRadiusAsync(false))
                {
                    await this.SurfaceDataPoints(false);
                }
            }
            else
            {
                // Both layers are filled in one transaction, and only where they are missing. The
                // change map is built after the shifted layer has just been set, so it compares
                // that layer against OriginalDesign.
                exisitingSurfaces.Current.BeginTransaction();
                exisitingSurfaces.Current[SurfaceLayerTypesV2.DesignShiftedWithoutVolumeTreatments] = exisitingSurfaces.Current?.GetValueIfExist(SurfaceLayerTypesV2.DesignShiftedWithoutVolumeTreatments) ?? exisitingSurfaces.Current[SurfaceLayerTypesV2.OriginalDesign];
                exisitingSurfaces.Current[SurfaceLayerTypesV2.DesignChangedAre] = exisitingSurfaces.Current?.GetValueIfExist(SurfaceLayerTypesV2.DesignChangedAre) ??
                                                                                    RasterMorphs.CreateDifferenceMap(exisitingSurfaces.Current?.GetValueIfExist(SurfaceLayerTypesV2.DesignShiftedWithoutVolumeTreatments),
                                                                                    exisitingSurfaces.Current[SurfaceLayerTypesV2.OriginalDesign],
                                                                                    this.ApplicationSettings.ZeroCutFillRange,
                                                                                    this.ApplicationSettings.CutFillColorSchemeV2,
                                                                                    TCI.LayerNames[SurfaceLayerTypesV2.DesignChangedAre]);
                exisitingSurfaces.Current.EndTransaction();

                var regions = this.ProjectVariables?.PolyRegions;
                foreach (var region in regions ?? Enumerable.Empty<PolyRegion>())
                {
                    // A region without an output raster falls back to its source raster.
                    region.OutputRaster = region.OutputRaster ?? region.SourceRaster;
                }
                return;
            }
        }
    }
}
