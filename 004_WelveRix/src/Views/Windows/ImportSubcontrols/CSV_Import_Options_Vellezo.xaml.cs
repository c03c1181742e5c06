/*
 * Code-behind for the CSV import options panel; it only loads its XAML, so all option behaviour
 * lives in bindings.
 */
using ImportExportLib;
using System.Windows;
using System.Windows.Controls;
using WelveRix.Helpers;

namespace WelveRix.Views.Windows.ImportSubcontrols
{
    /// <summary>
    /// Interaction logic for CSV_Import_Options_Vellezo.xaml
    /// </summary>
    public partial class CSV_Import_Options_Vellezo : UserControl
    {
        public CSV_Import_Options_Vellezo()
        {
            InitializeComponent();
        }
    }
}
