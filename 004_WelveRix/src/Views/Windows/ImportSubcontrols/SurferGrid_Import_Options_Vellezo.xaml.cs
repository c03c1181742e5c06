/*
 * Pushes the chosen UTM zone and hemisphere into the Surfer grid import's UtmManager whenever
 * either control changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace WelveRix.Views.Windows.ImportSubcontrols
{
    /// <summary>
    /// Interaction logic for SurferGrid_Import_Options_Vellezo.xaml
    /// </summary>
    public partial class SurferGrid_Import_Options_Vellezo : UserControl
    {
        public SurferGrid_Import_Options_Vellezo()
        {
            InitializeComponent();
        }

        private void ValueChanged(object sender, EventArgs e)
        {
            if (DataContext is ImportExportLib.SurferGrid_Import t)
            {
                // Both must be chosen first; the zone box holds a nullable byte, so 14 and S give
                // SetUtmZone(14, "S").
                if (this.utmZone.Value != null && utmNS.SelectedValue != null)
                    t.UtmManager.SetUtmZone(this.utmZone.Value.Value, utmNS.SelectedValue.ToString());
            }
        }
    }
}
