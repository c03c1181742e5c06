/*
 * Keeps latitude/longitude, UTM X/Y and a combined UTM point in step through WPF dependency
 * properties. Every change passes through OnPropertyChanged: a latitude or longitude edit becomes
 * a new UTM point, a new UTM point is split into X and Y and converted back to latitude/longitude,
 * and an X or Y edit rebuilds the point. Three guard flags stop each property set from re-running
 * the conversion that caused it. Conversions involving latitude/longitude need UtmZone and UtmNS
 * set first. Field buttons open a calculator with a step size and, for angles, bounds.
 */
using System.Windows;
using System.Windows.Controls;
using CommonLib.HelperCode;
using CommonLib.Models;
using WelveRix.Singleton;
using Xceed.Wpf.Toolkit;

namespace WelveRix.Controls
{
    public partial class CoordInput : UserControl, IHasUtmZoneUtmNS
    {
        public CoordInput()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty LatitudeProperty = DependencyProperty.Register("Latitude", typeof(double), typeof(CoordInput), new PropertyMetadata(0d));
        public static readonly DependencyProperty LongitudeProperty = DependencyProperty.Register("Longitude", typeof(double), typeof(CoordInput), new PropertyMetadata(0d));
        public static readonly DependencyProperty UtmXProperty = DependencyProperty.Register("UtmX", typeof(double), typeof(CoordInput), new PropertyMetadata(0d));
        public static readonly DependencyProperty UtmYProperty = DependencyProperty.Register("UtmY", typeof(double), typeof(CoordInput), new PropertyMetadata(0d));
        /// <summary>
        /// UtmPoint, UtmZone, UtmNS and the remaining properties have no metadata, so they start at
        /// their type defaults: (0,0), 0 and null.
        /// </summary>
        public static readonly DependencyProperty UtmPointProperty = DependencyProperty.Register("UtmPoint", typeof(Point), typeof(CoordInput));
        public static readonly DependencyProperty HasAltitudeProperty = DependencyProperty.Register("HasAltitude", typeof(bool), typeof(CoordInput));
        public static readonly DependencyProperty AltitudeProperty = DependencyProperty.Register("Altitude", typeof(double), typeof(CoordInput));
        public static readonly DependencyProperty UtmZoneProperty = DependencyProperty.Register("UtmZone", typeof(int), typeof(CoordInput));
        public static readonly DependencyProperty UtmNSProperty = DependencyProperty.Register("UtmNS", typeof(string), typeof(CoordInput));
        public static readonly DependencyProperty IsOptionalProperty = DependencyProperty.Register("IsOptional", typeof(bool), typeof(CoordInput));

        /// <summary>
        /// Re-entry guards. Each is true only while its branch below is setting other properties.
        /// </summary>
        private bool _isUpdatingUtmPoint;
        private bool _isUpdatingUTMXorY;
        private bool _isUpdatingLatLon;

        /// <summary>
        /// Example: setting Latitude sets _isUpdatingLatLon and assigns UtmPoint, which re-enters
        /// here. That pass copies X and Y, whose own passes see _isUpdatingUtmPoint and build no
        /// new point, and skips the lat/lon back-conversion because _isUpdatingLatLon is set.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            switch (e.Property.Name)
            {
                case nameof(Latitude):
                case nameof(Longitude):

                    // Zero counts as "not entered", so a coordinate exactly on the equator or
                    // prime meridian is never converted.
                    if (UtmNS is null || UtmZone == 0 || Latitude == 0 || Longitude == 0)
                    {
                        break;
                    }

                    _isUpdatingLatLon = true;
                    if (!_isUpdatingUtmPoint)
                    {
                        UtmPoint = CoordsConvert.ConvertLlToUtm(Latitude, Longitude, UtmZone, UtmNS);
                    }
                    _isUpdatingLatLon = false;

                    break;

                case nameof(UtmPoint):
                    // A default (0,0) point is ignored, and the flag check stops this branch from
                    // nesting inside itself.
                    if (UtmPoint == default || _isUpdatingUtmPoint)
                    {
                        break;
                    }

                    _isUpdatingUtmPoint = true;

                    // When the point was built from UtmX/UtmY, copying it back to them is skipped.
                    if (!_isUpdatingUTMXorY)
                    {
                        UtmX = UtmPoint.X;
                        UtmY = UtmPoint.Y;
                    }

                    if (UtmNS is not null && UtmZone != 0 && !_isUpdatingLatLon)
                    {
                        var lat = 0d;
                        var lng = 0d;
                        // Y is passed before X. Setting Latitude and Longitude re-enters the
                        // lat/lon branch, which makes no new point because _isUpdatingUtmPoint is
                        // still true.
                        CoordsConvert.IUTM2LatLon(UtmY, UtmX, UtmZone, UtmNS, ref lat, ref lng);
                        Latitude = lat;
                        Longitude = lng;
                    }
                    _isUpdatingUtmPoint = false;
                    break;

                case nameof(UtmX):
                case nameof(UtmY):
                    // Both values must be non-zero, so on a fresh control setting only X builds no
                    // point until Y is also set.
                    if (UtmX != 0 && UtmY != 0)
                    {
                        _isUpdatingUTMXorY = true;
                        if (!_isUpdatingUtmPoint)
                        {
                            UtmPoint = new Point(UtmX, UtmY);
                        }
                        _isUpdatingUTMXorY = false;
                    }
                    break;
            }
        }

        public double Latitude
        {
            get { return (double)GetValue(LatitudeProperty); }
            set { SetValue(LatitudeProperty, value); }
        }

        public double Longitude
        {
            get { return (double)GetValue(LongitudeProperty); }
            set { SetValue(LongitudeProperty, value); }
        }

        public double UtmX
        {
            get { return (double)GetValue(UtmXProperty); }
            set { SetValue(UtmXProperty, value); }
        }

        public double UtmY
        {
            get { return (double)GetValue(UtmYProperty); }
            set { SetValue(UtmYProperty, value); }
        }

        public Point UtmPoint
        {
            get { return (Point)GetValue(UtmPointProperty); }
            set { SetValue(UtmPointProperty, value); }
        }

        public bool HasAltitude
        {
            get { return (bool)GetValue(HasAltitudeProperty); }
            set { SetValue(HasAltitudeProperty, value); }
        }

        public double Altitude
        {
            get { return (double)GetValue(AltitudeProperty); }
            set { SetValue(AltitudeProperty, value); }
        }

        public int UtmZone
        {
            get { return (int)GetValue(UtmZoneProperty); }
            set { SetValue(UtmZoneProperty, value); }
        }

        public string UtmNS
        {
            get { return (string)GetValue(UtmNSProperty); }
            set { SetValue(UtmNSProperty, value); }
        }

        public bool IsOptional
        {
            get { return (bool)GetValue(IsOptionalProperty); }
            set { SetValue(IsOptionalProperty, value); }
        }

        /// <summary>
        /// Whole-degree step, limited to the valid longitude range.
        /// </summary>
        private void showUpDownWindowWith0DecimalForLon(object sender, RoutedEventArgs e) => CommunicationsHub.ShowCalculator(sender, 1, -180, 180);

        /// <summary>
        /// Step of 1e-8 degrees, limited to the valid latitude range.
        /// </summary>
        private void showUpDownWindowWith8DecimalsForLat(object sender, RoutedEventArgs e) => CommunicationsHub.ShowCalculator(sender, 0.00000001, -90, 90);

        private void showUpDownWindowWith8DecimalsForLon(object sender, RoutedEventArgs e) => CommunicationsHub.ShowCalculator(sender, 0.00000001, -180, 180);

        /// <summary>
        /// Two-decimal step with no bounds.
        /// </summary>
        private void showUpDownWindowWith2Decimals(object sender, RoutedEventArgs e) => CommunicationsHub.ShowCalculator(sender, 0.01);

        private void showUpDownWindowWith8Decimals(object sender, RoutedEventArgs e) => CommunicationsHub.ShowCalculator(sender, 0.00000001);

        private void showUpDownWindowWith0DecimalForLat(object sender, RoutedEventArgs e) => CommunicationsHub.ShowCalculator(sender, 1, -90, 90);

        /// <summary>
        /// Uses the calculator's default step and no bounds.
        /// </summary>
        private void showUpDownWindowWith0Decimal(object sender, RoutedEventArgs e) => CommunicationsHub.ShowCalculator(sender);
    }
}
