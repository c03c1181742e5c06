/*
 * Each time the DataContext becomes a multiplane import with a nonzero MasterBenchOffset, asks
 * whether that value is the actual benchmark height rather than an offset. The question does not
 * block; only Yes sets the offset to zero, and any other answer keeps it.
 */
using System.Windows;
using System.Windows.Controls;
using CommonLib.HelperCode;
using ImportExportLib;
using NGettext.Wpf;
using static NGettext.Wpf.Translation;

namespace WelveRix.Views.Windows.ImportSubcontrols
{
    /// <summary>
    /// Interaction logic for Multiplane_Import_Options_Vellezo.xaml
    /// </summary>
    public partial class Multiplane_Import_Options_Vellezo : UserControl
    {
        public Multiplane_Import_Options_Vellezo()
        {
            InitializeComponent();
            DataContextChanged += multiplane_Import_Options_Vellezo_DataContextChanged;
        }

        private void multiplane_Import_Options_Vellezo_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var d = DataContext;
            if (d is Multiplane_Import import)
			{
                // A zero offset needs no question, so files without one import without a prompt.
                if (import.MasterBenchOffset != 0)
                {
                    MessageBoxHelper.ShowNonblockingWithCallback(string.Format(_("This file has a height offset of {0}. Is this the actual height at the benchmark rather than an offset?  (Press 'No' if unsure)"), CommonLib.HelperCode.Units.FormatAsChosenLengthUnits(import.MasterBenchOffset)), _("Benchmark"), MessageBoxButton.YesNo, callback: r =>
                    {
                        if (r == MessageBoxResult.Yes)
                        {
                            import.MasterBenchOffset = 0;
                        }
                    });
                }
            }

        }

        private void radioButtonLength_Checked(object sender, RoutedEventArgs e) =>
            SetLengthType(DataContext as Multiplane_Import, sender == radioButtonLength_Feet);

        /// <summary>Meters or Feet: the unit the file's offsets and heights are read in.</summary>
        internal static void SetLengthType(Multiplane_Import import, bool feet)
        {
            if (import != null)
                import.LengthType = feet ? LengthTypes.feet : LengthTypes.meter;
        }
    }
}
