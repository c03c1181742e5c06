/*
 * The multi-fit blade: the strips' direction, width, section length and slope limits, and the
 * button that designs strips of constrained slope.
 */
using System.Windows;
using System.Windows.Controls;
using WelveRix.Models;
using WelveRix.Singleton;

namespace WelveRix.Views.Windows.MapperBlades
{
    public partial class MultiFitBlade : UserControl
    {
        public MultiFitBlade()
        {
            InitializeComponent();
        }

        private void showUpDownWindowWith2Decimals(object sender, RoutedEventArgs e) => CommunicationsHub.ShowCalculator(sender, 0.01);

        private void buttonApply_Click(object sender, RoutedEventArgs e)
        {
            AppModel.Instance.ApplyConstrainedSlopes();
            CommunicationsHub.RequestMapRedraw();
        }
    }
}
