/*
 * Builds flow-path points for the drainage design from the current slope raster and stores them as
 * the project's flow-path model. The model's grid size, heading and slope share are held in three
 * dependency properties bound to the panel's edit boxes. Any change to them calls the angle
 * indicator callback, but only while _doGridUpdates is true. Showing the panel loads values from
 * the project model, or from the cache when there is none. The points are generated on a button
 * click or when the heading arrow is moved, and a redraw of the map is then requested.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using WelveRix.Controls;
using WelveRix.Helpers;
using WelveRix.Models;
using WelveRix.Singleton;
using MapLib;
using NGettext.Wpf;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using static NGettext.Wpf.Translation;


namespace WelveRix.Views.Windows.MapperBlades
{
    public partial class FlowPathsDesign : NotifyableUserControl
    {
        /// <summary>
        /// Defaults to the shared AppModel.Instance, so every panel reads the same project unless a
        /// binding replaces it.
        /// </summary>
        public static readonly DependencyProperty AppModelProperty =
        DependencyProperty.Register("AppModel", typeof(AppModel), typeof(FlowPathsDesign), new PropertyMetadata(AppModel.Instance));

        public AppModel AppModel
        {
            get { return (AppModel)GetValue(AppModelProperty); }
            set { SetValue(AppModelProperty, value); }
        }

        public static readonly DependencyProperty AngleProperty =
            DependencyProperty.Register("AngleDegrees", typeof(double), typeof(FlowPathsDesign), new PropertyMetadata(angleOrCellSizeUpdated));

        /// <summary>
        /// Set by the host before the panel is shown. It receives the heading, false, no point and
        /// the cell size from the change handler and from onShown.
        /// </summary>
        public Action<double, bool, Point?, double?> UpdateAngleIndicatorCallback;

        public double AngleDegrees
        {
            get { return (double)GetValue(AngleProperty); }
            set { SetValue(AngleProperty, value); }
        }

        /// <summary>
        /// Shared by all three dependency properties, so a change to the cell size or the slope
        /// share also redraws the angle indicator.
        /// </summary>
        private static void angleOrCellSizeUpdated(DependencyObject s, DependencyPropertyChangedEventArgs e)
        {
            var greenfieldDesign = (FlowPathsDesign)s;
            if (greenfieldDesign._doGridUpdates)
            {
                // this can get called with a doublue value or NaN or null if they clear thw edi box
                greenfieldDesign.UpdateAngleIndicatorCallback(greenfieldDesign.AngleDegrees, false, null, greenfieldDesign.CellSize);
            }
        }

        public static readonly DependencyProperty CellSizeProperty =
            DependencyProperty.Register("CellSize", typeof(double), typeof(FlowPathsDesign), new PropertyMetadata(angleOrCellSizeUpdated));

        public double CellSize
        {
            get { return (double)GetValue(CellSizeProperty); }
            set { SetValue(CellSizeProperty, value); }

        }
        public static readonly DependencyProperty SlopeAreaPercentProperty =
            DependencyProperty.Register("SlopeAreaPercent", typeof(double), typeof(FlowPathsDesign), new PropertyMetadata(angleOrCellSizeUpdated));

        public double SlopeAreaPercent
        {
            get { return (double)GetValue(SlopeAreaPercentProperty); }
            set { SetValue(SlopeAreaPercentProperty, value); }
        }



        bool _isUpdating = false;


        /// <summary>
        /// onShown sets this to false while it loads the three properties, so the indicator is
        /// redrawn once rather than once per property, and setupFlowPaths does nothing meanwhile.
        /// </summary>
        bool _doGridUpdates = true; // so we don't trigger grid updates until all are ready


        public FlowPathsDesign()
        {

            this.InitializeComponent();

            DataContext = this;

            // Only the change to visible reloads the values. Hiding the panel leaves them as they
            // are.
            IsVisibleChanged += (s, e) =>
            {
                if ((bool?)e.NewValue == true)
                    onShown();
            };
        }

        private void onShown()
        {
            try
            {
                // The finally block restores the flag even if loading throws, so later edits still
                // update the indicator.
                _doGridUpdates = false; // so we don't trigger grid updates until all are ready
                FlowPathsModel M = AppModel.ProjectVariables.FlowPathsModel;
                if (M == null)
                {
                    M = new FlowPathsModel();
                    // Falls back to the last values saved by setupFlowPaths through
                    // SaveCachableValues.
                    CacheUtil.PopulateFromCache<FlowPathsModel>(M);
                }
                CellSize = M.CellSize;
                AngleDegrees = M.AngleDegress;
                SlopeAreaPercent = M.SlopeAreaPercent;
                _doGridUpdates = true;

                // Called once by hand here because the flag suppressed the calls from the three
                // assignments above.
                UpdateAngleIndicatorCallback(AngleDegrees, false, null, CellSize);
            }
            finally
            {
                _doGridUpdates = true;
            }
        }

        private void setupFlowPaths()
        {
            if (!_doGridUpdates) return;

            if (!(CellSize > 0))
            {
                // The label text has its colon removed, so "Cell size:" reads as "Cell size" in
                // the message.
                MessageBoxHelper.ShowNonblocking("You must set a positive value for " + labelCellSize.Content.ToString().Replace(":", ""));
                return;
            }

            RasterStoreFast S = AppModel.ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Slope];
            double slopeAreaPercent = this.SlopeAreaPercent;
            
            // async shows progress, issue with that is ProjectVariablesChanged gets fired because FlowpathModel is updated multipel times.
            // we want to wait until the final one is executed.
            double cellSize = CellSize;
            double angle = this.AngleDegrees;
            CancellationToken tok = AppModel.BusyIndicationStatus.CancellationToken;
            // The inputs are copied into locals first, so the model built below records the exact
            // values used to generate these points.
            var points = FlowPathsModel.GetFlowpathsPointsAndHeading(S, cellSize, angle, slopeAreaPercent, tok);

            if (points == null)
                throw new NullReferenceException("GetFlowpathsPointsAndHeading returned null");

            // if points greater than certain amount, warn
            const int maxPoints = 50000;
            // With 50,001 points the user is asked, and Cancel returns with the old model and the
            // map left unchanged. OK carries on, and 50,000 points or fewer never prompt.
            if (points.Count > maxPoints && MessageBoxResult.OK != MessageBoxHelper.Show(_("The selected gridsize creates a LOT of points which may slow things down. You may wish to increase it"), _("Warning: might cause issues"), MessageBoxButton.OKCancel))
            {
                return;
            }

            // Clears the skip flag so the redraw requested below actually draws the new paths.
            AppModel.ProjectVariables.Temp.SkipDrawingFlowPaths = false;

            // A fresh model with all four values is assigned in one step, replacing the previous
            // model as a whole.
            AppModel.ProjectVariables.FlowPathsModel = new FlowPathsModel
            {
                SlopeAreaPercent = SlopeAreaPercent,
                CellSize = cellSize,
                AngleDegress = angle,
                PointsNonSerialised = points
            };

            // Saves the values that onShown reads back when the project has no model.
            CacheUtil.SaveCachableValues<FlowPathsModel>(AppModel.ProjectVariables.FlowPathsModel);
            CommunicationsHub.RequestFlowPathsRedraw(this, AppModel.ProjectVariables.FlowPathsModel?.ToFlowPathsRedrawArgs());
        }

        private void deleteFlowPaths(object sender, RoutedEventArgs e)
        {
            AppModel.ProjectVariables.FlowPathsModel = null;
            // The model is now null, so ?. passes null redraw arguments.
            CommunicationsHub.RequestFlowPathsRedraw(this, AppModel.ProjectVariables.FlowPathsModel?.ToFlowPathsRedrawArgs());
        }

        private void showUpDownWindowWith0Decimals(object sender, RoutedEventArgs e)
        {
            // The only difference from the two-decimal handler is the value passed: 1 here, 0.01
            // there.
            CommunicationsHub.ShowCalculator(sender as TextBox, 1);
        }

        private void showUpDownWindowWith2Decimals(object sender, RoutedEventArgs e)
        {
            CommunicationsHub.ShowCalculator(sender as TextBox, 0.01);
        }

        private void setupFlowPathsClick(object sender, RoutedEventArgs e)
        {
            setupFlowPaths();
        }

        internal void ArrowUpdated(Point pointA, Point pointB)
        {
            // Setting AngleDegrees fires the indicator callback, and this flag keeps a nested call
            // from coming back in during that assignment.
            if (_isUpdating) return;

            _isUpdating = true;

            var A = pointB - pointA;
            // The vector from A to B becomes a heading normalised into 0–360. A raw −90° is stored
            // as 270°.
            this.AngleDegrees = AngleCalcs.NormalizeAngle0To360(A.ToDegrees());

            _isUpdating = false;
            // Runs after the flag is cleared, so the points are rebuilt with the new heading.
            setupFlowPaths();
        }
    }
}
