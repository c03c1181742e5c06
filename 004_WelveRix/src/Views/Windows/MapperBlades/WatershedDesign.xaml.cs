/*
 * Shows the project's watershed segmentation method and smoothing strength, and writes changes
 * back as a new WatershedModel. That model is also cached, and a redraw is requested. Each time
 * the panel becomes visible, onShown loads the values from the project, or from the cache if the
 * project has none. The _isInitiating flag stops that load from triggering an apply. A method
 * change applies at once. A strength change applies only when the slider drag completes or Save is
 * clicked.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using WelveRix.Models;
using WelveRix.Singleton;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace WelveRix.Views.Windows.MapperBlades
{
    #pragma warning disable IDE1006,CA1062 // Naming Styles
    /// <summary>
    /// Interaction logic for WatershedDesign.xaml
    /// </summary>
    public partial class WatershedDesign : NotifyableUserControl
    {
        public WatershedDesign()
        {
            this.InitializeComponent();
            this.DataContext = this;
            // Runs onShown on every change to visible, so reopening the panel reloads the stored
            // settings.
            this.IsVisibleChanged += (s, e) =>
            { if((bool?)e.NewValue == true) this.onShown(); };
        }
        public static readonly DependencyProperty AppModelProperty = DependencyProperty.Register(nameof(AppModel), typeof(AppModel), typeof(WatershedDesign), new PropertyMetadata(AppModel.Instance));
        public AppModel AppModel { get => (AppModel)GetValue(AppModelProperty); set => SetValue(AppModelProperty, value); }
        /// <summary>
        /// The change callback applies the watershed straight away, unless onShown is loading
        /// values.
        /// </summary>
        public static readonly DependencyProperty WatershedSegmentationMethodProperty = DependencyProperty.Register(nameof(WatershedSegmentationMethod), typeof(SegmentationMethods), typeof(WatershedDesign), new PropertyMetadata(SegmentationMethods.Gaussian, (s, e) => ((WatershedDesign)s).applyWatershed()));
        public SegmentationMethods WatershedSegmentationMethod
        {
            get => (SegmentationMethods)GetValue(WatershedSegmentationMethodProperty); set => this.SetValue(WatershedSegmentationMethodProperty, value);
        }
        /// <summary>
        /// Changing the strength only updates the percentage display; it is not applied on each
        /// slider tick.
        /// </summary>
        public static readonly DependencyProperty WatershedSurfaceSmoothStrengthProperty = DependencyProperty.Register(nameof(WatershedSurfaceSmoothStrength), typeof(double), typeof(WatershedDesign), new PropertyMetadata(10.0, (s, e) => ((WatershedDesign)s).onPropertyChanged(nameof(WatershedSurfaceSmoothStrengthPercentage))));
        public double WatershedSurfaceSmoothStrength { get => (double)GetValue(WatershedSurfaceSmoothStrengthProperty); set => SetValue(WatershedSurfaceSmoothStrengthProperty, value); }

        /// <summary>
        /// Maps strength onto a 0–200 scale as a percentage: 10 gives 5, and 200 gives 100.
        /// </summary>
        public double WatershedSurfaceSmoothStrengthPercentage => WatershedSurfaceSmoothStrength / 200 * 100.0;

        private bool _isInitiating = false;
        private void onShown()
        {
            var watershed = this.AppModel.ProjectVariables.Watershed;
            // A model filled from the cache is used only to fill the controls. The project keeps
            // null until the user applies.
            if (watershed == null)
            {
                watershed = new WatershedModel();
                CacheUtil.PopulateFromCache(watershed);
            }
            // Setting the method raises its change callback, and this flag makes applyWatershed
            // return early during the load.
            _isInitiating = true;
            this.WatershedSegmentationMethod = watershed.WatershedSegmentationMethod;
            this.WatershedSurfaceSmoothStrength = watershed.WatershedSurfaceSmoothStrength;
            _isInitiating = false;
        }
        private void buttonSaveWatershed_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.applyWatershed();
        }
        private void applyWatershed()
        {
            if (_isInitiating) return;
            // The telemetry scope records both parameter values for the whole apply.
            using (Telemetry.TrackFunction("[Apply]Watershed", ("WatershedSegmentationMethod", this.WatershedSegmentationMethod), ("WatershedSurfaceSmoothStrength", this.WatershedSurfaceSmoothStrength)))
            {
                // Always replaces the model with a new one rather than changing the existing
                // instance.
                this.AppModel.ProjectVariables.Watershed = new WatershedModel() { WatershedSegmentationMethod = this.WatershedSegmentationMethod, WatershedSurfaceSmoothStrength = this.WatershedSurfaceSmoothStrength };
                CacheUtil.SaveCachableValues(this.AppModel.ProjectVariables.Watershed);
                // Clears the skip flag so the requested redraw is actually drawn.
                this.AppModel.ProjectVariables.Temp.SkipDrawingWatershed = false;
                CommunicationsHub.RequestWatershedRedraw(this, this.AppModel.ProjectVariables.Watershed?.ToWatershedRedrawArgs());
            }
        }
        private void buttonResetWatershed_Click(object sender, RoutedEventArgs e)
        {
            this.AppModel.ProjectVariables.Temp.SkipDrawingWatershed = false;
            // Drops the first image tagged as a watershed annotation and redraws from the saved
            // model. The control's current, unsaved values are left out of it.
            this.AppModel.ProjectVariables.Temp.Images.Remove(this.AppModel.ProjectVariables.Temp.Images.FirstOrDefault(i => i.AnnotationType == AnnotationTypes.Watershed));
            CommunicationsHub.RequestWatershedRedraw(this, this.AppModel.ProjectVariables.Watershed?.ToWatershedRedrawArgs());
        }
        private void SliderSmoothStrength_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // Applies once at the end of a drag, which sets the strength's only apply point
            // besides Save.
            applyWatershed();
        }
    }
    #pragma warning restore IDE1006 // Naming Styles
}
