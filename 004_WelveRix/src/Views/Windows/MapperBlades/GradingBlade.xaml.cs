/*
 * The grade-control blade: a light bar for the distance from the guide line, a colour bar with
 * the blade's height on the surface, the elevation diagnostics (with the cut/fill chevrons), the
 * GPS and as-applied recording buttons, and pass-count and as-applied resets.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommonLib.Comms;
using CommonLib.Comms.GPSModels;
using MapLib;
using WelveRix.Controls;
using WelveRix.Models;
using WelveRix.Singleton;

namespace WelveRix.Views.Windows.MapperBlades
{
    public partial class GradingBlade : UserControl
    {
        private DateTime _lastUpdate = DateTime.MinValue;
        private GPSManager _gpsManager;

        public GradingBlade()
        {
            InitializeComponent();
            AppModel.Instance.PropertyChanged += appModel_PropertyChanged;
            hookGps();
        }

        private void appModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AppModel.DistanceFromGuideline) || e.PropertyName == nameof(AppModel.IsRightSideOfGuideline))
                Dispatcher.BeginInvoke(new Action(updateGuideBars));
            else if (e.PropertyName == nameof(AppModel.GPSManager))
                hookGps();
        }

        private void hookGps()
        {
            if (_gpsManager != null)
                _gpsManager.ImplementUpdated -= gpsManager_ImplementUpdated;
            _gpsManager = AppModel.Instance.GPSManager;
            diagnostics.Implement = _gpsManager?.Implement1;
            if (_gpsManager == null)
                return;
            // The panel subscribes to the manager's updates when given the model, so only once a manager exists.
            diagnostics.AppModel = AppModel.Instance;
            _gpsManager.ImplementUpdated += gpsManager_ImplementUpdated;
        }

        /// <summary>Lights the middle bar when on line, and bars towards the side to steer to as the distance grows.</summary>
        private void updateGuideBars()
        {
            var bars = guideBars.Children.OfType<CtrlGuideBar>().ToList();
            var distance = Math.Abs(AppModel.Instance.DistanceFromGuideline);
            var steps = (int)Math.Min(bars.Count / 2, Math.Floor(distance / 0.1));
            var middle = bars.Count / 2;
            var lit = AppModel.Instance.IsRightSideOfGuideline ? middle - steps : middle + steps;
            for (var i = 0; i < bars.Count; i++)
                bars[i].BackgroundColor = i == lit ? (steps == 0 ? Brushes.Green : steps < 2 ? Brushes.Orange : Brushes.Red) : Brushes.Transparent;
        }

        private void gpsManager_ImplementUpdated(GPSManager sender, GPSState gps)
        {
            if (gps != sender.Implement1 || DateTime.Now - _lastUpdate < TimeSpan.FromSeconds(0.5))
                return;
            _lastUpdate = DateTime.Now;
            var height = gps.AltitudeZeroCalibrated;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var raster = AppModel.Instance.ProjectVariables?.CurrentRaster(SurfaceLayerTypesV2.Design)
                             ?? AppModel.Instance.ProjectVariables?.CurrentRaster(SurfaceLayerTypesV2.Original);
                if (raster?.ZStatistics == null || raster.ContinuousColorTable == null || !IsVisible)
                    return;
                colorBar.SetRange(raster.ZStatistics.Minimum, raster.ZStatistics.Maximum, height, raster.ContinuousColorTable, raster.LayerType.ToString());
            }));
        }

        private void buttonOpenGps_Click(object sender, RoutedEventArgs e) => AppModel.Instance.OpenSerialPorts();

        private void buttonStopGps_Click(object sender, RoutedEventArgs e) => AppModel.Instance.StopGps();

        private void buttonStart_Click(object sender, RoutedEventArgs e) => AppModel.Instance.GpsLogPointsStart();

        private void buttonStop_Click(object sender, RoutedEventArgs e) => AppModel.Instance.GpsLogPointsStop();

        private void buttonResetPasses_Click(object sender, RoutedEventArgs e)
        {
            AppModel.Instance.ResetPassCount();
            CommunicationsHub.FireOnPassCountUpdated();
        }

        private void buttonClearAsApplied_Click(object sender, RoutedEventArgs e)
        {
            AppModel.Instance.ClearAsApplied();
            CommunicationsHub.FireOnAsAppliedUpdated();
        }
    }
}
