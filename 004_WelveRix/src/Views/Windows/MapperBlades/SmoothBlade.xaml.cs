/*
 * The smoothing blade: general, directional and maximum-slope smoothing settings and the button
 * that smooths the design.
 */
using System.Windows;
using System.Windows.Controls;
using WelveRix.Models;
using WelveRix.Singleton;

namespace WelveRix.Views.Windows.MapperBlades
{
    public partial class SmoothBlade : UserControl
    {
        public SmoothBlade()
        {
            InitializeComponent();
        }

        private void showUpDownWindowWith2Decimals(object sender, RoutedEventArgs e) => CommunicationsHub.ShowCalculator(sender, 0.01);

        private async void buttonApply_Click(object sender, RoutedEventArgs e)
        {
            await AppModel.Instance.ApplySmoothAsync();
            CommunicationsHub.RequestMapRedraw();
        }
    }
}
