/*
 * Code-behind for a user control that loads its XAML and, in its handler, passes the sender and
 * 3000 to UIHelper.ShowToolTip.
 */
using System.Windows;
using System.Windows.Controls;
using CommonLib.HelperCode;
using Mapper.HelperCode;

namespace CommonWindows
{
    /// <summary>
    /// Interaction logic for ctrlDirtBalancingOptions.xaml
    /// </summary>
    public partial class ctrlDirtBalancingOptions : UserControl
    {
        public ctrlDirtBalancingOptions()
        {
            InitializeComponent();
        }

        private void showToolTip(object sender, RoutedEventArgs e)
        {
            UIHelper.ShowToolTip(sender, 3000);
        }
    }
}
