/*
 * Shows each shapefile column with its values and sets the clicked or touched column as the
 * import's elevation column.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommonLib.HelperCode;
using ImportExportLib;
using Newtonsoft.Json;

namespace WelveRix.Views.Windows.ImportSubcontrols
{
    /// <summary>
    /// Interaction logic for Shapefile_Import_Options_Vellezo.xaml
    /// </summary>
    public partial class Shapefile_Import_Options_Vellezo : UserControl
    {
        /// <summary>
        /// A direct cast, so a DataContext of any other type throws when a column is picked.
        /// </summary>
        private Shapefile_Import_DotSpatial export => (Shapefile_Import_DotSpatial)DataContext;

        public Shapefile_Import_Options_Vellezo()
        {
            InitializeComponent();
        }

        private void columnMouseDown(object sender, EventArgs e)
        {
            if (sender is FrameworkElement f &&
                f.DataContext is KeyValuePair<string, IList<object>> pair)
            {
                // Each item is a column name paired with its values; only the name is stored.
                export.ElevationColumn = pair.Key;
            }
            else
            {
                // Any other sender leaves the elevation column unchanged.
                Debugger.Break();
            }
        }
    }
}
