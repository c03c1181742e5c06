/*
 * Drives a map page. When loaded, it starts or clears background satellite imagery for the grid
 * extent, redraws point, drain and boundary labels, and rebuilds guide lines during the guideline
 * wizard step. In edit mode it deletes the selected reference point or region and prunes that
 * region's contours. It then redraws the earthwork, stamps the time and raises the design-changed
 * notice, in that order. Tracker events on the longitudinal plot record the hit series so that
 * clicks snap to it. Drain lines are watched so their changes recoerce the plot, and a
 * water-depression overlay is computed off the UI thread and slotted into the image list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using Xceed.Wpf.Toolkit;
using System.Windows.Media.Imaging;
using HelixToolkit.Wpf;
using OxyPlot.Wpf;
using System.Windows.Shapes;
using System.Windows.Threading;
using MapLib;
using Microsoft.Win32;
using OxyPlot;
using TrackMap3D;
using SurfaceLib.HelperCode;
using CommonLib.Comms.GPSModels;
using Ookii.Dialogs.Wpf;
using OxyPlot.Series;
using Shapes2DHelper;
using Matrix = System.Windows.Media.Matrix;
using System.Windows.Documents;
using WelveRix.Helpers;
using GeoImageLib;
using GeoImageLib.GeoImages;
using NGettext.Wpf;
using Size = System.Windows.Size;
using Point = System.Windows.Point;

namespace WelveRix.Views.Windows
{
    /// <summary>
    /// Interaction logic for MapperPage_Vellezo.xaml
    /// </summary>
    public partial class MapperPage_Vellezo : NotifyableUserControl
    {
        /// <summary>
        /// Cancels the imagery load started by the previous OnLoaded. It is cancelled, disposed and
        /// replaced on every load, and set to null when imagery is off or the grid extent is empty.
        /// </summary>
        private CancellationTokenSource satelliteImageryToken;

        private void MapperPage_Vellezo_OnLoaded(object sender, EventArgs e)
        {
            // Imagery loads only when the licence state is exactly LicensedForOrgMember and
            // auto-load is on. This is read here on the UI thread, before the work moves to a
            // background task.
            var doSatelliteImagery = AppModel.Permissions.SatelliteImageryEnabled == Permission.Enabled &&
                                     AppModel.ApplicationSettings.AutoloadSatelliteImagery;
            // Cancels any earlier imagery load before starting the next, so only the newest
            // load holds a live token.
            satelliteImageryToken?.Cancel();
            satelliteImageryToken?.Dispose();
            satelliteImageryToken = null;
            CancellationToken token = default;
            if (doSatelliteImagery && !controlMap3d.GridExtent.IsEmpty)
            {
                satelliteImageryToken = new CancellationTokenSource();
                token = satelliteImageryToken.Token;
            }
            var loadImagery = satelliteImageryToken != null;
            _= Task.Run(() =>
            {
                if (loadImagery)
                {
                    var rect = new Rect(controlMap3d.GridExtent.X, controlMap3d.GridExtent.Y,
                        controlMap3d.GridExtent.Width, controlMap3d.GridExtent.Height);
                    // Inflate grows every side by 150. A 1000 by 800 extent at (0,0) becomes 1300
                    // by 1100 starting at (-150,-150), so a margin of imagery around the grid is
                    // fetched.
                    rect.Inflate(150,150);
                    SurfaceModelChooserWindow.AddSatelliteImagery(rect, token);
                }
                else
                    SurfaceModelChooserWindow.ClearSatelliteImagery();
                
                return Task.CompletedTask;
            });

            // Drain and boundary labels are redrawn with the same arguments as their last draw, so
            // a reload repeats the previous drawing choices.
            RedrawPointLabels(true);
            RedrawDrainLabels(_lastDrainLabelsRedrawnWith);
            RedrawBoundaryLabels(_lastBoundaryLabelsRedrawnWith);

            if( ProjectVariables.Guides.Count > 0 && ProjectVariables.Temp.CurrentWizardStep == LorvaLioWizardSteps.SelectSurfaceAndDesignGuidelines)
            {
                
                // Half the extent's diagonal, which is the radius from the centre to a corner. A
                // 600 by 800 extent gives a diagonal of 1000 and a distance of 500.
                double distanceFromCenter = Math.Sqrt(Math.Pow(controlMap3d.GridExtent.Width, 2) + Math.Pow(controlMap3d.GridExtent.Height, 2))/2;
                // These static values are all set before makeGuideLines, which is called last and
                // works from them.
                GuideLineWindow.DistanceFromCenterOfMap = distanceFromCenter;
                GuideLineWindow.CenterOfmap = new Point(controlMap3d.GridCenter.X, controlMap3d.GridCenter.Y);
                GuideLineWindow.PointMin = new Point(controlMap3d.GridExtent.Left, controlMap3d.GridExtent.Top);
                GuideLineWindow.PointMax = new Point(controlMap3d.GridExtent.Right, controlMap3d.GridExtent.Bottom);
                GuideLineWindow._appModel = AppModel;
                GuideLineWindow.makeGuideLines(true);
            }
            
        }

        public void DeletePoint(PointOfInterest pointOfInterest)
        {
            // Matches on exact equality of both coordinates. Every reference point at that
            // position is removed, and a point whose stored values differ by any rounding is kept.
            ProjectVariables.ReferencePoints.RemoveAll(n => (n.Easting == pointOfInterest.Pt.X)&& (n.Northing == pointOfInterest.Pt.Y));
        }
        private void controlMap3d_DeleteItem1(MouseCommandArguments obj)
        {
            // Deletion is ignored outside edit mode, for both points and regions.
            if (!isEditMode) return;
            if (SelectedItem is PointOfInterest pointOfInterest)
            {
                DeletePoint(pointOfInterest);
                ProjectVariables.RedrawWorkingEarthwork();
                ProjectVariables.TimeStampNow();
                AppModel.ActiveDesignChanged();
            }
            else if (SelectedItem is PolyRegion regionItemToDelete)
            {
                // Without the boundary contour sets there is nothing to prune, so the region is
                // left in place and nothing is redrawn.
                if (ProjectVariables?.BoundariesTrianglesIndices is null)
                    return;

                // Runs synchronously on the UI thread, so the contour lists are pruned before the
                // region itself is removed below.
                Dispatcher.Invoke(() =>
                {
                    void checkIfNull(ContourCollection contourCollection)
                    {
                        if (contourCollection is null) return;

                        // Keeps only contours that have a non-empty line and belong to another
                        // region. A new list is built rather than editing the old one in place.
                        contourCollection.Contours =
                            contourCollection.Contours?.Where(v =>
                                    v?.Line is not null && v.Line.Any() &&
                                    v.RegionId != regionItemToDelete.Id)
                                .ToList();

                        if (contourCollection is not null && contourCollection.Contours?.Any() != true)
                            contourCollection = null;
                    }
                    checkIfNull(ProjectVariables.BoundariesTrianglesIndices.BadgirtSci3dContours);
                    checkIfNull(ProjectVariables.BoundariesTrianglesIndices.PointsNoBadgirtSci3dContours);
                    checkIfNull(ProjectVariables.BoundariesTrianglesIndices.SelectedContourCollectionSci3d);
                    checkIfNull(ProjectVariables.BoundariesTrianglesIndices.SelectedContourCollectionWithDAsSci3d);
                    checkIfNull(ProjectVariables.BoundariesTrianglesIndices.UnselectedContours3d);
                    
                });

                ProjectVariables.PolyRegions.Remove(regionItemToDelete);

                SelectedItem = null;
                // A cut-and-flatten area tied to the deleted region is dropped as well, matched by
                // region id.
                if (ProjectVariables.CutFlattenAreaRegion?.RegionId == regionItemToDelete.Id)
                    ProjectVariables.CutFlattenAreaRegion = null;

                // The flag is flipped, not set, so each deletion changes its value and anything
                // watching it sees a change.
                ProjectVariables.Temp.RedrawDeleteButtonFlag = !ProjectVariables.Temp.RedrawDeleteButtonFlag;
                // The returned task is not awaited, so the redraw and change notice below run
                // without waiting for it.
                _ = ProjectVariables.RemoveOldSci3dContour();
                ProjectVariables.RedrawWorkingEarthwork();
                ProjectVariables.TimeStampNow();
                AppModel.ActiveDesignChanged();
            }
        }

        private void oxyPlotLongitudinalSection_MouseDown(object sender, OxyPlot.OxyTouchEventArgs e)
        {
            if(currentTrackerLine != null)
            {
                // Snaps to the nearest point on the series last reported by the tracker. The false
                // argument asks OxyPlot for the nearest data point rather than an interpolated
                // one.
                var hitResult = currentTrackerLine.GetNearestPoint(e.Position, false);
                if(hitResult != null)
                {
                    model.PlotView.ShowTracker(hitResult);
                }
            }

            // Marking the event handled in tracker mode keeps the plot's own mouse handling from
            // acting on the click.
            e.Handled = TrackerMode;
        }

        /// <summary>
        /// The series from the latest tracker hit, or null once the tracker reports no series. It
        /// is read by the mouse-down handler.
        /// </summary>
        OxyPlot.Series.Series currentTrackerLine;
        private void oxyPlotControl_TrackerChanged(object sender, OxyPlot.TrackerEventArgs e)
        {
            if(e.HitResult?.Series != null)
            {
                currentTrackerLine = e.HitResult.Series;
            }
            else
            {
                currentTrackerLine = null;
            }
        }

        PlotModel model;

        /// <summary>
        /// Subscribes to every change on a drain line. It recoerces LongitudinalPlotProperty on
        /// dependencyObject when the profile changes, or on any change while a surface-drain design
        /// is active.
        /// </summary>
        private static void WatchDrainLine(MapperPage_Vellezo _this, DrainLine line, DependencyObject dependencyObject)
        {
            line.PropertyChanged += (o, c) =>
            {
                // Captured once per event, so the background task and the UI callback both see the
                // same value.
                bool isApplyingDrains = _this.ProjectVariables.Temp.CurrentDesignType == LorvaLioDesignTypes.SurfaceDrains;
                if (c.PropertyName == nameof(DrainLine.DrainProfile) || isApplyingDrains)
                {
                    Task.Run(() =>
                    {
                        // Drops the event if another task already holds this line, so bursts of
                        // changes do not stack up redraws.
                        if (!Monitor.TryEnter(line))
                            return;
                        try
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // Outside drain application, a new non-null profile recoerces the
                                // plot at once and skips the raster check.
                                if (!isApplyingDrains && c.PropertyName == nameof(DrainLine.DrainProfile) && line.DrainProfile != null)
                                {
                                    dependencyObject.CoerceValue(LongitudinalPlotProperty);
                                    return;
                                }

                                var layer = _this.ProjectVariables.Temp.UseDesignSurface
                                    ? SurfaceLayerTypesV2.DesignElevation
                                    : SurfaceLayerTypesV2.ExistingElevation;
                                // While drains are being applied, the raster from before this step
                                // is used; otherwise the current one is used. With no raster for
                                // the layer, nothing is redrawn.
                                var rasters = isApplyingDrains
                                    ? _this.ProjectVariables?.SurfaceRasterStoresHistory?.Previous
                                    : _this.Rasters;
                                var raster = rasters?.GetValueIfExist(layer);
                                if (raster is null)
                                    return;

                                // Only the line currently plotted triggers a recoerce.
                                if (line == _this.DrainToPlot)
                                    dependencyObject.CoerceValue(LongitudinalPlotProperty);
                            });
                        }
                        finally
                        {
                            Monitor.Exit(line);
                        }
                    });
                }
            };
        }

        /// <summary>
        /// Returns early without the licence. For non-elevation layers it removes the overlay, and
        /// when drawing is skipped it only hides the overlay. Otherwise it fills depressions in the
        /// background and inserts a new overlay where the old one was.
        /// </summary>
        private async void RedrawWaterDepression()
        {
            if (AppModel.Permissions.WaterDepressionEnabled != Permission.Enabled)
                return;

            var existingOverlay = ProjectVariables.Temp.Images.FirstOrDefault(i => i.AnnotationType == AnnotationTypes.WaterDepression);
            // Cancels a computation still running from an earlier call before this call decides
            // what to do.
            _waterDepressionToken?.Cancel();

            var layer = CurrentTextureLayer;
            // Any layer other than an elevation model or one of the two slope layers removes the
            // overlay and resets the skip flag.
            if (!TCI.SurfaceLayerTypeIsElevationModel(layer) && layer != SurfaceLayerTypesV2.ExistingSlope && layer != SurfaceLayerTypesV2.AsAppliedSlope)
            {
                getExistingOverlayInfoAndRemove(AnnotationTypes.WaterDepression, true);
                ProjectVariables.Temp.SkipDrawingWaterDepression = false;
                return;
            }

            var name = Translation._(AnnotationTypes.WaterDepression.Description());
            // Depressions are computed from heights, so slope layers switch to their matching
            // elevation layer and the name records which one.
            if (layer == SurfaceLayerTypesV2.ExistingSlope)
            {
                layer = SurfaceLayerTypesV2.ExistingElevation;
                name += Translation._(" for elevation");
            }
            else if (layer == SurfaceLayerTypesV2.AsAppliedSlope)
            {
                layer = SurfaceLayerTypesV2.AsAppliedElevation;
                name += Translation._(" for as applied elevation");
            }

            // With the skip flag set and an overlay already present, the overlay is only made
            // fully transparent and redrawn, without recomputing.
            if (ProjectVariables.Temp.SkipDrawingWaterDepression && existingOverlay != null)
            {
                existingOverlay.Transparency = 0;
                existingOverlay.ForceRedraw = true;
                return;
            }

            WriteableBitmap waterDepressionBitmap = null;
            try
            {
                _waterDepressionToken?.Dispose();
                _waterDepressionToken = null;
                _waterDepressionToken = new CancellationTokenSource();
                var token = _waterDepressionToken.Token;

                var sourceRasterstore = Rasters?.GetValueIfExist(layer);
                if (sourceRasterstore is null)
                    return;

                RasterStoreFast depressionRaster = null;
                await Task.Run(() =>
                {
                    // Filling raises each pit to its spill level. Taking the difference from the
                    // source grid leaves the water depth per cell, such as 0.3 where a cell at
                    // 100.9 is filled to 101.2.
                    depressionRaster = DepressionFiller.FillDepressions(sourceRasterstore, null, token);
                    depressionRaster.Grid = GridHelpers.SubtractGridsToNewGrid(depressionRaster.Grid, sourceRasterstore.Grid, depressionRaster.NullValue);
                    depressionRaster.ContinuousColorTable = ColorTablesLib.DefaultWaterDepthContinuousColorTable();
                    // Cells with zero depth become the raster's null value, so only ponded cells
                    // carry depth values into the bitmap.
                    depressionRaster.Grid = GridHelpers.ReplaceValueInPlace(depressionRaster.Grid, 0, depressionRaster.NullValue);
                    waterDepressionBitmap = RasterBitmapHelpers.CreateBitmapUsingContinuousColors(depressionRaster, true);
                });

                // Stored only when this call has not been cancelled by a later one.
                token.ThrowIfCancellationRequested();
                ProjectVariables.Temp.DepressionsRaster = depressionRaster;

                // Removing the old overlay returns its list position and transparency, so the new
                // overlay takes the same place with the same look.
                var (index, transparency) = getExistingOverlayInfoAndRemove(AnnotationTypes.WaterDepression, true);
                // When the index is 0, the overlay goes just after the satellite imagery if that
                // exists. Satellite imagery at index 2 gives index 3.
                if (index == 0)
                {
                    var satelliteOverlay = ProjectVariables.Temp.Images.FirstOrDefault(i => i.AnnotationType == AnnotationTypes.SatelliteImagery);
                    if (satelliteOverlay != null)
                        index = ProjectVariables.Temp.Images.IndexOf(satelliteOverlay) + 1;
                }

                // If the skip flag was set while computing, the new overlay is still added but
                // fully transparent.
                if (ProjectVariables.Temp.SkipDrawingWaterDepression)
                    transparency = 0;

                var overlay = new OverlayImage
                {
                    Path = name,
                    AnnotationType = AnnotationTypes.WaterDepression,
                    Image = new GeoTiff
                    {
                        Name = name,
                        UtmNS = ProjectVariables.UtmNS,
                        UtmZone = ProjectVariables.UtmZone,
                        Bitmap = waterDepressionBitmap,
                        Extent = sourceRasterstore.Envelope
                    },
                    Transparency = transparency
                };
                ProjectVariables.Temp.Images.Insert(index, overlay);
                SurfaceModelChooserWindow.refreshImageList();
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
