/*
 * Keeps one cursor marker's position and elevation in step with the selected list entry and the
 * current raster, and turns button clicks into marker deletes, moves, renames and new-marker
 * requests. Setting CurrentMarkerLocation first calls PointLabelNodeMovedCallback, then sets the
 * elevation by sampling CurrentRaster. If the raster has no value there, it takes the nearest
 * edge-tree node instead, or 0; with no raster (no surface yet), the nearest survey point's height.
 * When the raster itself changes, the elevation is sampled again.
 * The exception is when the selected marker already sits at exactly the current location and
 * elevation. Deletion goes through AppModel after a confirmation. Renames, change notifications
 * and new-marker windows are passed to CommunicationsHub.
 */
using WelveRix.Models;
using WelveRix.Singleton;
using CommonLib.HelperCode;
using ImportExportLib;
using MapLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CommonWindows.HelperCode;

#pragma warning disable IDE1006 // Naming Styles
namespace WelveRix.Views.Windows.MapperBlades
{
	public partial class PointLabelManager : NotifyableUserControl
    {
        public static readonly DependencyProperty AppModelProperty = DependencyProperty.Register(nameof(AppModel), typeof(AppModel), typeof(PointLabelManager), new PropertyMetadata(AppModel.Instance));
        public static readonly DependencyProperty CurrentRasterProperty = DependencyProperty.Register(nameof(CurrentRaster), typeof(RasterStoreFast), typeof(PointLabelManager), new PropertyMetadata((s, e) =>
        {
            var me = (PointLabelManager)s;
            // If the selected marker already sits at the current location and elevation, its
            // stored Z is kept rather than replaced by a sample from the new raster.
            if (me.SelectedPointLabel != null && me.SelectedPointLabel.Position == new XYZPoint(me.CurrentMarkerLocation, me.CurrentMarkerElevation)) return;
            var pt = me.CurrentMarkerLocation;
            // GetElevation returns null where the raster has no value, and then the nearest
            // edge-tree value is used instead.
            me.CurrentMarkerElevation = me.CurrentRaster.GetElevation(pt) ?? me.getNearestElevation();
        }));
        public static readonly DependencyProperty CurrentMarkerLocationProperty = DependencyProperty.Register(nameof(CurrentMarkerLocation), typeof(Point), typeof(PointLabelManager), new PropertyMetadata((s, e) =>
        {
            if (e.NewValue is Point pt)
            {
                var me = (PointLabelManager)s;
                me.PointLabelNodeMovedCallback(pt);
                // The callback runs before the elevation is recomputed, so during the callback
                // CurrentMarkerElevation still holds the previous point's value.
                me.CurrentMarkerElevation = me.CurrentRaster?.GetElevation(pt) ?? me.getNearestElevation();
            }
        }));
        /// <summary>
        /// Registered under the CLR property name "CurrentMarkerElevation", not under the field's
        /// name.
        /// </summary>
        public static readonly DependencyProperty CurrentElevationProperty = DependencyProperty.Register("CurrentMarkerElevation", typeof(double), typeof(PointLabelManager));
        public AppModel AppModel { get => (AppModel)GetValue(AppModelProperty); set => SetValue(AppModelProperty, value); }
        public RasterStoreFast CurrentRaster { get => (RasterStoreFast)GetValue(CurrentRasterProperty); set => SetValue(CurrentRasterProperty, value); }
        public Point CurrentMarkerLocation { get => (Point)GetValue(CurrentMarkerLocationProperty); set => SetValue(CurrentMarkerLocationProperty, value); }
        public double CurrentMarkerElevation { get => (double)GetValue(CurrentElevationProperty); set => SetValue(CurrentElevationProperty, value); }
        /// <summary>
        /// With several rows selected, only the first counts; with none, this is null.
        /// </summary>
        public PointLabel SelectedPointLabel => ListPointLabelManager.SelectedItems?.Cast<PointLabel>().FirstOrDefault();
        public Action<Point> PointLabelNodeMovedCallback;

        public PointLabelManager()
        {
            this.InitializeComponent();
            DataContext = this;
        }

        /// <summary>
        /// Converts the marker location to grid coordinates using the raster's cell height and
        /// returns the value of the nearest kd-tree node. A missing tree, an empty tree, a null
        /// node or any exception all give 0. With no raster, the nearest survey point's height.
        /// </summary>
        private double getNearestElevation()
        {
            try
            {
                if (this.CurrentRaster == null) return this.AppModel.GetNearestElevationPointZ(this.CurrentMarkerLocation);
                var pt = this.CurrentRaster.Envelope.GetGridLocation(this.CurrentRaster.CellHeight, this.CurrentMarkerLocation);
                if (this.CurrentRaster.EdgesKdTree == null) throw new System.NullReferenceException(nameof(this.CurrentRaster.EdgesKdTree));
                var node = this.CurrentRaster.EdgesKdTree.NumberOfNodes == 0 ? null : this.CurrentRaster.EdgesKdTree.NearestNode(pt.X, pt.Y);
                return node != null ? node.Value : 0;
            }
            catch { return 0; }
        }


        private void removeAllPointLabels(object sender, RoutedEventArgs e)
        {
            // ToList passes a separate copy of the project's labels, so deleting them does not
            // alter the sequence being handed over.
            removePointLabels(this.AppModel.ProjectVariables.PointLabels.ToList());
        }
        private void removePointLabels(List<PointLabel> selectedPointLables)
        {
            if (selectedPointLables.Count == 0) return;
            // The singular or plural prompt is chosen by count, and each label is listed on its
            // own bulleted line. Nothing is deleted unless the answer is Yes.
            if (MessageBoxHelper.Show(NGettext.Wpf.Translation.GetPluralString("Do you really want to delete this marker?", "Do you really want to delete these markers?", selectedPointLables.Count) + "\n   • " + string.Join("\n   • ", selectedPointLables.Select(pl => pl.Label)), NGettext.Wpf.Translation._("Alert"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                this.AppModel.DeletePointLabels(selectedPointLables);
        }
        private void buttonRename_Click(object sender, RoutedEventArgs e)
        {
            CommunicationsHub.RequestNewNameForPointLabel(((Button)sender).DataContext as PointLabel);
        }

        private void buttonRemove_Click(object sender, RoutedEventArgs e)
        {
            if (sender == null) return;
            var pl = ((Button)sender).DataContext as PointLabel;
            this.removePointLabels(new() { pl });
        }
        private void buttonMove_Click(object sender, RoutedEventArgs e)
        {
            if (sender == null) return;
            var pl = ((Button)sender).DataContext as PointLabel;
            // Bounds come from the envelope of the first raster in the current surface history, or
            // the temporary bounding box if there is none. A cursor too far outside them shows its
            // UTM coordinates to three decimals and leaves the marker unmoved.
            if (PointLabelHelpers.IsFarAway(this.AppModel.ProjectVariables.SurfaceRasterStoresHistory?.Current?.FirstOrDefault().Value?.Envelope ?? AppModel.ProjectVariables.Temp.BoundingBox, this.CurrentMarkerLocation))
                MessageBoxHelper.Show($"{NGettext.Wpf.Translation._("Cannot add a marker this far away!")}{Environment.NewLine}{NGettext.Wpf.Translation._("UTM:")} {this.CurrentMarkerLocation.X:N3}, {this.CurrentMarkerLocation.Y:N3}", NGettext.Wpf.Translation._("Error"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
            else if (MessageBoxHelper.Show(NGettext.Wpf.Translation._("Do you want to move {0} to the cursor's location?", pl.Label), NGettext.Wpf.Translation._("Move marker"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Uses the elevation already looked up for the cursor, so no new raster sample is
                // taken here.
                pl.Position = new XYZPoint(this.CurrentMarkerLocation, this.CurrentMarkerElevation);
                CommunicationsHub.FireOnPointLabelsChangedEvent(sender);
            }
        }
        private void listPointLabelManager_SelectionChanged(object sender, SelectionChangedEventArgs e) => moveCursorToSelection();

        private void moveCursorToSelection()
        {
            // Selecting a marker moves the cursor onto it. Z is assigned after the location
            // because the location setter samples the raster again, and this assignment overwrites
            // that sample with the marker's stored elevation. With no selection, the cursor
            // returns to the raster's centre, or with no surface to the centre of the survey.
            if (this.SelectedPointLabel != null)
            {
                this.CurrentMarkerLocation = this.SelectedPointLabel.Position.ToPoint();
                this.CurrentMarkerElevation = this.SelectedPointLabel.Position.Z;
            }
            else this.CurrentMarkerLocation = (this.CurrentRaster?.Envelope ?? this.AppModel.ProjectVariables.Temp.BoundingBox).GetCenter();
        }

        // Same rule as a selection change: centre of the raster (or survey) with no selection, otherwise
        // back to the selected marker's stored position and elevation.
        private void buttonReset_Click(object sender, RoutedEventArgs e) => moveCursorToSelection();

        private void buttonDropMarker_Click(object sender, RoutedEventArgs e)
        {
            // Only asks for the new-marker window with the cursor's X, Y and current elevation;
            // the marker is created elsewhere.
            CommunicationsHub.RequestShowNewPointLabelWindow(new XYZPoint(this.CurrentMarkerLocation.X, this.CurrentMarkerLocation.Y, this.CurrentMarkerElevation));
        }

        private void showUpDownWindowWith2Decimals(object sender, RoutedEventArgs e)
        {
            // Opens the calculator on the sending text box with a step of 0.01.
            CommunicationsHub.ShowCalculator(sender as System.Windows.Controls.TextBox, 0.01);
        }

        protected override void OnManipulationBoundaryFeedback(System.Windows.Input.ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking the event handled stops WPF's default boundary feedback, which shifts the
            // window when a touch scroll reaches its end.
            e.Handled = true;
        }

    }
}
#pragma warning restore IDE1006 // Naming Styles
