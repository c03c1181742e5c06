/*
 * Side panel whose buttons pass levee work to the shared AppModel: one opens the contour-line
 * delete window, one starts applying levees and one deletes every levee. Its parameter text boxes
 * open the shared calculator when they get focus.
 */
namespace WelveRix.Views.Windows.MapperBlades
{
    using CommonWindows.HelperCode;
    using System.Windows;

    public partial class LeveeDesignBlade : NotifyableUserControl
    {
        /// <summary>
        /// The property metadata makes the AppModel singleton the default, so every blade uses that
        /// same model unless a different one is assigned.
        /// </summary>
        public static readonly DependencyProperty AppModelProperty = DependencyProperty.Register(
            nameof(AppModel), typeof(Models.AppModel), typeof(LeveeDesignBlade),
            new PropertyMetadata(Models.AppModel.Instance));

        public Models.AppModel AppModel
        {
            get { return (Models.AppModel)GetValue(AppModelProperty); }
            set { SetValue(AppModelProperty, value); }
        }

        /// <summary>
        /// The default is null, so the host must assign a window before the delete-line button is
        /// clicked, because the click handler calls Show on it directly.
        /// </summary>
        public static readonly DependencyProperty ContourLinesDeleteWindowProperty = DependencyProperty.Register(
            nameof(ContourLinesDeleteWindow), typeof(ContourLinesDeletePage_Vellezo), typeof(LeveeDesignBlade),
            new PropertyMetadata(null));

        public ContourLinesDeletePage_Vellezo ContourLinesDeleteWindow
        {
            get { return (ContourLinesDeletePage_Vellezo)GetValue(ContourLinesDeleteWindowProperty); }
            set { SetValue(ContourLinesDeleteWindowProperty, value); }
        }

        public LeveeDesignBlade()
        {
            InitializeComponent();
        }

        private void showUpDownWindowWith2Decimals(object sender, System.Windows.RoutedEventArgs e)
        {
            // The sender cast gives null if this handler is attached to anything other than a
            // TextBox. The remaining arguments are 0.01, the full double range and NaN.
            Singleton.CommunicationsHub.ShowCalculator(sender as System.Windows.Controls.TextBox, 0.01, double.MinValue, double.MaxValue, double.NaN);
        }

        private void buttonDeleteLine_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ContourLinesDeleteWindow.Show(AppModel);
        }

        private void buttonApplyLevees_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AppModel.ApplyLeveesAsync();
        }

        private void buttonDeleteLevees_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AppModel.DeleteAllLevees(true);
        }
    }
}
