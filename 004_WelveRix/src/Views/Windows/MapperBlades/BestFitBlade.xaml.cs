/*
 * The best-fit blade: the plane's direction, fit methods and slope limits, the cut/fill balance,
 * and the buttons that choose the direction automatically and apply the plane of best fit.
 */
using System.Windows;
using System.Windows.Controls;
using WelveRix.Models;
using WelveRix.Singleton;

namespace WelveRix.Views.Windows.MapperBlades
{
    public partial class BestFitBlade : UserControl
    {
        public BestFitBlade()
        {
            InitializeComponent();
        }

        private void showUpDownWindowWith2Decimals(object sender, RoutedEventArgs e) => CommunicationsHub.ShowCalculator(sender, 0.01);

        private void buttonAutoDirection_Click(object sender, RoutedEventArgs e) => AppModel.Instance.AutoSetPrimaryDirection();

        private void buttonApply_Click(object sender, RoutedEventArgs e)
        {
            AppModel.Instance.ApplyBestFit();
            CommunicationsHub.RequestMapRedraw();
        }
    }
}
