/*
 * One segment of a guidance light bar. It exposes a background brush, a side flag and a minimum
 * distance for its markup to bind, and it gives itself a small default size with a gap on each
 * side.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelveRix.Controls
{
    /// <summary>
    /// Interaction logic for CtrlGuideBar.xaml
    /// </summary>
    public partial class CtrlGuideBar : UserControl
    {

        public CtrlGuideBar()
        {
            InitializeComponent();

            // If either dimension is unset, both are replaced, so a width set alone in the
            // control's own markup becomes 20 × 30. Sizes given where the control is used are
            // applied after the constructor and still take effect.
            if (double.IsNaN(Width) || double.IsNaN(Height))
            {
                this.Width = 20;
                this.Height = 30;
            }
            // A 1-unit gap on the left and right keeps neighbouring segments in a row apart.
            this.Margin = new Thickness(1, 0, 1, 0);
        }

        /// <summary>
        /// None of these properties registers a default, so they start as a null brush, false and
        /// 0.0.
        /// </summary>
        public static readonly DependencyProperty BackgroundColorProperty =
            DependencyProperty.Register("BackgroundColor", typeof(Brush), typeof(CtrlGuideBar));
        public Brush BackgroundColor
        {
            get { return (Brush)GetValue(BackgroundColorProperty); }
            set { SetValue(BackgroundColorProperty, value); }
        }
        public static readonly DependencyProperty IsOnSideProperty =
            DependencyProperty.Register("IsOnSide", typeof(bool), typeof(CtrlGuideBar));
        public bool IsOnSide
        {
            get { return (bool)GetValue(IsOnSideProperty); }
            set { SetValue(IsOnSideProperty, value); }
        }

        public static readonly DependencyProperty MinDistanceProperty =
            DependencyProperty.Register("MinDistance", typeof(double), typeof(CtrlGuideBar));
        public double MinDistance
        {
            get { return (double)GetValue(MinDistanceProperty); }
            set { SetValue(MinDistanceProperty, value); }
        }
    }
}
