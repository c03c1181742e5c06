/*
 * Lets the user enter a slope as a percentage, a ratio or an angle while storing only one value,
 * the Percentage dependency property. Degrees, Ratio and Radians are computed on every read and
 * convert back into Percentage on every write. A write to any of them therefore runs the
 * Percentage change callback. That callback raises change notifications for the three derived
 * names, so every binding on the control shows the same slope.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using WelveRix.Models;

namespace WelveRix.Controls
{
    /// <summary>
    /// Interaction logic for SlopeInput.xaml
    /// </summary>
    public partial class SlopeInput : NotifyableUserControl
    {
        public SlopeInput()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Defaults to a 5% slope. It binds two-way by default and pushes to the source on every
        /// change rather than on lost focus, so a bound model follows each edit.
        /// </summary>
        public static readonly DependencyProperty PercentageProperty = DependencyProperty.Register("Percentage", typeof(double), typeof(SlopeInput),
            new FrameworkPropertyMetadata(5.0,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                new PropertyChangedCallback(slopePercentageProperty_Changed)) { DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

        /// <summary>
        /// Percentage is the only stored value, so this callback is the one place where the derived
        /// properties learn that they are out of date.
        /// </summary>
        private static void slopePercentageProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SlopeInput c)
            {
                c.onPropertyChanged("Ratio", "Degrees", "Radians");
            }
        }
        public double Percentage { get { return (double)GetValue(PercentageProperty); } set { SetValue(PercentageProperty, value); } }

        public static readonly DependencyProperty ShowUnitsProperty = DependencyProperty.Register("ShowUnits", typeof(bool), typeof(SlopeInput), new PropertyMetadata(true));
        public bool ShowUnits { get { return (bool)GetValue(ShowUnitsProperty); } set { SetValue(ShowUnitsProperty, value); } }

        public static readonly DependencyProperty AppModelProperty = DependencyProperty.Register("AppModel", typeof(AppModel), typeof(SlopeInput), new PropertyMetadata(AppModel.Instance));
        public AppModel AppModel { get { return (AppModel)GetValue(AppModelProperty); } set { SetValue(AppModelProperty, value); } }



        public double Degrees
        {
            get { return UnitConversions.Percent2Deg(Percentage); }
            set { Percentage = UnitConversions.Deg2Percent(value); }
        }
        
        /// <summary>
        /// The 4 is passed through to Percent2Ratio on every read, and the setter converts the
        /// entered ratio back to a percentage.
        /// </summary>
        public double Ratio
        {
            get { return UnitConversions.Percent2Ratio(Percentage, 4); }
            set { Percentage = UnitConversions.Ratio2Percent(value); }
        }

        public double Radians
        {
            get { return percentToRadians(Percentage); }
            set { Percentage = radiansToPercent(value); }
        }

        /// <summary>
        /// The percentage is rise over run times 100, so the angle is the arctangent of a hundredth
        /// of it. For example, 5% gives atan(0.05) ≈ 0.04996 rad and 100% gives atan(1) = π/4 ≈
        /// 0.785 rad.
        /// </summary>
        private static double percentToRadians(double percentage)
        {
            return Math.Atan(0.01 * percentage);
        }

        /// <summary>
        /// This is the inverse of percentToRadians: π/4 gives 100·tan(π/4) = 100%. The result grows
        /// without bound as the angle nears π/2.
        /// </summary>
        private static double radiansToPercent(double radians)
        {
            return 100.0 * Math.Tan(radians);
        }

        /// <summary>
        /// The calculator opens only for a TextBox sender, with a step of 0.01 percentage points.
        /// </summary>
        private void showUpDownWindowPercentage(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb) { Singleton.CommunicationsHub.ShowCalculator(tb, 0.01); }
        }
        
        /// <summary>
        /// Ratios step by whole units in the calculator.
        /// </summary>
        private void showUpDownWindowRatio(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb) { Singleton.CommunicationsHub.ShowCalculator(tb, 1.0); }
        }

    }
}
