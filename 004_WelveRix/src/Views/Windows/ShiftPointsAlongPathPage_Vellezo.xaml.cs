/*
 * Previews a sideways shift of the project's recorded elevation points, then keeps or reverts it.
 * Show takes a snapshot of the current points, sets the slider range for the length unit and draws
 * a first, unshifted preview. After that, each change to the shift value reruns performShift,
 * through its property callback or once when a slider drag ends, and so does each edit of the pass
 * separation text. performShift writes its result to ElevationPointsBeingCollected and asks for an
 * elevation redraw, leaving the snapshot untouched. OK keeps the last preview, Cancel writes fresh
 * copies of the snapshot back, and a shared busy flag blocks reruns during a drag or while a run
 * is going.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using System.Linq;
using System.Collections.Generic;
using CommonLib.HelperCode;
using Xceed.Wpf.Toolkit;
using NGettext.Wpf;
using WelveRix.Helpers;

namespace WelveRix.Views.Windows
{
    /// <summary>
    /// Interaction logic for ShiftPointsAlongPathPage_Vellezo.xaml
    /// </summary>
    public partial class ShiftPointsAlongPathPage_Vellezo : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Registered under the same name as its wrapper property so bindings and GetValue/SetValue
        /// reach one value; it stays null until Show assigns it.
        /// </summary>
        public static readonly DependencyProperty AppModelProperty =
   System.Windows.DependencyProperty.Register("_appModel", typeof(Models.AppModel),
       typeof(ShiftPointsAlongPathPage_Vellezo), new PropertyMetadata(null));
        public Models.AppModel _appModel
        {
            get { return (Models.AppModel)GetValue(AppModelProperty); }
            set { SetValue(AppModelProperty, value); }
        }

        public ShiftPointsAlongPathPage_Vellezo()
        {
            InitializeComponent();
        }

        //Window Handles
        public static readonly DependencyProperty ContainerWindowProperty = DependencyProperty.Register("ContainerWindow", typeof(ChildWindow), typeof(ShiftPointsAlongPathPage_Vellezo));
        /// <summary>
        /// Hosting window that Show opens and OK and Cancel close; it must be set before Show is
        /// called, and the separation text handler reads its Visibility.
        /// </summary>
        public ChildWindow ContainerWindow
        {
            get { return (ChildWindow)GetValue(ContainerWindowProperty); }
            set { SetValue(ContainerWindowProperty, value); }
        }

        //Shift Dependency Properties
        public static readonly DependencyProperty SeparationDistanceProperty = DependencyProperty.Register("SeparationDistance", typeof(double), typeof(ShiftPointsAlongPathPage_Vellezo), new FrameworkPropertyMetadata((double)20));
        /// <summary>
        /// Pass spacing, default 20; it has no change callback, so edits reach performShift only
        /// through the separation text box's TextChanged handler.
        /// </summary>
        public double SeparationDistance
        {
            get { return (double)GetValue(SeparationDistanceProperty); }
            set
            {
                SetValue(SeparationDistanceProperty, value);
            }
        }
        public static readonly DependencyProperty ShiftDistanceProperty = DependencyProperty.Register("ShiftDistance", typeof(double), typeof(ShiftPointsAlongPathPage_Vellezo), new FrameworkPropertyMetadata((double)0, OnShiftDistancePropertyChanged));
        public double ShiftDistance
        {
            get { return (double)GetValue(ShiftDistanceProperty); }
            set
            {
                SetValue(ShiftDistanceProperty, value);
            }
        }
        /// <summary>
        /// Runs the shift on each change of value; while a slider drag holds the busy flag,
        /// performShift returns at once.
        /// </summary>
        public static void OnShiftDistancePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue != e.NewValue)
            {
                ((ShiftPointsAlongPathPage_Vellezo)d).performShift();
            }
        }
        //Slider Dependency Properties
        public static readonly DependencyProperty MinimumShiftProperty = DependencyProperty.Register("MinimumShift", typeof(double), typeof(ShiftPointsAlongPathPage_Vellezo), new UIPropertyMetadata(0.0));
        public double MinimumShift
        {
            get { return (double)GetValue(MinimumShiftProperty); }
            set { SetValue(MinimumShiftProperty, value); }
        }
        /// <summary>
        /// Upper slider bound, kept in meters: Show sets 30 for meters and the meter value of 100
        /// ft for the feet-based units.
        /// </summary>
        public static readonly DependencyProperty MaximumShiftProperty = DependencyProperty.Register("MaximumShift", typeof(double), typeof(ShiftPointsAlongPathPage_Vellezo), new UIPropertyMetadata(30.0));
        public double MaximumShift
        {
            get { return (double)GetValue(MaximumShiftProperty); }
            set { SetValue(MaximumShiftProperty, value); }
        }

        //Variables for Changes
        public List<XYZPoint> elevationPoints { get; set; }
        /// <summary>
        /// Built in Show from new XYZPoint objects rather than the live ones; a zero shift and
        /// Cancel both restore from here.
        /// </summary>
        public ObservableCollection<XYZPoint> originalElevationPoints { get; set; }

        public void Show(Models.AppModel appModel)
        {
            // Removing before adding keeps exactly one subscription however many times Show is
            // called.
            textBoxSeparationDistance.TextChanged -= textBoxSeparationDistance_TextChanged;
            textBoxSeparationDistance.TextChanged += textBoxSeparationDistance_TextChanged;
            // Clearing first makes WPF re-evaluate every binding even when the context is already
            // this page.
            DataContext = null;
            DataContext = this;

            _appModel = appModel;
            elevationPoints = _appModel.ProjectVariables.CurrentElevationPoints.ToList();
            originalElevationPoints = _appModel.ProjectVariables.CurrentElevationPoints.Select(e => { return new XYZPoint(e.X, e.Y, e.Z); }).ToObservable();
            switch (appModel.ApplicationSettings.LengthType)
            {
                case LengthTypes.meters: MaximumShift = 30; break;
                case LengthTypes.feet: MaximumShift = Units.FeetToMeters(100); break;
                case LengthTypes.inches2: MaximumShift = Units.FeetToMeters(100); break;
                default: MaximumShift = 30; break;
            }
            ContainerWindow.Show();
            // WPF only runs the change callback when the value actually changes, so if it was
            // already zero nothing would fire; the direct call guarantees the first preview.
            ShiftDistance = 0;
            performShift();
        }

        private void buttonOk_Click(object sender, RoutedEventArgs args)
        {
            ContainerWindow.Close();
        }

        /// <summary>
        /// True while a shift runs and during a slider drag; performShift returns at once while it
        /// is set, so a drag yields one shift when it ends.
        /// </summary>
        private bool _shiftInProgress = false;
        public void performShift()
        {
            if (elevationPoints == null)
                return;
            if (_shiftInProgress)
                return;

            _shiftInProgress = true;
            // The flag is cleared before returning so a corrected spacing can trigger the next
            // run.
            if (SeparationDistance <= 0)
            {
                MessageBoxHelper.ShowNonblocking(NGettext.Wpf.Translation._("Pass Separation should be greater than zero"));
                _shiftInProgress = false;
                return;
            }
            // A zero shift skips ShiftLines and publishes new copies of the snapshot, so the
            // preview never holds the snapshot's own objects.
            if (ShiftDistance == 0)
            {
                _appModel.ProjectVariables.ElevationPointsBeingCollected =
                                    originalElevationPoints.Select(e => { return new XYZPoint(e.X, e.Y, e.Z); }).ToObservable();
            }
            else
            {
                // The list taken in Show is passed on every run together with the total
                // ShiftDistance, not a step from the last preview: moving the slider from 2 to 3
                // passes 3.
                var currentPolygonCollection = PolyLineUtils.ShiftLines(elevationPoints, ShiftDistance, SeparationDistance);
                _appModel.ProjectVariables.ElevationPointsBeingCollected = new ObservableCollection<XYZPoint>(currentPolygonCollection);
            }
            // Requests a redraw of the elevation points so the map shows the collection just
            // assigned.
            Singleton.CommunicationsHub.RequestAllRawPointsRedraw(this, RawDataModes.Elevations);
            _shiftInProgress = false;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs args)
        {
            // If the shift was nonzero, this already restores the originals through the callback;
            // the explicit restore and redraw below also cover a shift that was already zero,
            // where no callback runs.
            ShiftDistance = 0;
            _appModel.ProjectVariables.ElevationPointsBeingCollected =
                originalElevationPoints.Select(e => { return new XYZPoint(e.X, e.Y, e.Z); }).ToObservable();
            Singleton.CommunicationsHub.RequestAllRawPointsRedraw(this, RawDataModes.Elevations);
            ContainerWindow.Close();
        }
        /// <summary>
        /// Opens the calculator on the sending text box with a step of 0.000001.
        /// </summary>
        private void showUpDownWindowWith6Decimals(object sender, System.Windows.RoutedEventArgs e)
        {
            Singleton.CommunicationsHub.ShowCalculator(sender as System.Windows.Controls.TextBox, 0.000001);
        }
        private void showUpDownWindowWith3Decimals(object sender, System.Windows.RoutedEventArgs e)
        {
            Singleton.CommunicationsHub.ShowCalculator(sender, 0.001);
        }
        private void showUpDownWindowWith3DecimalsShift(object sender, System.Windows.RoutedEventArgs e)
        {
            // The limits are converted from meters to the chosen unit, the minimum rounded to a
            // whole number and the maximum to two decimals; with meters chosen the range offered
            // is 0 to 30.
            Singleton.CommunicationsHub.ShowCalculator(sender as System.Windows.Controls.TextBox, 0.001, Math.Round(Units.Meters2ChosenLengthUnits(MinimumShift)), Math.Round(Units.Meters2ChosenLengthUnits(MaximumShift), 2));
        }
        /// <summary>
        /// Blocks performShift during the drag, so the ShiftDistance updates the slider binding
        /// makes on the way do not each rerun the shift.
        /// </summary>
        private void slider_DragStarted(object sender, DragStartedEventArgs e)
        {
            _shiftInProgress = true;
        }

        /// <summary>
        /// The flag must be cleared first, otherwise performShift would return without applying the
        /// final value.
        /// </summary>
        private void slider_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            _shiftInProgress = false;
            performShift();
        }

        private void textBoxSeparationDistance_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Ignores text changes while the page or its window is hidden, such as those raised
            // when Show resets the DataContext before opening the window.
            if ((this.Visibility == Visibility.Visible) && (ContainerWindow.Visibility == Visibility.Visible))
            {
                performShift();
            }
        }
    }
}
