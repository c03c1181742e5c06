/*
 * The survey blade: chooses what the GPS records (elevation points, drain paths or boundaries),
 * starts, pauses and stops the recording, and drops a marker at the GPS position.
 */
using System.Windows;
using System.Windows.Controls;
using CommonLib.HelperCode;
using WelveRix.Models;
using WelveRix.Singleton;

namespace WelveRix.Views.Windows.MapperBlades
{
    public partial class CollectionBlade : UserControl
    {
        public CollectionBlade()
        {
            InitializeComponent();
        }

        private void buttonStart_Click(object sender, RoutedEventArgs e) => AppModel.Instance.GpsLogPointsStart();

        private void buttonPause_Click(object sender, RoutedEventArgs e) => AppModel.Instance.GpsLogPointsPause();

        private void buttonStop_Click(object sender, RoutedEventArgs e) => AppModel.Instance.GpsLogPointsStop();

        private void buttonMarker_Click(object sender, RoutedEventArgs e) =>
            CommunicationsHub.RequestShowNewPointLabelWindow(new XYZPoint(AppModel.Instance.GPSManager.Implement1.UtmPositionZeroCalibrated), this);
    }
}
