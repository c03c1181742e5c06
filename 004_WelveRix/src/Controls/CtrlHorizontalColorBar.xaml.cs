/*
 * Shows a horizontal elevation colour bar with an arrow marking the current height. SetRange is
 * the entry point. It rebuilds the bitmap only when the range or the colour table name changes,
 * always moves the arrow, and collapses the whole control while the range is unset or not finite.
 */
using CommonLib.HelperCode;
using WelveRix.Models;
using MapLib;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace WelveRix.Controls
{
    /// <summary>
    /// Interaction logic for CtrlHorizontalColorBar.xaml
    /// </summary>
    public partial class CtrlHorizontalColorBar : UserControl
    {
        public CtrlHorizontalColorBar()
        {
            InitializeComponent();
        }
         public double ElevationMin
        {
            get { return (double)GetValue(ElevationMinProperty); }
            set { SetValue(ElevationMinProperty, value); }
        }

        /// <summary>
        /// Min defaults to MaxValue and Max to MinValue. SetRange treats these values as meaning
        /// the range is unset and hides the bar while they remain.
        /// </summary>
        public static readonly DependencyProperty ElevationMinProperty =
            DependencyProperty.Register("ElevationMin", typeof(double), typeof(CtrlHorizontalColorBar), new UIPropertyMetadata((Double.MaxValue)));
    
        public double ElevationMax
        {
            get { return (double)GetValue(ElevationMaxProperty); }
            set { SetValue(ElevationMaxProperty, value); }
        }

        public static readonly DependencyProperty ElevationMaxProperty =
            DependencyProperty.Register("ElevationMax", typeof(double), typeof(CtrlHorizontalColorBar), new UIPropertyMetadata((Double.MinValue)));

        public double CurrentHeight
        {
            get { return (double)GetValue(CurrentHeightProperty); }
            set { SetValue(CurrentHeightProperty, value); }
        }

        public static readonly DependencyProperty CurrentHeightProperty =
            DependencyProperty.Register("CurrentHeight", typeof(double), typeof(CtrlHorizontalColorBar), new UIPropertyMetadata((Double.MinValue)));

        public WriteableBitmap ColorBarImage
        {
            get { return (WriteableBitmap)GetValue(ColorBarImageProperty); }
            set { SetValue(ColorBarImageProperty, value); }
        }
        public static readonly DependencyProperty ColorBarImageProperty =
            DependencyProperty.Register("ColorBarImage", typeof(WriteableBitmap), typeof(CtrlHorizontalColorBar));

        /// <summary>
        /// Holds the name of the table that was last drawn, so that SetRange can detect a switch of
        /// table even when the range is unchanged.
        /// </summary>
        public string _lastColorTableEnumName = string.Empty;
        public void SetRange(double min, double max, double heightValue, ContinuousColorTables continuousColorTables,string colorTableEnumName)
        {

            Visibility = Visibility.Visible;

            // Only the name is compared, so a table object with new content under the same name
            // and range is not redrawn.
            if (this.ElevationMin != min || this.ElevationMax != max || _lastColorTableEnumName != colorTableEnumName)
            {
                ElevationMin = min;
                ElevationMax = max;
                ColorBarImage = continuousColorTables.createBitmap(); ;
                _lastColorTableEnumName = colorTableEnumName;
            }

            // The arrow is placed before the validity check, so its position is already current
            // when a later call makes the bar visible.
            CurrentHeight = heightValue;
            refreshCurrentArrow();
            if (ElevationMax == Double.MinValue || ElevationMin == Double.MaxValue || Double.IsInfinity(ElevationMax) || Double.IsInfinity(ElevationMin) || Double.IsNaN(ElevationMax) || Double.IsNaN(ElevationMin))
            {
                Visibility = Visibility.Collapsed;
                return;
            }

            Visibility = Visibility.Visible;
        }

        public void refreshCurrentArrow()
        {
            // This uses the image's explicit Width. If the width is not set it is NaN, the
            // computed padding becomes NaN, and the arrow keeps its old margin.
            var width = imageColorBar.Width;

            var maxArrowLocation = width - 4.0;

            // The arrow is hidden for a missing or huge height, and for a zero-width range, which
            // would otherwise divide by zero.
            if (Double.IsNaN(CurrentHeight) || CurrentHeight == Double.MaxValue || CurrentHeight > 1e307 || ElevationMax == ElevationMin)
            {
                currentHeightArrow.Visibility = Visibility.Collapsed;
                return;
            }
            currentHeightArrow.Visibility = Visibility.Visible;
            // The height maps linearly onto the bar, then is clamped to the range 0.5 to width −
            // 4. For example, with width 200 and range 10 to 20, a height of 15 gives 100, a
            // height of 25 gives 300, which becomes 196, and a height of 5 gives −100, which
            // becomes 0.5.
            var leftPadding = (CurrentHeight - ElevationMin) / (ElevationMax - ElevationMin) * width;
            leftPadding = leftPadding > maxArrowLocation ? maxArrowLocation : leftPadding;
            leftPadding = leftPadding < 0.5 ? 0.5 : leftPadding;

            if (!double.IsNaN(leftPadding))
            {
                currentHeightArrow.Margin = new Thickness(leftPadding, 0.0, 0.0, 0.0);
            }
        }

    
        public bool IsUnitsLength
        {
            get { return (bool)GetValue(IsUnitsLengthProperty); }
            set { SetValue(IsUnitsLengthProperty, value); }
        }
        /// <summary>
        /// Defaults to true, so the markup starts in its length-units state.
        /// </summary>
        public static readonly DependencyProperty IsUnitsLengthProperty =
            DependencyProperty.Register("IsUnitsLength", typeof(bool), typeof(CtrlHorizontalColorBar), new UIPropertyMetadata((true)));
    }
}
