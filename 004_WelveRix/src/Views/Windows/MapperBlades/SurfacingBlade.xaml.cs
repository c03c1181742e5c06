/*
 * The surfacing blade: sets how far surfacing searches for survey points and drain paths (or
 * chooses that from the swath width) and turns the points into the elevation surface.
 */
using System.Windows;
using System.Windows.Controls;
using WelveRix.Models;
using WelveRix.Singleton;

namespace WelveRix.Views.Windows.MapperBlades
{
    public partial class SurfacingBlade : UserControl
    {
        public SurfacingBlade()
        {
            InitializeComponent();
        }

        private void showUpDownWindowWith2Decimals(object sender, RoutedEventArgs e) => CommunicationsHub.ShowCalculator(sender, 0.01, 0);

        private async void buttonAutoRadius_Click(object sender, RoutedEventArgs e) => await AppModel.Instance.AutoSetSurfaceSearchRadiusAsync(true);

        private async void buttonSurface_Click(object sender, RoutedEventArgs e)
        {
            await AppModel.Instance.SurfaceDataPoints();
            CommunicationsHub.RequestMapRedraw();
        }

        private async void buttonRecreate_Click(object sender, RoutedEventArgs e)
        {
            await AppModel.Instance.RecreateLevels(true);
            CommunicationsHub.RequestMapRedraw();
        }
    }
}
