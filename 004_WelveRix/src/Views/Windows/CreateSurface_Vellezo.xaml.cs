/*
 * Builds a flat or sloped grid of elevation points around the implement's current GPS position and
 * adds it to the project's working elevation points. The user sets length, width, slope direction
 * and slope percentages through the dependency properties, and Show only opens the container
 * window when GPS reports no error. On apply, the checks run in order: demo mode, GPS position,
 * then size limit. Next clearExistingPointsAndConfirm asks about overlapping points. The points
 * are then generated with GetPixelDensity spacing, and the elevation range, activity log and
 * redraw are updated.
 */
using CommonLib.Comms.GPSModels;
using CommonLib.HelperCode;
using WelveRix.Helpers;
using WelveRix.Models;
using NGettext.Wpf;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using static CommonLib.Telemetry;

namespace WelveRix.Views.Windows
{
    /// <summary>
    /// Interaction logic for CreateSurface_Vellezo.xaml
    /// </summary>
    public partial class CreateSurface_Vellezo : UserControl
    {
        public static readonly DependencyProperty ContainerWindowProperty =
            DependencyProperty.Register(nameof(ContainerWindow),
            typeof(Xceed.Wpf.Toolkit.ChildWindow), typeof(CreateSurface_Vellezo));
        public static readonly DependencyProperty FieldLengthProperty =
            DependencyProperty.Register(nameof(FieldLength), typeof(double), typeof(CreateSurface_Vellezo),
                new PropertyMetadata(100.0, delegate(DependencyObject e, DependencyPropertyChangedEventArgs s)
                {
                    // A negative value is flipped to its positive. Setting the property again
                    // re-enters this callback with the positive value, so it stops after one
                    // round. For example, -50 becomes 50.
                    if ((double)s.NewValue < 0)
                        (e as CreateSurface_Vellezo).FieldLength *= -1;
                }));
        public static readonly DependencyProperty FieldWidthProperty =
            DependencyProperty.Register(nameof(FieldWidth), typeof(double), typeof(CreateSurface_Vellezo),
                new PropertyMetadata(100.0, delegate(DependencyObject e, DependencyPropertyChangedEventArgs s)
                {
                    if ((double)s.NewValue < 0)
                        (e as CreateSurface_Vellezo).FieldWidth *= -1;
                }));
        public static readonly DependencyProperty PrimarySlopeDirectionProperty =
            DependencyProperty.Register(nameof(PrimarySlopeDirection), typeof(double), typeof(CreateSurface_Vellezo),
                new PropertyMetadata(0.0));
        public static readonly DependencyProperty PrimarySlopePercentageProperty =
            DependencyProperty.Register(nameof(PrimarySlopePercentage), typeof(double), typeof(CreateSurface_Vellezo),
                new PropertyMetadata(0.0));
        public static readonly DependencyProperty SecondarySlopePercentageProperty =
            DependencyProperty.Register(nameof(SecondarySlopePercentage), typeof(double), typeof(CreateSurface_Vellezo),
                new PropertyMetadata(0.0));
        public static readonly DependencyProperty UseSecondarySlopeProperty =
            DependencyProperty.Register(nameof(UseSecondarySlope), typeof(bool), typeof(CreateSurface_Vellezo),
                new PropertyMetadata(false));
        public static readonly DependencyProperty StartFromEdgeProperty =
            DependencyProperty.Register(nameof(StartFromEdge), typeof(bool), typeof(CreateSurface_Vellezo),
                new PropertyMetadata(false));

        /// <summary>
        /// Stores the AppModel passed to Show, so applyClicked later reads the same GPS manager,
        /// permissions and project variables.
        /// </summary>
        public static readonly DependencyProperty AppModelProperty =
            DependencyProperty.Register(nameof(_appModel), typeof(AppModel), typeof(CreateSurface_Vellezo),
                new PropertyMetadata());

        public Xceed.Wpf.Toolkit.ChildWindow ContainerWindow
        {
            get => (Xceed.Wpf.Toolkit.ChildWindow)GetValue(ContainerWindowProperty);
            set => SetValue(ContainerWindowProperty, value);
        }

        public CreateSurface_Vellezo()
        {
            InitializeComponent();
            DataContext = this;
        }

        public void Show(AppModel appModel)
        {
            _appModel = appModel;

            // When the GPS reports an error, only a non-blocking message is shown and the window
            // stays closed. A warning, or no status at all, still opens it.
            if (_appModel.GpsCurrentErrorOrWarning?.IsError ?? false)
            {
                MessageBoxHelper.ShowNonblocking(Translation._("When creating a magic plane we use your location.") + Environment.NewLine
                    + Translation._("Currently you aren't receiving good GPS"));
            }
            else
            {
                ContainerWindow.Show();
            }
        }

        public double FieldLength
        {
            get => (double)GetValue(FieldLengthProperty);
            set => SetValue(FieldLengthProperty, value);
        }

        public double FieldWidth
        {
            get => (double)GetValue(FieldWidthProperty);
            set => SetValue(FieldWidthProperty, value);
        }

        public double PrimarySlopeDirection
        {
            get => (double)GetValue(PrimarySlopeDirectionProperty);
            set => SetValue(PrimarySlopeDirectionProperty, value);
        }

        public double PrimarySlopePercentage
        {
            get => (double)GetValue(PrimarySlopePercentageProperty);
            set => SetValue(PrimarySlopePercentageProperty, value);
        }

        public double SecondarySlopePercentage
        {
            get => (double)GetValue(SecondarySlopePercentageProperty);
            set => SetValue(SecondarySlopePercentageProperty, value);
        }

        public bool UseSecondarySlope
        {
            get => (bool)GetValue(UseSecondarySlopeProperty);
            set => SetValue(UseSecondarySlopeProperty, value);
        }

        public bool StartFromEdge
        {
            get => (bool)GetValue(StartFromEdgeProperty);
            set => SetValue(StartFromEdgeProperty, value);
        }

        private AppModel _appModel
        {
            get => (AppModel)GetValue(AppModelProperty);
            set => SetValue(AppModelProperty, value);
        }

        private void cancelClicked(object sender, RoutedEventArgs e)
        {
            ContainerWindow.Close();
        }

        private void applyClicked(object sender, RoutedEventArgs e)
        {
            if (_appModel.Permissions.IsDemo)
            {
                CommonLib.HelperCode.MessageBoxHelper.Show(Translation._("Sorry, this can't be done in the demo."));
            }
            else
            {
                // This zero-calibrated position of Implement1 is the origin of every generated
                // point. A default value is treated as having no position.
                var original = _appModel.GPSManager.Implement1.UtmPositionZeroCalibrated;
                if (original == default)
                {
                    CommonLib.HelperCode.MessageBoxHelper.Show(Translation._("Unable to create a surface when you don't have a GPS position. Connect your GPS and try again."));
                }
                else if (FieldLength > 2000 || FieldWidth > 2000)
                {
                    CommonLib.HelperCode.MessageBoxHelper.Show(
                        Translation._("Field length and width can't exceed {0}. Please reduce it and try again.", CommonLib.HelperCode.LengthConverter.MetersTo(2000)),
                        Translation._("Alert"));
                }
                else if (clearExistingPointsAndConfirm(PrimarySlopeDirection, StartFromEdge, FieldWidth, FieldLength,
                    _appModel.GPSManager.Implement1.UtmPositionZeroCalibrated.ToPoint(),
                    _appModel.ProjectVariables.CurrentElevationPoints))
                {
                    List<XYZPoint> pointsToAdd = new List<XYZPoint>();
                    double pixelWidth = GetPixelDensity(FieldLength, FieldWidth);

                    //Loop though all cells
                    for (double x = -FieldWidth / 2; x <= FieldWidth / 2; x += pixelWidth)
                        for (double y = StartFromEdge ? 0 : -FieldLength / 2; y <= (StartFromEdge ? FieldLength : FieldLength / 2); y += pixelWidth)
                        {
                            //Calculate elevation to next cell
                            double elevation = -0.01 * PrimarySlopePercentage * y;
                            // The secondary slope works across x in the same way and is added on
                            // top of the primary slope.
                            if (UseSecondarySlope)
                                elevation -= 0.01 * SecondarySlopePercentage * x;
                            //Apply the direction properly, and add to the temp storage list.
                            var vector = new Vector3D(x, y, elevation).RotateIn2d(PrimarySlopeDirection);
                            pointsToAdd.Add(new XYZPoint(original + vector));
                        }

                    //Move the points to the working elevation list
                    _appModel.ProjectVariables.CurrentElevationPoints.AddAll(pointsToAdd);

                    // Runs after the points are added, so the elevation range includes the new
                    // surface before redrawing.
                    _appModel.UpdateElevationRange();
                    //Add the activity log record
                    _appModel.ProjectVariables.ActivityLog.Add(new LogActivity { Title = Translation._("Create surface by Magic Plane") });

                    //Mark the surface to be redrawn and close the window
                    WelveRix.Singleton.CommunicationsHub.RequestAllRawPointsRedraw(this, RawDataModes.All);
                    ContainerWindow.Close();
                }
            }
        }

        /// <summary>
        /// Picks the grid spacing: a fifth-based division of the shorter side, or a third of it for small fields.
        /// </summary>
        public static double GetPixelDensity(double fieldLength, double fieldWidth)
        {
            var minLength = Math.Min(fieldLength, fieldWidth);
            if (minLength < 15)
                return minLength / 3;
            else
                return minLength / (int)(minLength / 5);
        }

        internal static readonly string MAGIC_PLANE_OVERLAPPING_POINTS_MESSAGE = Translation._("The magic plane overlaps with other points. Do you want to delete the overlapped points (recommended)?");
        internal static readonly string MAGIC_PLANE_CONFIRMATION_MESSAGE = Translation._("Do you want to create a surface?");
        /// <summary>
        /// Returns true when generation should go ahead. If points fall inside the planned
        /// rectangle, Yes deletes them and returns true, No keeps them and returns true, and Cancel
        /// returns false. If nothing overlaps, a plain Yes/No confirmation decides.
        /// </summary>
        internal static bool clearExistingPointsAndConfirm(double direction, bool fromEdge, double fieldWidth, double fieldLength,
            Point currentPosition, System.Collections.ObjectModel.ObservableCollection<XYZPoint> currentElevationPoints)
        {
            // The 0.01 margin widens the rectangle slightly, so existing points lying exactly on
            // the outer grid lines still count as overlapping.
            var minX = -fieldWidth / 2 - 0.01;
            var maxX = fieldWidth / 2 + 0.01;
            var minY = (fromEdge ? 0 : -fieldLength / 2) - 0.01;
            var maxY = (fromEdge ? fieldLength : fieldLength / 2) + 0.01;

            // The corners are built in local field coordinates, then rotated by the slope
            // direction and moved to the current position. They follow the same layout as the
            // generation loop.
            var boundingPolygon = new[] {
                    new { X = minX, Y = minY }, new { X = minX, Y = maxY },
                    new { X = maxX, Y = maxY }, new { X = maxX, Y = minY },
                }.Select(x => currentPosition + new Vector(x.X, x.Y).Rotate(direction)).ToList();

            var overlappingPoints = currentElevationPoints.Where(p => PolygonMath.PointInPolygon(boundingPolygon, p.ToPoint()));
            if (overlappingPoints.Any())
            {
                var result = MessageBoxHelper.Show(MAGIC_PLANE_OVERLAPPING_POINTS_MESSAGE, null, MessageBoxButton.YesNoCancel);
                if (result == MessageBoxResult.Yes)
                {
                    currentElevationPoints.RemoveAll(overlappingPoints);
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    return false;
                }
            }
            else
            {
                if (MessageBoxHelper.Show(MAGIC_PLANE_CONFIRMATION_MESSAGE, null, MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    return false;
                }
            }

            return true;
        }

        private void showUpDownWindowWith2Decimals(object sender, RoutedEventArgs e)
        {
            WelveRix.Singleton.CommunicationsHub.ShowCalculator(sender as TextBox, .01, 1, double.MaxValue);
        }

        private void showUpDownWindowForDirection(object sender, RoutedEventArgs e)
        {
            WelveRix.Singleton.CommunicationsHub.ShowCalculator(sender as TextBox, .01, 0, 360);
        }

        private void showUpDownWindowForSlope(object sender, RoutedEventArgs e)
        {
            WelveRix.Singleton.CommunicationsHub.ShowCalculator(sender as TextBox, .01, -10000, 10000);
        }

        private void showUpDownWindowMax2000m(object sender, RoutedEventArgs e)
        {
            // Flooring the converted limit keeps the whole-unit bound at or below 2000 meters, in
            // line with the size check in applyClicked.
            WelveRix.Singleton.CommunicationsHub.ShowCalculator(sender as TextBox, 1, 1, Math.Floor(Units.Meters2ChosenLengthUnits(2000)));
        }
    }
}
