/*
 * Code-behind for the RCD import options panel, which takes its data from an RCD_Import set as its
 * DataContext. Two buttons select every non-empty alias or clear every alias. A bindable flag
 * controls whether the accuracy slider is shown.
 */
using ImportExportLib;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelveRix.Helpers;
using JdEicHelpers;
using NGettext.Wpf;

namespace WelveRix.Views.Windows.ImportSubcontrols
{
    /// <summary>
    /// Interaction logic for RCD_Import_Options_Vellezo.xaml
    /// </summary>
    public partial class RCD_Import_Options_Vellezo : UserControl
    {
        /// <summary>
        /// The click handlers need the DataContext to be an RCD_Import; otherwise this property is
        /// null.
        /// </summary>
        private RCD_Import _data => DataContext as RCD_Import;

        /// <summary>
        /// It is registered under the name ShowAccuracySlider, so XAML bindings and styles must use
        /// that name, not the field's name.
        /// </summary>
        public static readonly DependencyProperty GPSRTKRequiredProperty = DependencyProperty.Register(nameof(ShowAccuracySlider), typeof(bool), typeof(RCD_Import_Options_Vellezo));
        public bool ShowAccuracySlider
        {
            get => (bool)GetValue(GPSRTKRequiredProperty);
            set => SetValue(GPSRTKRequiredProperty, value);
        }

        public RCD_Import_Options_Vellezo()
        {
            InitializeComponent();
        }

        private void buttonSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Empty aliases are skipped, so Select All never marks them, while Select None clears
            // every alias, empty ones included.
            foreach (var alias in _data.Aliases.Where(a => !a.IsEmpty))
                alias.IsSelected = true;
        }

        private void buttonSelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var alias in _data.Aliases)
                alias.IsSelected = false;
        }
    }
}
