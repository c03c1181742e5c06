/*
 * A page that shows receiver position details inside a ChildWindow, which Show and Close open and
 * shut. It also exposes an AppModel as a dependency property. Unlike the other pages, its
 * constructor does not make the page its own data context. ContainerWindow must be set before Show
 * or Close is called.
 */
using WelveRix.Models;
using WelveRix.Singleton;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;

namespace WelveRix.Views.Windows
{
    /// <summary>
    /// Interaction logic for GpsDetailsPage_Vellezo.xaml
    /// </summary>
    public partial class GpsDetailsPage_Vellezo : UserControl
    {
        #region Properties

        public static readonly DependencyProperty ContainerWindowProperty =
             DependencyProperty.Register("ContainerWindow", typeof(ChildWindow), typeof(GpsDetailsPage_Vellezo));

        public ChildWindow ContainerWindow
        {
            get => (ChildWindow)GetValue(ContainerWindowProperty);
            set => SetValue(ContainerWindowProperty, value);
        }
        /// <summary>
        /// Registered under the name "AppModel" even though the field is called nameProperty.
        /// Bindings use the registered name.
        /// </summary>
        public static readonly DependencyProperty nameProperty =
                 DependencyProperty.Register("AppModel", typeof(AppModel), typeof(GpsDetailsPage_Vellezo));

        public AppModel AppModel
        {
            get => (AppModel)GetValue(nameProperty);
            set => SetValue(nameProperty, value);
        }

        #endregion
        public GpsDetailsPage_Vellezo()
        {
            InitializeComponent();
        }

        public void Show()
        {
            ContainerWindow.Show();
        }
        internal void Close()
        {
            ContainerWindow.Close();
        }
        /// <summary>
        /// Button handler that closes the page through the same Close method that callers use.
        /// </summary>
        private void closeWindow(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
