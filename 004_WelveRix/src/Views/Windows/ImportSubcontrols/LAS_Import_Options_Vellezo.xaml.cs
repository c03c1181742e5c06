/*
 * Code-behind for the LAS import options panel; it only loads its XAML and exposes a bindable
 * pixel size.
 */
using ImportExportLib;
using System.Windows;
using System.Windows.Controls;
using WelveRix.Helpers;
using WelveRix.Models;

namespace WelveRix.Views.Windows.ImportSubcontrols
{
    /// <summary>
    /// Interaction logic for LAS_Import_Options_Vellezo.xaml
    /// </summary>
    public partial class LAS_Import_Options_Vellezo : UserControl
    {
        private LAS_Import _data => DataContext as LAS_Import;

        /// <summary>
        /// It is registered without metadata, so PixelSize reads as 0 until a binding or the owner
        /// sets it.
        /// </summary>
        public static readonly DependencyProperty PixelSizeProperty = DependencyProperty.Register("PixelSize", typeof(double), typeof(LAS_Import_Options_Vellezo));
        public double PixelSize
        {
            get => (double)GetValue(PixelSizeProperty);
            set => SetValue(PixelSizeProperty, value);
        }

        public LAS_Import_Options_Vellezo()
        {
            InitializeComponent();
        }
    }
}
