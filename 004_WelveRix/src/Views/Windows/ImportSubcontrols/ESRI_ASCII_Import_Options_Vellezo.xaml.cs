/*
 * Lets the user set the UTM zone and hemisphere for an ESRI ASCII import held in DataContext. A
 * change to either property pushes the pair into the import's UtmManager once both are valid. Each
 * time the control is shown or hidden, it checks whether the import already has a zone. If not,
 * editing is enabled and cached values are restored. If so, the fields are locked, invalid values
 * are replaced by the import's own, and valid ones are cached on hide.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using CommonLib.HelperCode;
using WelveRix.Models;
using ImportExportLib;
using ImportExportLib.Models;
using Newtonsoft.Json;

namespace WelveRix.Views.Windows.ImportSubcontrols
{
    /// <summary>
    /// Interaction logic for ESRI_ASCII_Import_Options_Vellezo.xaml
    /// </summary>
    public partial class ESRI_ASCII_Import_Options_Vellezo : UserControl, ICacheable
    {
        private ESRI_ASCII_Import _import => DataContext as ESRI_ASCII_Import;
        /// <summary>
        /// Registered as UTMUnset, the name the XAML binds to enable editing; true means the import
        /// has no zone yet.
        /// </summary>
        public static readonly DependencyProperty UTMZoneLockedProperty =
            DependencyProperty.Register("UTMUnset", typeof(bool), typeof(ESRI_ASCII_Import_Options_Vellezo));

        public bool UTMUnset
        {
            get => (bool)GetValue(UTMZoneLockedProperty);
            set => SetValue(UTMZoneLockedProperty, value);
        }

        public static readonly DependencyProperty UTMNSProperty =
            DependencyProperty.Register("UTMNS", typeof(string), typeof(ESRI_ASCII_Import_Options_Vellezo),
                new PropertyMetadata(dependencyPropertyChangedCallback));

        [Cache("N", int.MaxValue)]
        public string UTMNS
        {
            get => (string)GetValue(UTMNSProperty);
            set => SetValue(UTMNSProperty, value);
        }



        public static readonly DependencyProperty UTMZoneProperty =
            DependencyProperty.Register("UTMZone", typeof(int), typeof(ESRI_ASCII_Import_Options_Vellezo),
                new PropertyMetadata(dependencyPropertyChangedCallback));

        [Cache(14, int.MaxValue)]
        public int UTMZone
        {
            get => (int)GetValue(UTMZoneProperty);
            set => SetValue(UTMZoneProperty, value);
        }

        private static void dependencyPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var thisControl = (ESRI_ASCII_Import_Options_Vellezo)d;
            // Pushes only when the zone passes IsUtmZone and a hemisphere is set, e.g. 14 with N
            // gives SetUtmZone(14, "N").
            if (UTMManager.IsUtmZone(thisControl.UTMZone) && thisControl.UTMNS != null)
            {
                thisControl._import.UtmManager.SetUtmZone(thisControl.UTMZone, thisControl.UTMNS);
            }
        }

        public ESRI_ASCII_Import_Options_Vellezo()
        {
            InitializeComponent();
            IsVisibleChanged += eSRI_ASCII_Import_Options_Vellezo_IsVisibleChanged;
        }

        private void eSRI_ASCII_Import_Options_Vellezo_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UTMUnset = !_import.UtmManager.IsUTMZoneSet();

            if (UTMUnset)
            {
                //no northings or zone set, reset the values so the user has to check the map themselves.
                CacheUtil.RestoreFromCache(this);
                return;
            }
            
            // Invalid when the zone fails IsUtmZone or the hemisphere is neither N nor S in any
            // letter case, so a lowercase s passes.
            var isInvalidUTMParams = (!UTMManager.IsUtmZone(UTMZone) || UTMNS.ToUpperInvariant() != "N" && UTMNS.ToUpperInvariant() != "S");
            // NewValue false means the control has just been hidden.
            var hideOldSetting = e.NewValue is bool b && !b;

            if (isInvalidUTMParams)
            {
                UTMZone = _import.UtmManager.UTMZone;
                // A null hemisphere from the import falls back to N.
                UTMNS = _import.UtmManager.UTMNS ?? "N";
            }
            else if (hideOldSetting)
            {
                CacheUtil.CacheValues(this);
            }
        }

        private void utmMap_Click(object sender, RoutedEventArgs e)
        {
            // Opens the link target with the system's default handler.
            Process.Start(new ProcessStartInfo(((Hyperlink)sender).NavigateUri.ToString()) { UseShellExecute = true });
        }
    }
}
