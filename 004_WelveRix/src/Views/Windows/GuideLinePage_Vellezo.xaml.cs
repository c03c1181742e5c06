/*
 * Lets the operator define a guidance line from two latitude/longitude points or from point A and
 * a heading, checks the entries, and fills the project's guide list with parallel lines at the
 * track spacing. Show binds the page to itself, loads the heading from GPS and the spacing from
 * the project, and opens the host ChildWindow, while the buttons fill PointA and PointB from GPS
 * or saved markers. makeGuideLines validates, stores the inputs in ProjectVariables and converts A
 * and B to UTM into fields that addGuideLine reads. It then calls addGuideLine once for the centre
 * line and twice per offset step. addGuideLine builds each line around A, drops lines too far from
 * CenterOfmap, trims the ends to the PointMin–PointMax box and adds the line to Guides, and each
 * change to Guides ends with a redraw request.
 */
using CommonLib.Comms.GPSModels;
using CommonLib.HelperCode;
using WelveRix.Helpers;
using WelveRix.Models;
using WelveRix.Singleton;
using MapLib;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using Xceed.Wpf.Toolkit;
using Application = System.Windows.Application;
using static NGettext.Wpf.Translation;

namespace WelveRix.Views.Windows
{
    public partial class GuideLinePage_Vellezo : UserControl
    {
        public static readonly DependencyProperty AppModelProperty = DependencyProperty.Register("_appModel", typeof(AppModel), typeof(GuideLinePage_Vellezo), new PropertyMetadata(null));
        private Point _centerOfMap;
        /// <summary>
        /// Default for DistanceFromCenterOfMap, the greatest distance, in the units of CenterOfmap
        /// and the UTM points, at which a line is still kept by addGuideLine.
        /// </summary>
        private double _distanceFromCenterOfMap = 15000;
        /// <summary>
        /// Set to the 10000 build size on every makeGuideLines run; half of it is the distance each
        /// line reaches either side of A along its heading.
        /// </summary>
        private double _maxHeight;

        /// <summary>
        /// Also set to 10000 per build; half of it bounds how far the offset lines reach across the
        /// heading on each side.
        /// </summary>
        private double _maxWidth;

        /// <summary>
        /// UTM copies of A and B, written by makeGuideLines before any addGuideLine call, because
        /// addGuideLine takes every line's origin from _utmPositionA.
        /// </summary>
        private Point _utmPositionA;
        private Point _utmPositionB;

        public GuideLinePage_Vellezo()
        {
            InitializeComponent();
        }

        public AppModel _appModel
        {
            get => (AppModel)GetValue(AppModelProperty);
            set => SetValue(AppModelProperty, value);
        }

        public Point CenterOfmap
        {
            get => _centerOfMap;
            set => _centerOfMap = value;
        }

        public double DistanceFromCenterOfMap { get => _distanceFromCenterOfMap; set => _distanceFromCenterOfMap = value; }

        public static readonly DependencyProperty GuidanceTypeProperty = DependencyProperty.Register("GuidanceType", typeof(GuidanceTypes), typeof(GuideLinePage_Vellezo), new UIPropertyMetadata(GuidanceTypes.GuidanceLinePattern));

        public GuidanceTypes GuidanceType
        {
            get => (GuidanceTypes)GetValue(GuidanceTypeProperty);
            set => SetValue(GuidanceTypeProperty, value);
        }

        public static readonly DependencyProperty ContainerWindowProperty =
            DependencyProperty.Register("ContainerWindow", typeof(ChildWindow), typeof(GuideLinePage_Vellezo));

        public ChildWindow ContainerWindow
        {
            get => (ChildWindow)GetValue(ContainerWindowProperty);
            set => SetValue(ContainerWindowProperty, value);
        }

        public static readonly DependencyProperty DirectionProperty = DependencyProperty.Register("Direction", typeof(double), typeof(GuideLinePage_Vellezo), new UIPropertyMetadata(0.0));

        public double Direction
        {
            // Folds the stored value into the 0–360 range and drops the sign, so 370 reads as 10
            // and -30 reads as 30; the compass choice in makeGuideLines relies on this range.
            get => Math.Abs((double)GetValue(DirectionProperty) % 360);
            set => SetValue(DirectionProperty, value);
        }

        public static readonly DependencyProperty SwathProperty = DependencyProperty.Register("Swath", typeof(double), typeof(GuideLinePage_Vellezo), new UIPropertyMetadata(0.0));

        public double Swath
        {
            get => (double)GetValue(SwathProperty);
            set => SetValue(SwathProperty, value);
        }

        public static readonly DependencyProperty PointAProperty = DependencyProperty.Register("PointA", typeof(Point), typeof(GuideLinePage_Vellezo));

        public Point PointA
        {
            get => (Point)GetValue(PointAProperty);
            set => SetValue(PointAProperty, value);
        }

        public static readonly DependencyProperty PointBProperty = DependencyProperty.Register("PointB", typeof(Point), typeof(GuideLinePage_Vellezo));

        public Point PointB
        {
            get => (Point)GetValue(PointBProperty);
            set => SetValue(PointBProperty, value);
        }

        public static readonly DependencyProperty PointMaxProperty = DependencyProperty.Register("PointMax", typeof(Point), typeof(GuideLinePage_Vellezo));

        public Point PointMax
        {
            get => (Point)GetValue(PointMaxProperty);
            set => SetValue(PointMaxProperty, value);
        }

        public static readonly DependencyProperty PointMinProperty = DependencyProperty.Register("PointMin", typeof(Point), typeof(GuideLinePage_Vellezo));

        public Point PointMin
        {
            get => (Point)GetValue(PointMinProperty);
            set => SetValue(PointMinProperty, value);
        }

        public void Show(AppModel appModel)
        {
            // Clearing DataContext first makes the bindings read the properties again, because
            // assigning the same object a second time raises no change.
            DataContext = null;
            DataContext = this;
            _appModel = appModel;
            // The GPS error only blocks opening when the project has no guides yet; with existing
            // guides the page still opens.
            if (_appModel.ProjectVariables.Guides is null || !_appModel.ProjectVariables.Guides.Any())
            {
                if (_appModel.GpsCurrentErrorOrWarning?.IsError ?? false)
                {
                    MessageBoxHelper.ShowNonblocking(_("Failed to read GPS data.") + Environment.NewLine + _("Please check your GPS settings."));
                    return;
                }
            }
            GPSState gps = _appModel.GPSManager.Implement1;
            // Heading comes from the implement's GPS state and spacing from the project, so in A +
            // Heading mode the current heading is the default.
            Direction = gps.Heading;
            Swath = _appModel.ProjectVariables.GuideSwath;
            ContainerWindow.Show();
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure with one message: spacing,
        /// point A, then point B or the heading, then distance by UTM zone, then the GPS state, and
        /// last a confirmation when guides already exist. It returns true only when every check
        /// passes.
        /// </summary>
        private bool checkCommonValidation()
        {
            if (double.IsNaN(Swath) || Swath == 0 || string.IsNullOrEmpty(txtPointSwath.Text))
            {
                MessageBoxHelper.ShowNonblocking(_("Please enter track spacing."));
                return false;
            }
            // Spacing below 5 is rejected, so 4.9 fails; this also keeps the divisor in the
            // line-count loop of makeGuideLines at 5 or more for a typed build.
            if (Swath < 5)
            {
                MessageBoxHelper.ShowNonblocking(_("Please enter a wider track spacing value."));
                return false;
            }
            // A coordinate of exactly 0 counts as unset, the same as an empty box, so a point on
            // the equator or the prime meridian cannot be entered.
            if (PointA.X == 0 || PointA.Y == 0 || string.IsNullOrEmpty(txtPointAX.Text) || string.IsNullOrEmpty(txtPointAY.Text))
            {
                MessageBoxHelper.ShowNonblocking(_("Please set Point A."));
                return false;
            }

            // X holds longitude and Y latitude, hence the limits of 180 and 90.
            if (Math.Abs(PointA.X) > 180 || Math.Abs(PointA.Y) > 90)
            {
                MessageBoxHelper.ShowNonblocking(_("Please enter right value of Point A"));
                return false;
            }

            // Only the A-B pattern needs point B; every other type needs a heading instead.
            if (GuidanceType == GuidanceTypes.GuidanceLinePattern)
            {
                if (PointB.X == 0 || PointB.Y == 0 || string.IsNullOrEmpty(txtPointBX.Text) || string.IsNullOrEmpty(txtPointBY.Text))
                {
                    MessageBoxHelper.ShowNonblocking(_("Please set Point B."));
                    return false;
                }

                if (Math.Abs(PointB.X) > 180 || Math.Abs(PointB.Y) > 90)
                {
                    MessageBoxHelper.ShowNonblocking(_("Please enter right value of Point B"));
                    return false;
                }
            }
            else if (double.IsNaN(Direction) || string.IsNullOrEmpty(txtHeadingPointAB.Text))
            {
                MessageBoxHelper.ShowNonblocking(_("Please enter Heading."));
                return false;
            }

            if (_appModel.GpsCurrentErrorOrWarning?.IsError != true)
            {
                // A point is rejected when its UTM zone is more than one away from the project
                // zone, for example zone 56 against a project in zone 54.
                if (Math.Abs(_appModel.ProjectVariables.UtmZone - CoordsConvert.GetUtmZone(PointA)) > 1)
                {
                    MessageBoxHelper.ShowNonblocking(_("You are extremely far away from Point A.") + Environment.NewLine + _("Please check the value again."));
                    return false;
                }
                else if (GuidanceType == GuidanceTypes.GuidanceLinePattern && Math.Abs(_appModel.ProjectVariables.UtmZone - CoordsConvert.GetUtmZone(PointB)) > 1)
                {
                    MessageBoxHelper.ShowNonblocking(_("You are extremely far away from Point B.") + Environment.NewLine + _("Please check the value again."));
                    return false;
                }
            }
            else
            {
                MessageBoxHelper.ShowNonblocking(_("Failed to read GPS data.") + Environment.NewLine + _("Please check your GPS settings."));
                return false;
            }

            // This confirmation is the only blocking dialog in the checks; answering No leaves the
            // existing guides untouched.
            if (_appModel.ProjectVariables.Guides.Count != 0)
            {
                MessageBoxResult result = MessageBoxHelper.Show(_("Do you want to delete the guides and make them again?"), _("Alert"), MessageBoxButton.YesNo);
                if (result != MessageBoxResult.Yes)
                    return false;
            }

            return true;
        }

        private void buttonCreatePointsAB_Click(object sender, RoutedEventArgs args)
        {
            // a binding can't write a typed part back into a Point, so the typed points are read here
            PointA = new Point(double.TryParse(txtPointAX.Text, out var ax) ? ax : 0, double.TryParse(txtPointAY.Text, out var ay) ? ay : 0);
            PointB = new Point(double.TryParse(txtPointBX.Text, out var bx) ? bx : 0, double.TryParse(txtPointBY.Text, out var by) ? by : 0);
            makeGuideLines(false);
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs args)
        {
            ContainerWindow.Close();
        }

        private void buttonRemove_Click(object sender, RoutedEventArgs e)
        {
            // The question is skipped when there is nothing to delete, but the list is still
            // cleared and a redraw requested.
            if (_appModel.ProjectVariables.Guides.Count != 0)
            {
                MessageBoxResult result = MessageBoxHelper.Show(_("Do you want to delete guide lines?"), _("Alert"), MessageBoxButton.YesNo);
                if (result != MessageBoxResult.Yes)
                    return;
            }

            clearGuideLines();
            ContainerWindow.Close();
        }

        /// <summary>
        /// Clears the project's guides and the selection together, so nothing stays selected after
        /// its line is gone, then asks for a full redraw.
        /// </summary>
        private void clearGuideLines()
        {
            _appModel.ProjectVariables.Guides.Clear();
            _appModel.SelectedGuideLine = null;
            CommunicationsHub.RequestAllRawPointsRedraw(this, RawDataModes.All);
        }

        /// <summary>
        /// With extend false it builds from the page inputs after validation and closes the window.
        /// With extend true it skips validation and rebuilds from the A, B, type and direction
        /// already stored in ProjectVariables, leaving the window open. Either way it does nothing
        /// outside the GuidanceLines wizard step.
        /// </summary>
        public void makeGuideLines(bool extend)
        {

            if (_appModel.ProjectVariables.Temp.CurrentWizardStep != LorvaLioWizardSteps.GuidanceLines)
                return;

            if (!extend)
                if (!checkCommonValidation()) return;

        
            GuidanceTypes type = GuidanceType;

            // Guides are cleared before the GPS check below, so a GPS error at that point leaves
            // the project with no guides.
            clearGuideLines();

            const double size = 10000;
            _maxWidth = size;
            _maxHeight = size;

            if (extend)
            {
                // For a rebuild each stored point is converted in the project zone, the same
                // zone used for typed input.
                _utmPositionA = CoordsConvert.ConvertLlToUtm(_appModel.ProjectVariables.GuidePointA, _appModel.ProjectVariables.UtmZone, "");
                _utmPositionB = CoordsConvert.ConvertLlToUtm(_appModel.ProjectVariables.GuidePointB, _appModel.ProjectVariables.UtmZone, "");
                type = _appModel.ProjectVariables.GuidanceType;
                Direction = _appModel.ProjectVariables.GuideDirection;
            }
            else
            {
                _utmPositionA = CoordsConvert.ConvertLlToUtm(PointA, _appModel.ProjectVariables.UtmZone, "");
                _utmPositionB = CoordsConvert.ConvertLlToUtm(PointB, _appModel.ProjectVariables.UtmZone, "");

                _appModel.ProjectVariables.GuidePointA = PointA;
                _appModel.ProjectVariables.GuidePointB = PointB;
                _appModel.ProjectVariables.GuideSwath = Swath;
                // In A-B mode the heading is the bearing from A to B, which overrides the
                // Direction box; in heading mode B is still converted and stored but does not
                // shape the lines.
                if (type == GuidanceTypes.GuidanceLinePattern)
                    Direction = GeoCalcs.Points2Bearing(_utmPositionA, _utmPositionB);
                _appModel.ProjectVariables.GuideDirection = Direction;
            }

            if (_appModel.GpsCurrentErrorOrWarning?.IsError ?? false) return;


            // Builds a two-point polyline from the current calibrated GPS position to A; a
            // position with X or Y of 0 counts as no fix, and the distance check is skipped.
            List<Point> pointA = new List<Point>() { _appModel.GPSManager.Implement1.UtmPositionZeroCalibrated.ToPoint() };
            if (_appModel.GPSManager.Implement1.UtmPositionZeroCalibrated.ToPoint().X != 0)
            {
                if (_appModel.GPSManager.Implement1.UtmPositionZeroCalibrated.ToPoint().Y != 0)
                {
                    pointA.Add(_utmPositionA);
                    // The warning fires at half the build size, 5000, the distance at which A's
                    // lines end along their heading; it is queued on a worker task so building
                    // does not wait for it.
                    if (pointA.LengthOfPolyline() >= size / 2)
                    {
                        Task.Run(() => { MessageBoxHelper.ShowNonblocking(_("You are too far from Point A.") + Environment.NewLine + _("We recommend creating a new A Point.")); });
                    }
                }
            }

            
            string positiveDirection;
            string negativeDirection;
            // Picks the side letters from the heading: headings above 45 up to 135 give N and S,
            // above 225 up to 315 give S and N, above 135 up to 225 give E and W, and the rest
            // give W and E.
            if (Direction > 45 && Direction <= 135)
            {
                positiveDirection = "N";
                negativeDirection = "S";
            }
            else if (Direction > 225 && Direction <= 315)
            {
                positiveDirection = "S";
                negativeDirection = "N";
            }
            else if (Direction > 135 && Direction <= 225)
            {
                positiveDirection = "E";
                negativeDirection = "W";
            }
            else
            {
                positiveDirection = "W";
                negativeDirection = "E";
            }


            // Reads the stored spacing, which makeGuideLines has just set for a typed build and
            // which a rebuild reuses.
            if (_appModel.ProjectVariables.GuideSwath == 0)
                return;

            // Runs from 0 to half the width divided by the spacing rounded to a whole number. With
            // spacing 12 that is 5000 / 12 = 416.67, so i runs 0 to 416 and gives up to 833 lines:
            // one centre line and two lines for each step.
            for (int i = 0; i <= _maxWidth / 2 / Convert.ToInt16(_appModel.ProjectVariables.GuideSwath); i++)
            {
                if (i == 0)
                {
                    // The centre line through A is named C0.
                    addGuideLine("C", i);
                }
                else
                {
                    // Step i gives an offset of +i spacings named with the negative letter and one
                    // of -i spacings named with the positive letter, so both read as, say, N3 and
                    // S3.
                    addGuideLine(negativeDirection, i);
                    addGuideLine(positiveDirection, -1 * i);
                }
            }
            CommunicationsHub.RequestAllRawPointsRedraw(this, RawDataModes.All);
            if (!extend)
                ContainerWindow.Close();
        }
        /// <summary>
        /// The w loop runs exactly twice, at -5000 and +5000, so each line has two end points 10000
        /// apart. Each end is A plus the vector (spacing × no, w), rotated by Direction; with
        /// spacing 12 and no -3 the line sits 36 to the other side of A.
        /// </summary>
        private  void addGuideLine(string name, int no)
        {
            Point3D position = new Point3D(_utmPositionA.X, _utmPositionA.Y, 0);
            GuideLine tempGuideLine = new GuideLine();
            tempGuideLine.News = name;
            tempGuideLine.No = Math.Abs(no);
            tempGuideLine.Name = tempGuideLine.News + tempGuideLine.No;
            for (double w = -1 * _maxHeight / 2; w <= _maxHeight / 2; w += _maxHeight)
            {
                Vector3D diff = new Vector3D(_appModel.ProjectVariables.GuideSwath * no, w, position.Z).RotateIn2d(Direction);
                XYZPoint point = new XYZPoint(position + diff);
                tempGuideLine.Points.Add(point);
            }

            // Lines whose distance from CenterOfmap, rounded to two decimals, exceeds
            // DistanceFromCenterOfMap are never added.
            if (Math.Round(tempGuideLine.Points[0].DistanceOfPointToLine(tempGuideLine.Points[1], CenterOfmap, true), 2) <= DistanceFromCenterOfMap)
            {
                // Each end outside the PointMin–PointMax box is moved to where the line crosses
                // the broken side, but only if that crossing lies within the box's other range;
                // otherwise the end is left as it is. The second end is computed from the possibly
                // moved first end, which is still on the same line.
                for (int h = 0; h < tempGuideLine.Points.Count; h++)
                {
                    if (tempGuideLine.Points[h].X > PointMax.X)
                    {
                        var y = findAxisYOnLine(tempGuideLine.Points[0], tempGuideLine.Points[1], PointMax.X);
                        if (y >= PointMin.Y)
                            if (y <= PointMax.Y)
                            {
                                tempGuideLine.Points[h].Y = y;
                                tempGuideLine.Points[h].X = PointMax.X;
                            }
                    }
                    if (tempGuideLine.Points[h].X < PointMin.X)
                    {
                        var y = findAxisYOnLine(tempGuideLine.Points[0], tempGuideLine.Points[1], PointMin.X);
                        if (y >= PointMin.Y)
                            if (y <= PointMax.Y)
                            {
                                tempGuideLine.Points[h].Y = y;
                                tempGuideLine.Points[h].X = PointMin.X;
                            }
                    }
                    if (tempGuideLine.Points[h].Y > PointMax.Y)
                    {
                        var x = findAxisXOnLine(tempGuideLine.Points[0], tempGuideLine.Points[1], PointMax.Y);
                        if (x >= PointMin.X)
                            if (x <= PointMax.X)
                            {
                                tempGuideLine.Points[h].X = x;
                                tempGuideLine.Points[h].Y = PointMax.Y;
                            }
                    }
                    if (tempGuideLine.Points[h].Y < PointMin.Y)
                    {
                        var x = findAxisXOnLine(tempGuideLine.Points[0], tempGuideLine.Points[1], PointMin.Y);
                        if (x >= PointMin.X)
                            if (x <= PointMax.X)
                            {
                                tempGuideLine.Points[h].X = x;
                                tempGuideLine.Points[h].Y = PointMin.Y;
                            }
                    }
                }

                _appModel.ProjectVariables.Guides.Add(tempGuideLine);
            }
        }

        /// <summary>
        /// Linear interpolation along the line through the two points: A(0,0), B(10,20) and x = 5
        /// give 0 + 5/10 × 20 = 10. When both points share X the division gives infinity or NaN,
        /// which fails the caller's range checks, so no point moves.
        /// </summary>
        private double findAxisYOnLine(XYZPoint pointA, XYZPoint pointB, double x)
        {
            return pointA.Y + (x - pointA.X) / (pointB.X - pointA.X) * (pointB.Y - pointA.Y);
        }
        /// <summary>
        /// The same interpolation with the axes swapped: A(0,0), B(10,20) and y = 5 give 0 + 5/20 ×
        /// 10 = 2.5.
        /// </summary>
        private double findAxisXOnLine(XYZPoint pointA, XYZPoint pointB, double y)
        {
            return pointA.X + (y - pointA.Y) / (pointB.Y - pointA.Y) * (pointB.X - pointA.X);
        }
        /// <summary>
        /// Takes the current calibrated UTM position and converts it to latitude and longitude
        /// using the project zone number joined with UtmNS.
        /// </summary>
        private void buttonSetPointA_Click(object sender, RoutedEventArgs e)
        {
            if (_appModel.GpsCurrentErrorOrWarning?.IsError != true)
            {
                PointA = _appModel.GPSManager.Implement1.UtmPositionZeroCalibrated.ToPoint();
                PointA = CoordsConvert.ConvertUtmToLl(PointA, _appModel.ProjectVariables.UtmZone.ToString() + _appModel.ProjectVariables.UtmNS);
            }
            else
            {
                MessageBoxHelper.ShowNonblocking(_("Failed to read GPS data.") + Environment.NewLine + _("Please check your GPS settings."));
                // Resetting to (0,0) makes validation report the point as unset instead of keeping
                // an old value.
                PointA = new Point(0, 0);
            }
        }

        private void buttonSetPointB_Click(object sender, RoutedEventArgs e)
        {
            if (_appModel.GpsCurrentErrorOrWarning?.IsError != true)
            {
                PointB = _appModel.GPSManager.Implement1.UtmPositionZeroCalibrated.ToPoint();
                PointB = CoordsConvert.ConvertUtmToLl(PointB, _appModel.ProjectVariables.UtmZone.ToString() + _appModel.ProjectVariables.UtmNS);
            }
            else
            {
                MessageBoxHelper.ShowNonblocking(_("Failed to read GPS data.") + Environment.NewLine + _("Please check your GPS settings."));
                PointB = new Point(0, 0);
            }
        }

        /// <summary>
        /// Point A is set only when the marker list returns OK; the chosen value goes through the
        /// same UTM-to-latitude/longitude conversion as a GPS fix.
        /// </summary>
        private void buttonSetPointAMarker_Click(object sender, RoutedEventArgs e)
        {
                PointLabelListWindow.Show(_appModel, (result, value) => {
                    if (result == MessageBoxResult.OK)
                    {
                        PointA = value;
                        PointA = CoordsConvert.ConvertUtmToLl(PointA, _appModel.ProjectVariables.UtmZone.ToString() + _appModel.ProjectVariables.UtmNS);
                    }
                });
        }

        private void buttonSetPointBMarker_Click(object sender, RoutedEventArgs e)
        {
                PointLabelListWindow.Show(_appModel, (result, value) =>
                {
                    if (result == MessageBoxResult.OK)
                    {
                        PointB = value;
                        PointB = CoordsConvert.ConvertUtmToLl(PointB, _appModel.ProjectVariables.UtmZone.ToString() + _appModel.ProjectVariables.UtmNS);
                    }
                });
        }
        /// <summary>
        /// Wired to the coordinate boxes and the mode choices in the XAML; passes the focused
        /// TextBox and 0.000001 to CommunicationsHub.ShowCalculator.
        /// </summary>
        private void showUpDownWindowWith6Decimals(object sender, RoutedEventArgs e)
        {
            CommunicationsHub.ShowCalculator(sender as TextBox , 0.000001);
        }

        /// <summary>
        /// Wired to the heading and spacing boxes; passes the focused TextBox and 0.001 to
        /// CommunicationsHub.ShowCalculator.
        /// </summary>
        private void showUpDownWindowWith3Decimals(object sender, RoutedEventArgs e)
        {
            CommunicationsHub.ShowCalculator(sender as TextBox, 0.001);
        }
    }
}
