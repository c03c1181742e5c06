/*
 * Draws a scaled cross-section preview of a drain or road and keeps its on-screen geometry in step
 * with the bound DrainLine. Setting Drain subscribes the control to that line's change events.
 * Width changes recompute the pixels-per-metre Scale, and slope changes re-raise the rotation
 * properties and move the width and slope input boxes. A layout size change does both, because
 * every coordinate is derived from gridParent's actual size. The rotation setters turn angles
 * written to them back into slope percentages on the DrainLine, so edits flow into the model and
 * return through its change events.
 */
namespace WelveRix.Controls
{

    using System;
    using CommonLib.HelperCode;
    using CommonWindows.HelperCode;
    using System.Windows;
    using System.Windows.Controls;
    using MapLib;
    using System.Windows.Input;
    using NGettext.Wpf;
    using WelveRix.Singleton;

    /// <summary>
    /// Interaction logic for CrossSection.xaml
    /// </summary>
    public partial class CrossSection : NotifyableUserControl
    {
        private const double MIN_WIDTH_METERS = 30;

        public CrossSection()
        {
            InitializeComponent();
            // Every resize must be handled, because all coordinates are computed from gridParent's
            // actual size and bindings have to re-read them.
            SizeChanged += crossSection_SizeChanged;
            Loaded += crossSection_Loaded;
        }

        private void crossSection_Loaded(object sender, RoutedEventArgs e)
        {
            // Detaches itself so the input boxes are placed only once on first load; after that,
            // size and drain changes place them.
            Loaded -= crossSection_Loaded;
            updateTextBoxPositions();
        }

        private void crossSection_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Raises change for every size-derived property first; updateGeometryProperties then
            // recomputes Scale, which the bottom corners and the scale bar also depend on.
            onPropertyChanged(nameof(XLeft), nameof(XMid), nameof(XRight), nameof(YTop), nameof(YMid), nameof(YBottom), nameof(XBottomLeft), nameof(XBottomRight), nameof(BatterSize));
            updateGeometryProperties();
            updateTextBoxPositions();
        }

        // Visual state of Drain
        public static readonly DependencyProperty DrainProperty = DependencyProperty
            .Register(nameof(Drain), typeof(DrainLine), typeof(CrossSection), new PropertyMetadata(null, drainProperty_PropertyChanged));

        public DrainLine Drain
        {
            get { return (DrainLine)GetValue(DrainProperty); }
            set { SetValue(DrainProperty, value); }
        }

        // Visual state of AppModel
        public static readonly DependencyProperty AppModelProperty = DependencyProperty
            .Register(nameof(AppModel), typeof(Models.AppModel), typeof(CrossSection), new PropertyMetadata(Models.AppModel.Instance));

        public Models.AppModel AppModel
        {
            get { return (Models.AppModel)GetValue(AppModelProperty); }
            set { SetValue(AppModelProperty, value); }
        }


        /// <summary>
        /// Moves the change subscription from the old DrainLine to the new one so a replaced line
        /// stops driving this control. It then replays four property names through
        /// drain_PropertyChanged to bring every dependent display up to date at once.
        /// updateGeometryProperties runs even when the new value is null, so the preview falls back
        /// to the 30 m default width.
        /// </summary>
        private static void drainProperty_PropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CrossSection self)
            {
                if (e.OldValue is DrainLine oldProperty)
                {
                    oldProperty.PropertyChanged -= self.drain_PropertyChanged;
                }
                if (e.NewValue is DrainLine newProperty)
                {
                    newProperty.PropertyChanged += self.drain_PropertyChanged;
                    self.drain_PropertyChanged(d, new System.ComponentModel.PropertyChangedEventArgs(nameof(DrainLine.ForceBatters)));
                    self.drain_PropertyChanged(d, new System.ComponentModel.PropertyChangedEventArgs(nameof(DrainLine.DrainBottomWidth)));
                    self.drain_PropertyChanged(d, new System.ComponentModel.PropertyChangedEventArgs(nameof(DrainLine.AsymmetricBatters)));
                    self.drain_PropertyChanged(d, new System.ComponentModel.PropertyChangedEventArgs(nameof(DrainLine.BatterAngleUse)));
                }
                self.updateGeometryProperties();
            }
        }

        private void drain_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Routes each DrainLine change to the derived values it affects; property names not
            // listed are ignored.
            switch (e.PropertyName)
            {
                case nameof(DrainLine.BatterAngleUse):
                case nameof(DrainLine.AsymmetricBatters):
                case nameof(DrainLine.BatterAnglePercentage):
                case nameof(DrainLine.RightBatterAnglePercentage):
                    // Slope percentages feed both rotation angles and the sign-based layout of the
                    // input boxes, so both are refreshed.
                    onPropertyChanged(nameof(LeftBatterDegreesTransform), nameof(RightBatterDegrees));
                    updateTextBoxPositions();
                    break;
                case nameof(DrainLine.DrainBottomWidth):
                    onPropertyChanged(nameof(XBottomLeft), nameof(XBottomRight));
                    // Bottom width sets the target width and therefore Scale, which moves both
                    // bottom corners and the scale bar.
                    updateGeometryProperties();
                    break;
                case nameof(DrainLine.ForceBatters):
                    onPropertyChanged(nameof(BatterSize));
                    // Besides resizing the batter lines, this change is passed on to the
                    // application model's project variables through RefreshAnyDrainBattersLocked.
                    AppModel.ProjectVariables.RefreshAnyDrainBattersLocked();
                    break;
                default:
                    break;
            }
        }

        private void updateTextBoxPositions()
        {
            DrainLine drain = Drain;
            // The right slope mirrors the left one unless batters are asymmetric; a missing drain
            // counts as 0.
            double leftBatterAngle = drain?.BatterAnglePercentage ?? 0, rightBatterAngle = (drain?.AsymmetricBatters ?? false) ? (drain?.RightBatterAnglePercentage ?? 0) : leftBatterAngle;
            // Give 0 values a nonzero value (keeps Canvas from auto-aligning to BOTH top and bottom when value is zero).
            if (leftBatterAngle == 0 || drain?.BatterAngleUse != true) { leftBatterAngle = 0.0000000001; }
            // Because a zero or disabled slope becomes a tiny positive value, it is treated as
            // rising below, so the later "less than or equal to zero" checks only match truly
            // negative slopes.
            if (rightBatterAngle == 0 || drain?.BatterAngleUse != true) { rightBatterAngle = 0.0000000001; }

            // A rising slope pins its box to the top of the canvas and a falling one to the
            // bottom. Top is cleared in the falling case because Canvas gives Top precedence over
            // Bottom when both are set.
            if (leftBatterAngle >= 0) { Canvas.SetTop(inputLeftBatter, 0); }
            else { Canvas.SetBottom(inputLeftBatter, 0); inputLeftBatter.ClearValue(Canvas.TopProperty); }

            if (rightBatterAngle >= 0) { Canvas.SetTop(inputRightBatter, 0); }
            else { Canvas.SetBottom(inputRightBatter, 0); inputRightBatter.ClearValue(Canvas.TopProperty); }

            // put drain tag on bottom of chart and maybe to the side if mixed batters
            if (drain is null || (leftBatterAngle >= 0 && rightBatterAngle >= 0))
            {
                // Both slopes rising, or no drain, is the drain layout: the width box sits under
                // the bottom, centred across all columns, since a span of 99 is clamped to the
                // columns the grid has.
                inputWidth.VerticalAlignment = VerticalAlignment.Bottom;
                inputWidth.HorizontalAlignment = HorizontalAlignment.Center;
                Grid.SetColumn(inputWidth, 0);
                Grid.SetColumnSpan(inputWidth, 99);

                textWidthDrain.Visibility = Visibility.Visible;
                textWidthRoad.Visibility = Visibility.Collapsed;
                textWidthShelf.Visibility = Visibility.Collapsed;
                hintNegativeSlopeForRoad.Visibility = Visibility.Visible;
            }
            else if (leftBatterAngle <= 0 && rightBatterAngle <= 0)
            {
                // Both slopes falling is the road layout, so the width box moves to the top.
                inputWidth.VerticalAlignment = VerticalAlignment.Top;
                inputWidth.HorizontalAlignment = HorizontalAlignment.Center;
                Grid.SetColumn(inputWidth, 0);
                Grid.SetColumnSpan(inputWidth, 99);

                textWidthDrain.Visibility = Visibility.Collapsed;
                textWidthRoad.Visibility = Visibility.Visible;
                textWidthShelf.Visibility = Visibility.Collapsed;
                hintNegativeSlopeForRoad.Visibility = Visibility.Collapsed;
            }
            else if (leftBatterAngle >= 0 && rightBatterAngle <= 0)
            {
                // Left rising and right falling is a shelf: the width box sits at the right edge
                // of column 0.
                inputWidth.VerticalAlignment = VerticalAlignment.Bottom;
                inputWidth.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(inputWidth, 0);
                Grid.SetColumnSpan(inputWidth, 1);

                textWidthDrain.Visibility = Visibility.Collapsed;
                textWidthRoad.Visibility = Visibility.Collapsed;
                textWidthShelf.Visibility = Visibility.Visible;
                hintNegativeSlopeForRoad.Visibility = Visibility.Collapsed;
            }
            else
            {
                // The remaining case is left falling and right rising, the mirrored shelf, with
                // the width box at the left edge of column 1.
                inputWidth.VerticalAlignment = VerticalAlignment.Bottom;
                inputWidth.HorizontalAlignment = HorizontalAlignment.Left;
                Grid.SetColumn(inputWidth, 1);
                Grid.SetColumnSpan(inputWidth, 1);

                textWidthDrain.Visibility = Visibility.Collapsed;
                textWidthRoad.Visibility = Visibility.Collapsed;
                textWidthShelf.Visibility = Visibility.Visible;
                hintNegativeSlopeForRoad.Visibility = Visibility.Collapsed;
            }
        }

        // Geometry Properties
        public double XLeft
        {
            get { return 0; }
        }
        public double XMid
        {
            get { return 0.5 * gridParent.ActualWidth; }
        }
        public double XRight
        {
            get { return gridParent.ActualWidth; }
        }

        public double YTop
        {
            get { return 0; }
        }
        public double YMid
        {
            get { return 0.5 * gridParent.ActualHeight; }
        }
        public double YBottom
        {
            get { return gridParent.ActualHeight; }
        }

        public double BatterSize
        {
            get
            {
                // Forced batters are made twice the larger view dimension so they run past the
                // edges. Otherwise they are 40% of the smaller of half-width and height; for
                // example, a 400 by 200 view gives 0.4 × min(200, 200) = 80 pixels.
                if (Drain?.ForceBatters ?? false) { return 2 * Math.Max(gridParent.ActualWidth, gridParent.ActualHeight); }
                else { return 0.4 * Math.Min(0.5 * gridParent.ActualWidth, gridParent.ActualHeight); }
            }
        }

        double _scale;
        /// <summary>
        /// Pixels per metre across gridParent's width, set only by updateGeometryProperties.
        /// </summary>
        public double Scale
        {
            get { return _scale; }
            set { setValue(ref _scale, value); }
        }
        double _scaleIndicatorMeters;
        public double ScaleIndicatorMeters
        {
            get { return _scaleIndicatorMeters; }
            // Also announces ScaleIndicatorPixels, which is derived from this value and Scale.
            set { setValue(ref _scaleIndicatorMeters, value, nameof(ScaleIndicatorMeters), nameof(ScaleIndicatorPixels)); }
        }
        public double ScaleIndicatorPixels
        {
            get { return Scale * ScaleIndicatorMeters; }
        }
        public double XBottomLeft
        {
            // Centre minus half the bottom width in pixels, using the 30 m default when there is
            // no drain. With a 300-pixel grid and a 10 m bottom, Scale is 300 / 30 = 10, so the
            // corners land at 150 − 50 = 100 and 150 + 50 = 200.
            get { return 0.5 * gridParent.ActualWidth - 0.5 * (Drain?.DrainBottomWidth ?? MIN_WIDTH_METERS) * Scale; }
        }
        public double XBottomRight
        {
            get { return 0.5 * gridParent.ActualWidth + 0.5 * (Drain?.DrainBottomWidth ?? MIN_WIDTH_METERS) * Scale; }
        }

        // Interface
        public double LeftBatterDegreesTransform
        {
            // Degrees are shifted down by 180, so a 45° slope reads as −135.
            get { return (Drain?.BatterAngleDegrees ?? 0) - 180; } // convert to -180 to 0
            set
            {
                // convert back to 360, negate, and convert to percentage
                if (Drain is DrainLine drain)
                {
                    // Inverse of the getter: −135 becomes 45°, whose tangent of 1 gives 100
                    // percent.
                    double batterTan = 100 * Math.Tan(UnitConversions.Deg2Rad(value + 180));
                    drain.BatterAnglePercentage = batterTan;
                }
            }
        }
        public double RightBatterDegrees
        {
            get
            {
                // Degrees are negated, and the shared left slope is used when batters are
                // symmetric.
                if (Drain?.AsymmetricBatters ?? false) { return -(Drain?.RightBatterAngleDegrees ?? 0); }
                else { return -(Drain?.BatterAngleDegrees ?? 0); }
            }
            set
            {
                if (Drain is DrainLine drain)
                {
                    // The tangent is negated to undo the getter's sign, so −45 gives −100 × −1 =
                    // 100 percent. It is written to the right slope only when asymmetric;
                    // otherwise it goes to the shared slope, which changes the left side too.
                    double batterTan = -100 * Math.Tan(UnitConversions.Deg2Rad(value));
                    if (drain.AsymmetricBatters) { drain.RightBatterAnglePercentage = batterTan; }
                    else { drain.BatterAnglePercentage = batterTan; }
                }
            }
        }

        private void updateGeometryProperties()
        {
            // The target is twice the bottom width but never under 30 m: a 10 m bottom gives 30 m
            // and a 25 m bottom gives 50 m.
            double targetWidthMeters = Math.Max(MIN_WIDTH_METERS, 2 * Drain?.DrainBottomWidth ?? MIN_WIDTH_METERS);
            // Leave space for the batters. Ignore vertical space and assume the max batter slope is < 50%, which still gives minimum space on all sides.
            Scale = gridParent.ActualWidth / targetWidthMeters;

            // Takes the largest power of ten not above one eighth of the target, then snaps it. A
            // 30 m target gives 3.75, floored to 1, so the bar is 1 m; from an 80 m target upward
            // the power is at least 10 and the bar is 5 m.
            double scaleIndicatorLength = Math.Pow(10, Math.Floor(Math.Log10(targetWidthMeters / 8)));
            ScaleIndicatorMeters = scaleIndicatorLength >= 5 ? 5 : scaleIndicatorLength >= 2 ? 2 : 1;

            // Raised here because a new Scale moves these even when the drain itself did not
            // change.
            onPropertyChanged(nameof(XBottomLeft), nameof(XBottomRight), nameof(ScaleIndicatorPixels));
            onPropertyChanged(nameof(LeftBatterDegreesTransform), nameof(RightBatterDegrees));
        }

        private void showUpDownWindowDistance(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox target)
            {
                // Opens the shared calculator for the text box that raised the event.
                CommunicationsHub.ShowCalculator(target);
            }
        }
        
        /// <summary>
        /// Messagebox used to display the element's tooltip as a warning for zero bottom width
        /// </summary>
        private void showTooltipMessage(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement foundationElement)
            {
                string message = foundationElement.ToolTip.ToString();
                // The title is translated through NGettext at the moment of the call.
                MessageBoxHelper.ShowNonblocking(message, NGettext.Wpf.Translation._("Alert"));
            }
        }

    }
}
