/*
 * The drain design blade: lists the drains, edits the selected drain's fit and cross-section
 * (whose profile the map plots), reverses a drain and cuts all drains into the surface.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MapLib;
using WelveRix.Models;
using WelveRix.Singleton;

namespace WelveRix.Views.Windows.MapperBlades
{
    public partial class SurfaceDrainsBlade : UserControl
    {
        public SurfaceDrainsBlade()
        {
            InitializeComponent();
        }

        /// <summary>Raised with the drain picked in the list (null when none).</summary>
        public event Action<DrainLine> SelectedDrainChanged;

        private void listDrains_SelectionChanged(object sender, SelectionChangedEventArgs e) => SelectedDrainChanged?.Invoke(listDrains.SelectedItem as DrainLine);

        private void showUpDownWindowWith2Decimals(object sender, RoutedEventArgs e) => CommunicationsHub.ShowCalculator(sender, 0.01);

        private async void buttonApply_Click(object sender, RoutedEventArgs e)
        {
            var drains = AppModel.Instance.ProjectVariables.Drains?.ToList();
            if (drains?.Any() != true)
                return;
            await AppModel.Instance.ApplyDrains(drains);
            CommunicationsHub.RequestMapRedraw();
        }

        private void buttonReverse_Click(object sender, RoutedEventArgs e)
        {
            if (listDrains.SelectedItem is DrainLine drain)
            {
                AppModel.Instance.ReverseDrainLine(drain);
                CommunicationsHub.ReqestDrainsRedraw();
            }
        }
    }
}
