/*
 * Shows a cut/fill reading as a column of five chevrons plus a colour. Each new Value lights one
 * chevron at full opacity, dims the rest, and picks green, orange or red by distance from grade.
 * The bands come from ZeroCutFillRange: half of it is the on-grade tolerance and the whole of it
 * is the off-grade limit. All work happens in setColors, which is reached only through the Value
 * change callback. The bands are therefore read only when Value changes, and a new range shows
 * from the next Value onward.
 */
namespace WelveRix.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using WelveRix.Models;
    using CommonWindows.HelperCode;
    using NGettext.Wpf;

    /// <summary>
    /// Interaction logic for CtrlChevrons.xaml
    /// </summary>
    public partial class CtrlChevrons: NotifyableUserControl
    {
       
        

        /// <summary>
        /// zero value consider limit range
        /// </summary>
        private double _onGradeDistance
        {
            get
            {
                // With the default range of 0.20 this gives 0.10 on each side of zero. A range of
                // 0 makes both limits 0, so only exactly 0 is green and flat, and 0.01 already
                // lights the double down chevron in red.
                return ZeroCutFillRange / 2;
            }
        }
        /// <summary>
        /// out side of zero cut fill range value
        /// </summary>
        private double _offGradeDistance { get { return _onGradeDistance * 2; } }

        /// <summary>
        /// Initialize
        /// </summary>
        public CtrlChevrons()
        {
            InitializeComponent();
        }
        /// <summary>
        /// get/set the LimitApplied
        /// </summary>
        private Limits _limitApplied;

        public Limits LimitApplied
        {
            get { return _limitApplied; }
            set { setValue(ref _limitApplied, value); }
        }



        #region Dependency Properties
        /// <summary>
        ///  Dependency Property Acceptable range of elevation to be On Grade
        /// </summary>
        public static readonly DependencyProperty ZeroCutFillRangeProperty = DependencyProperty
           .Register(nameof(ZeroCutFillRange), typeof(double), typeof(CtrlChevrons), new PropertyMetadata(0.20));
        /// <summary>
        /// public Acceptable range of elevation to be On Grade
        /// </summary>
        public double ZeroCutFillRange
        {
            get { return (double)GetValue(ZeroCutFillRangeProperty); }
            set { SetValue(ZeroCutFillRangeProperty, value); }
        }

        /// <summary>
        /// Dependency Property   to show cut/fill value as text here we decide to show text or not
        /// </summary>
        public static readonly DependencyProperty ShowTextProperty = DependencyProperty
           .Register(nameof(ShowText), typeof(bool), typeof(CtrlChevrons), new PropertyMetadata(true));

        /// <summary>
        /// Public  to show cut/fill value as text here we decide to show text or not
        /// </summary>
        public bool ShowText
        {
            get { return (bool)GetValue(ShowTextProperty); }
            set { SetValue(ShowTextProperty, value); }
        }
        /// <summary>
        /// Dependency Property  to hold Cut/Fill Value
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty
           .Register(nameof(Value), typeof(double?), typeof(CtrlChevrons), new FrameworkPropertyMetadata(null,OnValuePropertyChanged));

        /// <summary>
        /// Public  to hold Cut/Fill Value
        /// </summary>
        public double? Value
        {
            // Nullable so a missing reading can be bound; a null leaves the chevrons as they were.
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
        /// <summary>
        /// one of v alue property changed then check color in set color function
        /// </summary>
        public static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CtrlChevrons)d).setColors((double?)e.NewValue);
        }

        /// <summary>
        /// Dependency Property  to Color chevron
        /// </summary>
        public static readonly DependencyProperty ChevronColorProperty = DependencyProperty
          .Register(nameof(ChevronColor), typeof(Color), typeof(CtrlChevrons), new PropertyMetadata(Colors.Black));
        /// <summary>
        /// Public  to  Color chevron
        /// </summary>
        public Color ChevronColor
        {
            // Stays black until the first non-null Value arrives.
            get { return (Color)GetValue(ChevronColorProperty); }
            set { SetValue(ChevronColorProperty, value); }
        }

        /// <summary>
        /// Dependency Property  Control opacity for cutLongFar 
        /// </summary>
        public static readonly DependencyProperty ChevronDownDownOpacityProperty = DependencyProperty
          .Register(nameof(ChevronDownDownOpacity), typeof(double), typeof(CtrlChevrons), new PropertyMetadata(0.1));
        /// <summary>
        /// public  Control opacity for cutLongFar 
        /// </summary>
        public double ChevronDownDownOpacity
        {
            // All five opacities start at 0.1, so every chevron is dim until setColors first runs.
            get { return (double)GetValue(ChevronDownDownOpacityProperty); }
            set { SetValue(ChevronDownDownOpacityProperty, value); }
        }

        /// <summary>
        /// Dependency Property  Control opacity for cutLong
        /// </summary>
        public static readonly DependencyProperty ChevronDownOpacityProperty = DependencyProperty
          .Register(nameof(ChevronDownOpacity), typeof(double), typeof(CtrlChevrons), new PropertyMetadata(0.1));
        /// <summary>
        /// public  Control opacity for cutLong
        /// </summary>
        public double ChevronDownOpacity
        {
            get { return (double)GetValue(ChevronDownOpacityProperty); }
            set { SetValue(ChevronDownOpacityProperty, value); }
        }

        /// <summary>
        /// Dependency Property  Control opacity for cutshort
        /// </summary>
        public static readonly DependencyProperty ChevronFlatOpacityProperty = DependencyProperty
          .Register(nameof(ChevronFlatOpacity), typeof(double), typeof(CtrlChevrons), new PropertyMetadata(0.1));
        /// <summary>
        /// Public  Control opacity for cutshort
        /// </summary>
        public double ChevronFlatOpacity
        {
            get { return (double)GetValue(ChevronFlatOpacityProperty); }
            set { SetValue(ChevronFlatOpacityProperty, value); }
        }

        /// <summary>
        /// Dependency Property  Control opacity for fillshort
        /// </summary>
        public static readonly DependencyProperty ChevronUpOpacityProperty = DependencyProperty
          .Register(nameof(ChevronUpOpacity), typeof(double), typeof(CtrlChevrons), new PropertyMetadata(0.1));
        /// <summary>
        /// Public  Control opacity for fillshort
        /// </summary>
        public double ChevronUpOpacity
        {
            get { return (double)GetValue(ChevronUpOpacityProperty); }
            set { SetValue(ChevronUpOpacityProperty, value); }
        }

        /// <summary>
        /// Dependency Property  Control opacity for FillLong
        /// </summary>
        public static readonly DependencyProperty ChevronUpUpOpacityProperty = DependencyProperty
          .Register(nameof(ChevronUpUpOpacity), typeof(double), typeof(CtrlChevrons), new PropertyMetadata(0.1));
        /// <summary>
        /// Public  Control opacity for FillLong
        /// </summary>
        public double ChevronUpUpOpacity
        {
            get { return (double)GetValue(ChevronUpUpOpacityProperty); }
            set { SetValue(ChevronUpUpOpacityProperty, value); }
        }
        #endregion Dependency Properties
        /// <summary>
        /// This function is checking value and set color 
        /// </summary>
        private void setColors(double? value)
        {
            // A null keeps the previous colour and opacities rather than resetting them.
            if (value is null)
                return;

            // Positive values light the down chevrons: the double one above the off-grade limit
            // and the single one between the two limits. With the default range, 0.25 lights the
            // double and 0.15 the single.
            ChevronDownDownOpacity = value > _offGradeDistance ? 1 : 0.1;
            ChevronDownOpacity = (value > _onGradeDistance && value <= _offGradeDistance) ? 1 : 0.1;

            // Negative values mirror this on the up chevrons, so with the default range −0.15
            // lights the single up chevron and −0.25 the double.
            ChevronUpUpOpacity = value < -1 * _offGradeDistance ? 1 : 0.1;
            ChevronUpOpacity = (value < -1 * _onGradeDistance && value >= -1 * _offGradeDistance) ? 1 : 0.1;

            // The flat band is closed, so the boundary values ±0.10 (default) count as on grade.
            // The upper bands are closed at the off-grade limit, so 0.20 lights the single down
            // chevron, not the double.
            ChevronFlatOpacity = (value >= -1 * _onGradeDistance && value <= _onGradeDistance) ? 1 : 0.1;

            //if zero value is consider in limit range then chevron color green
            if (Math.Abs(value.Value) > _onGradeDistance)
            {
                //if zero value is more than off grade value then chevron color is red 
                if (Math.Abs(value.Value) > _offGradeDistance)
                {
                    // Colour is taken from the absolute value, so it matches the lit chevron's
                    // band on either side: 0.25 and −0.25 both give red.
                    ChevronColor = Colors.Red;

                }
                else//if zero value is out of grade value chevron color is  orange 
                {
                    ChevronColor = Colors.Orange;
                }
            }
            else
            {
                // Green covers absolute values up to and including the on-grade tolerance, which
                // is 0.10 with the default range.
                ChevronColor = Colors.Green;
            }

        }
    }
}
