/*
 * The offset blade: the vertical offset to add to the design, a balancing offset worked out by the
 * offset calculator (which the map page opens), and the button that applies it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WelveRix.Models;
using WelveRix.Singleton;

namespace WelveRix.Views.Windows.MapperBlades
{
    public partial class OffsetBlade : UserControl
    {
        public OffsetBlade()
        {
            InitializeComponent();
        }

        /// <summary>Opens the offset calculator for a text box; set by the map page.</summary>
        public Action<TextBox> ShowOffsetCalculator { get; set; }

        private void showUpDownWindowWith2Decimals(object sender, RoutedEventArgs e) => CommunicationsHub.ShowCalculator(sender, 0.01);

        private void buttonCalculate_Click(object sender, RoutedEventArgs e) => ShowOffsetCalculator?.Invoke(textOffset);

        private void buttonApply_Click(object sender, RoutedEventArgs e)
        {
            AppModel.Instance.ApplyOffset(null);
            CommunicationsHub.RequestMapRedraw();
        }
    }
}
