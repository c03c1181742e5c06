/*
 * Lets the user keep only the surveyed points whose elevation lies between a lower and an upper
 * bound, shown over a histogram of the points' elevations. Show picks the source points from the
 * project's collection mode and builds the plot through generatePlot, which uses getDividedPoints
 * for the bins and addAbEditLine for a draggable line at each bound. Dragging a line or editing a
 * bound updates MinElevation or MaxElevation (held in meters), whose callback moves the
 * annotations and kicks a throttled worker that recomputes PercentageSelected. Apply writes the
 * points in range back to the project and closes the container window.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using WelveRix.Helpers;
using WelveRix.Models;
using WelveRix.Singleton;
using MapLib;
using NGettext.Wpf;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Xceed.Wpf.Toolkit;

namespace WelveRix.Views.Windows
{
    public partial class FilterPoints_Vellezo : NotifyableUserControl
    {
        /// <summary>
        /// The child window that Show opens and that cancel and apply close; it must be set before
        /// Show is called.
        /// </summary>
        public static readonly DependencyProperty ContainerWindowProperty = DependencyProperty.Register("ContainerWindow", typeof(ChildWindow), typeof(FilterPoints_Vellezo));

        public ChildWindow ContainerWindow
        {
            get => (ChildWindow)GetValue(ContainerWindowProperty);
            set => SetValue(ContainerWindowProperty, value);
        }

        public static readonly DependencyProperty AppModelProperty =
            DependencyProperty.Register(nameof(_appModel), typeof(AppModel), typeof(FilterPoints_Vellezo));

        private AppModel _appModel
        {
            get => (AppModel)GetValue(AppModelProperty);
            set => SetValue(AppModelProperty, value);
        }

        /// <summary>
        /// Holds the line, handle and shading annotations of both bounds, so
        /// updateVerticalAnnotation can move them without rebuilding the plot; generatePlot clears
        /// it before drawing again.
        /// </summary>
        public static readonly DependencyProperty VerticalEditlinesProperty =
            DependencyProperty.Register(nameof(VerticalEditlines), typeof(List<Annotation>), typeof(FilterPoints_Vellezo), new PropertyMetadata(new List<Annotation>()));

        public List<Annotation> VerticalEditlines
        {
            get => (List<Annotation>)GetValue(VerticalEditlinesProperty);
            set => SetValue(VerticalEditlinesProperty, value);
        }

        /// <summary>
        /// One area series per non-empty bin, in ascending elevation order, so the first and last
        /// entries give the drag limits.
        /// </summary>
        public static readonly DependencyProperty ElevationSeriesProperty =
            DependencyProperty.Register(nameof(ElevationSeries), typeof(List<AreaSeries>), typeof(FilterPoints_Vellezo));

        public List<AreaSeries> ElevationSeries
        {
            get => (List<AreaSeries>)GetValue(ElevationSeriesProperty);
            set => SetValue(ElevationSeriesProperty, value);
        }

        /// <summary>
        /// Elevation in meters; every change calls updateVerticalAnnotation with this property's
        /// name, which keeps the bounds ordered and moves the lines.
        /// </summary>
        public static readonly DependencyProperty MinElevationProperty =
            DependencyProperty.Register(nameof(MinElevation), typeof(double), typeof(FilterPoints_Vellezo), new PropertyMetadata(0.0, (d, v) =>
                    ((FilterPoints_Vellezo)d).updateVerticalAnnotation(nameof(MinElevation))));

        public double MinElevation
        {
            get => (double)GetValue(MinElevationProperty);
            set => SetValue(MinElevationProperty, value);
        }

        public static readonly DependencyProperty MaxElevationProperty =
            DependencyProperty.Register(nameof(MaxElevation), typeof(double), typeof(FilterPoints_Vellezo), new PropertyMetadata(0.0, (d, v) =>
                    ((FilterPoints_Vellezo)d).updateVerticalAnnotation(nameof(MaxElevation))));

        public double MaxElevation
        {
            get => (double)GetValue(MaxElevationProperty);
            set => SetValue(MaxElevationProperty, value);
        }

        /// <summary>
        /// Defaults to 30 bins; any change rebuilds the whole plot.
        /// </summary>
        public static readonly DependencyProperty NumberOfBinsProperty =
            DependencyProperty.Register(nameof(NumberOfBins), typeof(int), typeof(FilterPoints_Vellezo), new PropertyMetadata(30,
                (d, v) => ((FilterPoints_Vellezo)d).generatePlot()));

        public int NumberOfBins
        {
            get => (int)GetValue(NumberOfBinsProperty);
            set => SetValue(NumberOfBinsProperty, value);
        }

        /// <summary>
        /// The snapshot taken by Show, which the plot, the counting worker, the calculator limits
        /// and apply all read.
        /// </summary>
        public static readonly DependencyProperty PointsProperty =
            DependencyProperty.Register(nameof(originalElevationPoints), typeof(List<XYZPoint>), typeof(FilterPoints_Vellezo));

        public List<XYZPoint> originalElevationPoints
        {
            get => (List<XYZPoint>)GetValue(PointsProperty);
            set => SetValue(PointsProperty, value);
        }

        public static readonly DependencyProperty PointsPlotProperty =
            DependencyProperty.Register(nameof(PointsPlot), typeof(PlotModel), typeof(FilterPoints_Vellezo));

        public PlotModel PointsPlot
        {
            get => (PlotModel)GetValue(PointsPlotProperty);
            set => SetValue(PointsPlotProperty, value);
        }

        /// <summary>
        /// Starts at 100 and is recomputed only by the counting worker.
        /// </summary>
        public static readonly DependencyProperty PercentageSelectedProperty =
            DependencyProperty.Register(nameof(PercentageSelected), typeof(double), typeof(FilterPoints_Vellezo), new PropertyMetadata(100.0));

        public double PercentageSelected
        {
            get => (double)GetValue(PercentageSelectedProperty);
            set => SetValue(PercentageSelectedProperty, value);
        }

        private DispatcherThrottle _countingWorker;

        public FilterPoints_Vellezo()
        {
            VerticalEditlines = new List<Annotation>();
            InitializeComponent();
        }

        public void Show(AppModel appModel)
        {
            _appModel = appModel;

            // The worker body runs on the UI thread and exits early when there are no points, so
            // the percentage never divides by zero.
            _countingWorker = new DispatcherThrottle(200, async cancelToken =>
            {
                await DispatcherHelper.RunOnUI(async () =>
                {
                    var allPointsLocal = originalElevationPoints;
                    var nTotal = allPointsLocal?.Count ?? 0;
                    if (nTotal == 0)
                    {
                        return;
                    }

                    // The bounds are copied to locals because dependency properties can only be
                    // read on the UI thread, and the count below runs on a pool thread.
                    var zMin = MinElevation;
                    var zMax = MaxElevation;

                    this.PercentageSelected = await Task.Run(() =>
                        allPointsLocal.Count(p => p.Z >= zMin && p.Z <= zMax) * 100.0 / nTotal
                    );
                });
            });

            // Elevations copy the current list, while drain paths and boundaries flatten the
            // points of every item into one list.
            switch (appModel.ProjectVariables.Temp.CollectionMode)
            {
                case RawDataModes.Elevations:
                    originalElevationPoints = _appModel.ProjectVariables.CurrentElevationPoints.ToList();
                    break;
                case RawDataModes.DrainPaths:
                    originalElevationPoints = _appModel.ProjectVariables.CurrentDrains.SelectMany(d => d.Points).ToList();
                    break;
                case RawDataModes.Boundaries:
                    originalElevationPoints =
                        _appModel.ProjectVariables.CurrentBoundaries.SelectMany(d => d.Points).ToList();
                    break;
                default:
                    originalElevationPoints = _appModel.ProjectVariables.CurrentElevationPoints.Select(e => new XYZPoint(e.X, e.Y, e.Z)).ToList();
                    break;
            }
            
            // The plot is built before the window is shown; generatePlot needs
            // originalElevationPoints and first clamps both bounds into the data's range.
            generatePlot();

            ContainerWindow.Show();

            CoerceValue(PointsPlotProperty);


            // Removing the handler before adding it keeps a single subscription when Show runs
            // more than once.
            CommunicationsHub.OnNightVisionChangedEvent -= communicationsHub_OnNightVisionChangedEvent;

            CommunicationsHub.OnNightVisionChangedEvent += communicationsHub_OnNightVisionChangedEvent;
        }

        private void communicationsHub_OnNightVisionChangedEvent()
        {

            // Only a visible dialog is redrawn, since generatePlot reads the current theme brushes
            // again.
            if (IsVisible)
            {
                generatePlot();
            }
        }

        /// <summary>
        /// Splits the elevations into NumberOfBins equal-width bins and returns each bin's left
        /// edge in display units with its share of all points in percent; binRange is returned in
        /// meters.
        /// </summary>
        private List<(double, double)> getDividedPoints(out double binRange)
        {
            var points = originalElevationPoints.ToList();

            // The total is at least 1, so the percentage division never divides by zero.
            var totalPoints = Math.Max(1, points.Count());
            var dividedPoints = new List<(double, double)>();

            var min = points.Select(p => p.Z).DefaultIfEmpty().Min();
            var max = points.Select(p => p.Z).DefaultIfEmpty().Max();
            // Example: elevations from 10 to 20 with 4 bins give binRange 2.5, so the bins start
            // at 10, 12.5, 15 and 17.5.
            binRange = (max - min) / NumberOfBins;
            var heightMaxY = 0d;


            for (int j = 0; j < NumberOfBins; j++)
            {
                var x = min + j * binRange;
                // The last bin has no upper edge, so the highest point, which equals max, still
                // falls into a bin.
                var xMax = j == NumberOfBins - 1 ? double.MaxValue : min + (j + 1) * binRange;
                var percentage = points.Count(p => p.Z >= x && p.Z < xMax) / (double)totalPoints * 100;

                if (percentage > heightMaxY)
                {
                    heightMaxY = percentage;
                }

                dividedPoints.Add((Units.Meters2ChosenLengthUnits(x), percentage));

                // Counted points are removed so later bins scan fewer points; the percentages
                // still divide by the original total.
                points.RemoveAll(p => p.Z >= x && p.Z < xMax);
            }

            // Raises any non-empty bin to a minimum height so that it stays visible: with a
            // tallest bin of 40% the floor is min(1, 2) = 1%, and with a tallest bin of 10% it is
            // 0.5%.
            var heightMultiplier = Math.Min(1, 0.05 * heightMaxY);

            for (int i = 0; i < NumberOfBins; i++)
            {
                (double, double) point = dividedPoints[i];
                var (x, y) = point;
                if (0 < y && y < heightMultiplier)
                {
                    dividedPoints[i] = (x, heightMultiplier);
                }
            }


            return dividedPoints;
        }

        private void generatePlot()
        {
            // With no points both limits stay at zero, so the bounds are clamped to zero.
            var maxElevation = 0d;
            var minElevation = 0d;

            if (originalElevationPoints.Any())
            {
                maxElevation = originalElevationPoints.Max(p => p.Z);
                minElevation = originalElevationPoints.Min(p => p.Z);
            }

            // Example: with data from 10 to 20 and both bounds at their default of 0, MaxElevation
            // becomes 20 because it lies below 10, then MinElevation becomes 10; MaxElevation is
            // set first so that the Min > Max check in the callback doesn't pull the minimum back
            // down.
            if (!(MinElevation >= minElevation && MinElevation <= maxElevation))
            {
                if (MaxElevation < minElevation)
                {
                    MaxElevation = maxElevation;
                }

                MinElevation = minElevation;
            }

            // The upper bound must also lie in the data range and must not be below the lower
            // bound; otherwise it is reset to the highest elevation.
            if (!(MaxElevation >= minElevation && MaxElevation <= maxElevation && MaxElevation >= MinElevation))
            {
                MaxElevation = maxElevation;
            }

            // The old series and annotations are dropped because a fresh PlotModel is built below.
            this.ElevationSeries?.Clear();
            this.VerticalEditlines.Clear();


            var dividedPoints = getDividedPoints(out var binRange);

            // Plot colours come from the current theme resources, which is why a night-mode change
            // triggers a rebuild.
            var textColor = (FindResource("TextBrush") as SolidColorBrush).Color;
            var backgroundColor = ((SolidColorBrush)FindResource("WindowBackgroundBrush")).Color;
            var gridlineColor = (FindResource("DisabledBackgroundBrush") as SolidColorBrush).Color;

            var plotModel = new PlotModel
            {
                Background = OxyColor.FromArgb(backgroundColor.A, backgroundColor.R, backgroundColor.G, backgroundColor.B),
                PlotAreaBorderColor = OxyColor.FromArgb(textColor.A, textColor.R, textColor.G, textColor.B),
                TextColor = OxyColor.FromArgb(textColor.A, textColor.R, textColor.G, textColor.B)
            };

            var axCol = plotModel.Axes;
            // The elevation axis runs from one bin below the first bin's left edge to two bins
            // past the last left edge, which leaves a margin of one bin on each side of the bars.
            axCol.AddR(new LinearAxis()
            {
                IsZoomEnabled = false,
                Minimum = dividedPoints.Min(p => p.Item1) - Units.Meters2ChosenLengthUnits(binRange),
                Maximum = dividedPoints.Max(p => p.Item1) + Units.Meters2ChosenLengthUnits(binRange) * 2,
                Position = AxisPosition.Bottom,
                AxislineColor = plotModel.TextColor,
                TicklineColor = plotModel.TextColor,
                StringFormat = "0.###" + Units.CurrentLengthUnitAbbreviation(),
                Title = Translation._("Elevation"),
                MajorGridlineStyle = LineStyle.Dash,
                MajorGridlineColor = OxyColor.FromArgb(gridlineColor.A, gridlineColor.R, gridlineColor.G, gridlineColor.B)
            });

            // The percentage axis starts at zero and ends one point above the tallest bin.
            axCol.AddR(new LinearAxis()
            {
                IsZoomEnabled = false,
                Minimum = 0,
                Maximum = dividedPoints.Max(v => v.Item2) + 1,
                Position = AxisPosition.Left,
                Angle = -90,
                AxisTitleDistance = 10,
                AxislineColor = plotModel.TextColor,
                TicklineColor = plotModel.TextColor,
                StringFormat = "0",
                Title = $"{Translation._("Percentage")}(%)",
                MajorGridlineStyle = LineStyle.Dash,
                MajorGridlineColor = OxyColor.FromArgb(gridlineColor.A, gridlineColor.R, gridlineColor.G, gridlineColor.B)
            });

            ElevationSeries = new List<AreaSeries>();

            var cct = _appModel.ProjectVariables.Temp.SelectedContinuousColorTable;
            // Spreads the bins over the colour table: with 30 bins the multiplier is 8.5, so bin 0
            // uses index 1 and bin 29 uses Math.Round(246.5) + 1 = 247, since Math.Round rounds
            // halves to even.
            var colorChange1UnitMultiplier = 255d / NumberOfBins;

            for (int i = 0; i < dividedPoints.Count; i++)
            {
                // Empty bins get no series, so the first and last entries of ElevationSeries are
                // the lowest and highest non-empty bins.
                if (dividedPoints[i].Item2 == 0)
                {
                    continue;
                }

                var newSeries = new AreaSeries
                {
                    Color = OxyColors.Transparent,
                    LineStyle = LineStyle.None,
                    Fill = OxyColor.FromArgb(255, (byte)cct.ColorTableRed[(int)Math.Round(i * colorChange1UnitMultiplier, 0) + 1], (byte)cct.ColorTableGreen[(int)Math.Round(i * colorChange1UnitMultiplier, 0) + 1], (byte)cct.ColorTableBlue[(int)Math.Round(i * colorChange1UnitMultiplier, 0) + 1])

                };

                // Draws the bar as a four-corner area from its left edge to its left edge plus one
                // bin width.
                newSeries.Points.Add(new DataPoint(dividedPoints[i].Item1, 0));
                newSeries.Points.Add(new DataPoint(dividedPoints[i].Item1, dividedPoints[i].Item2));
                newSeries.Points.Add(new DataPoint(dividedPoints[i].Item1 + Units.Meters2ChosenLengthUnits(binRange), dividedPoints[i].Item2));
                newSeries.Points.Add(new DataPoint(dividedPoints[i].Item1 + Units.Meters2ChosenLengthUnits(binRange), 0));

                plotModel.Series.Add(newSeries);
                ElevationSeries.Add(newSeries);
            }

            // PointsPlot is assigned before the lines are added, because addAbEditLine adds its
            // annotations to PointsPlot.
            plotModel.ResetAllAxes();
            PointsPlot = plotModel;

            addAbEditLine(Units.Meters2ChosenLengthUnits(MinElevation), "Min");
            addAbEditLine(Units.Meters2ChosenLengthUnits(MaxElevation), "Max");

            PointsPlot.InvalidatePlot(false);
        }

        /// <summary>
        /// Adds a vertical line, a translucent full-height drag handle and a shaded rectangle over
        /// the excluded side for one bound, and wires the handle's mouse and touch events so that
        /// dragging moves the bound.
        /// </summary>
        private void addAbEditLine(double xPositionUserUnits, string minMaxTag)
        {
            var handleAnnotation = new ImageAnnotation
            {
                X = new PlotLength(xPositionUserUnits, PlotLengthUnit.Data),
                Y = new PlotLength(0, PlotLengthUnit.Data),
                Width = new PlotLength(0.05, PlotLengthUnit.RelativeToPlotArea),
                Height = new PlotLength(100, PlotLengthUnit.RelativeToPlotArea),
                Opacity = 0.25,
            };

            // The handle image is read from an Images folder next to the executing assembly each
            // time a line is added.
            handleAnnotation.ImageSource = new OxyImage(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Images", "verticalBar.png")));

            // isMax is true for the "Min" line, so its rectangle shades everything left of the
            // line; the "Max" rectangle shades everything to the right.
            var isMax = minMaxTag == "Min";

            var keepAreaOutside = new RectangleAnnotation
            {
                MaximumX = isMax ? xPositionUserUnits : double.MaxValue,
                MinimumX = isMax ? double.MinValue : xPositionUserUnits,
                MinimumY = double.MinValue,
                MaximumY = double.MaxValue,
                Fill = OxyColor.FromArgb(200, ((SolidColorBrush)FindResource("WindowBackgroundBrush")).Color.R,
                    ((SolidColorBrush)FindResource("WindowBackgroundBrush")).Color.G,
                    ((SolidColorBrush)FindResource("WindowBackgroundBrush")).Color.B)
            };

            // These locals are captured by the handlers below, so each line keeps its own drag
            // state.
            bool isMouseDown = false;
            double newLocationX = 0;
            double newLocationY = 0;

            var verticalLine = new LineAnnotation
            {
                StrokeThickness = 4,
                Text = $"{xPositionUserUnits.ToString("N2")}{Units.CurrentLengthUnitAbbreviation()}",
                FontSize = 25,
                Color = OxyColors.Brown,
                Type = LineAnnotationType.Vertical,
                X = xPositionUserUnits,
            };

            handleAnnotation.TouchStarted += mouseDownOrTouch;

            handleAnnotation.MouseDown += mouseDownOrTouch;

            // A mouse starts a drag only with the left button, and any touch starts one; the event
            // is always marked handled so the plot doesn't pan or track underneath.
            void mouseDownOrTouch(object s, OxyInputEventArgs ee)
            {
                OxyMouseDownEventArgs mouseArgs = ee as OxyMouseDownEventArgs;
                if (mouseArgs != null)
                {
                    if (mouseArgs.ChangedButton == OxyMouseButton.Left)
                    {
                        isMouseDown = true;
                    }
                }
                else if (ee is OxyTouchEventArgs)
                {
                    isMouseDown = true;
                }

                ee.Handled = true;
            }

            handleAnnotation.TouchDelta += mouseMoveOrDeltaTouch;

            handleAnnotation.MouseMove += mouseMoveOrDeltaTouch;

            // While dragging, converts the pointer position to data coordinates, moves the handle
            // and the line, and writes the new bound back to the dialog.
            void mouseMoveOrDeltaTouch(object s, OxyInputEventArgs ee)
            {
                if (isMouseDown)
                {
                    OxyMouseEventArgs mouseArgs = ee as OxyMouseEventArgs;
                    if (mouseArgs != null)
                    {
                        newLocationX = (s as ImageAnnotation).InverseTransform(mouseArgs.Position).X;
                        newLocationY = (s as ImageAnnotation).InverseTransform(mouseArgs.Position).Y;
                    }
                    else
                    {
                        OxyTouchEventArgs touchArgs = ee as OxyTouchEventArgs;

                        if (touchArgs != null)
                        {
                            newLocationX = (s as ImageAnnotation).InverseTransform(touchArgs.Position).X;
                            newLocationY = (s as ImageAnnotation).InverseTransform(touchArgs.Position).Y;
                        }
                    }



                    // Limits the drag to the left edge of the lowest non-empty bin and the right
                    // edge of the highest.
                    if (ElevationSeries?.Any() == true)
                    {
                        if (newLocationX < ElevationSeries.First().Points.First().X)
                        {
                            newLocationX = ElevationSeries.First().Points.First().X;
                        }
                        else if (newLocationX > ElevationSeries.Last().Points.Last().X)
                        {
                            newLocationX = ElevationSeries.Last().Points.Last().X;
                        }

                        handleAnnotation.X = new PlotLength(newLocationX, PlotLengthUnit.Data);
                        handleAnnotation.Y = new PlotLength(newLocationY, PlotLengthUnit.Data);

                        verticalLine.X = newLocationX;
                        verticalLine.Text = $"{verticalLine.X.ToString("N2")}{Units.CurrentLengthUnitAbbreviation()}";

                        // The line's X is in display units and is converted to meters; setting the
                        // property runs updateVerticalAnnotation, which moves the shading and
                        // recounts the percentage.
                        if (verticalLine.Tag.ToString() == "Min")
                        {
                            MinElevation = Units.ChosenLengthUnits2Meters(verticalLine.X);
                        }
                        else if (verticalLine.Tag.ToString() == "Max")
                        {
                            MaxElevation = Units.ChosenLengthUnits2Meters(verticalLine.X);
                        }
                    }
                }

                // Runs on every move event, including those that come while no drag is in
                // progress.
                PointsPlot.InvalidatePlot(true);
                ee.Handled = true;
            }

            handleAnnotation.TouchCompleted += touchUpOrMouseUp;

            handleAnnotation.MouseUp += touchUpOrMouseUp;

            // Ends the drag on mouse up or touch completion.
            void touchUpOrMouseUp(object s, OxyInputEventArgs ee)
            {
                isMouseDown = false;
                ee.Handled = true;
            }

            // The tags are set before any event can fire, and both the drag handler and
            // updateVerticalAnnotation use them to tell the Min line from the Max line.
            verticalLine.Tag = keepAreaOutside.Tag = handleAnnotation.Tag = minMaxTag;

            VerticalEditlines.AddAll(new Annotation[] { verticalLine, handleAnnotation, keepAreaOutside });

            // The rectangle is added first so that the line and handle are drawn over the shading.
            PointsPlot.Annotations.AddAll(new Annotation[] { keepAreaOutside, verticalLine, handleAnnotation });
            PointsPlot.InvalidatePlot(false);
        }

        /// <summary>
        /// Keeps MinElevation at or below MaxElevation by pulling back whichever bound has just
        /// changed, then moves all the bound annotations to the current values.
        /// </summary>
        private void updateVerticalAnnotation(string sender)
        {
            // The corrective assignment runs this method again with equal bounds, and that second
            // call does the annotation update, so this call can return at once.
            if (MinElevation > MaxElevation)
            {
                if (sender == nameof(MinElevation))
                {
                    MinElevation = MaxElevation;
                }
                else
                {
                    MaxElevation = MinElevation;
                }
                
                return;
            }

            // The list is empty until the first plot exists, so bounds set before then move
            // nothing and don't start a recount.
            if (VerticalEditlines.Any())
            {
                foreach (var annotation in VerticalEditlines)
                {
                    if (annotation is LineAnnotation lineAnnotation)
                    {
                        lineAnnotation.X = Units.Meters2ChosenLengthUnits(lineAnnotation.Tag.ToString() == "Min" ? MinElevation : MaxElevation);
                    }
                    else if (annotation is ImageAnnotation imageAnnotation)
                    {
                        imageAnnotation.X = new PlotLength(Units.Meters2ChosenLengthUnits(imageAnnotation.Tag.ToString() == "Min" ? MinElevation : MaxElevation), PlotLengthUnit.Data);
                    }
                    else if (annotation is RectangleAnnotation rectangleAnnotation)
                    {
                        // The same mapping as in addAbEditLine: the "Min" rectangle runs from far
                        // left up to the minimum, and the "Max" rectangle from the maximum to far
                        // right.
                        var isMax = rectangleAnnotation.Tag.ToString() == "Min";
                        rectangleAnnotation.MaximumX =isMax ? Units.Meters2ChosenLengthUnits(MinElevation) : double.MaxValue;
                        rectangleAnnotation.MinimumX = isMax ? double.MinValue : Units.Meters2ChosenLengthUnits(MaxElevation);
                    }
                }
                
                PointsPlot.InvalidatePlot(true);
                // Queues a recount of PercentageSelected after the bounds change.
                _countingWorker.Kick();
            }
        }

        /// <summary>
        /// Closes without writing a selection and clears the selection in progress.
        /// </summary>
        private void cancelClicked(object sender, RoutedEventArgs e)
        {
            _appModel.ProjectVariables.Temp.SelectionInProgress = null;

            ContainerWindow.Close();
        }

        private void showUpDownWindowWith0Decimals(object sender, RoutedEventArgs e)
        {
            CommunicationsHub.ShowCalculator(sender as TextBox, 1, 2, 255);
        }

        private void showUpDownWindowWith1Decimals(object sender, RoutedEventArgs e)
        {
            // The elevation boxes limit the calculator to the data's lowest and highest
            // elevations, converted to display units.
            CommunicationsHub.ShowCalculator(sender as TextBox, 0.1, min: CommonLib.HelperCode.Units.Meters2ChosenLengthUnits(originalElevationPoints.Min(p => p.Z)), max: CommonLib.HelperCode.Units.Meters2ChosenLengthUnits(originalElevationPoints.Max(p => p.Z)));
        }

        /// <summary>
        /// Keeps the points whose elevation lies inclusively between the bounds in meters, the same
        /// test the percentage count uses, and hands them to the project.
        /// </summary>
        private void apply(object a = null, RoutedEventArgs e = null)
        {
            var outputList = originalElevationPoints.Where(p => p.Z >= MinElevation && p.Z <= MaxElevation).ToList();
            _appModel.ProjectVariables.Temp.SelectedElevationList = outputList;
            ContainerWindow.Close();
        }

        /// <summary>
        /// Opening both bounds fully makes generatePlot clamp them back to the data's full range,
        /// so every point is selected again.
        /// </summary>
        private void resetButton_Click(object sender, RoutedEventArgs e)
        {
            MinElevation = double.MinValue;
            MaxElevation = double.MaxValue;
            generatePlot();
        }
    }
}
