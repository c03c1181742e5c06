/*
 * A user control for choosing a map projection: it exposes a bindable projection selection and a
 * flag saying whether an import needs units, so that its markup can bind to both. Its number boxes
 * open the shared calculator with a step of 0.001.
 */
using WelveRix.Models;
using WelveRix.Helpers;
using ImportExportLib.ReprojectionHelpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelveRix.ViewModels;

namespace WelveRix.Controls
{
    /// <summary>
    /// Interaction logic for ProjectionInput.xaml
    /// </summary>
    public partial class ProjectionInput : UserControl
    {
        public ProjectionInput()
        {
            InitializeComponent();
        }


        /// <summary>
        /// No default value is registered, so Projection stays null until the host binds or assigns
        /// a selection.
        /// </summary>
        public static readonly DependencyProperty ProjectionProperty =
        DependencyProperty.Register("Projection", typeof(SelectProjectionData), typeof(ProjectionInput));
        public SelectProjectionData Projection
        {
            get { return (SelectProjectionData)GetValue(ProjectionProperty); }
            set
            {
                SetValue(ProjectionProperty, value);
            }
        }


        /// <summary>
        /// The 0.001 step lets the calculator adjust values to three decimal places.
        /// </summary>
        private void showUpDownWindowWith3Decimals(object sender, RoutedEventArgs e)
        {
            Singleton.CommunicationsHub.ShowCalculator(sender as TextBox, 0.001);
        }

        /// <summary>
        /// The flag defaults to false, so anything in the markup that depends on it starts in its
        /// false state.
        /// </summary>
        public static readonly DependencyProperty ImportNeedsUnitsProperty =
            DependencyProperty.Register("ImportNeedsUnits", typeof(bool), typeof(ProjectionInput), new PropertyMetadata(false));
        public bool ImportNeedsUnits
        {
            get { return (bool)GetValue(ImportNeedsUnitsProperty); }
            set { SetValue(ImportNeedsUnitsProperty, value); }
        }
    }
}
