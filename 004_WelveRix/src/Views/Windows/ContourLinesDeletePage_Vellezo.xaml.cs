/*
 * Takes typed text in a ChildWindow and hands it to the model to delete the matching contour
 * lines. Show stores the model and opens the window, so it must run before OK, which uses that
 * model. OK passes the text unparsed to DeleteContourLines and closes the window, while Cancel
 * only closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using WelveRix.Models;
using Xceed.Wpf.Toolkit;

namespace WelveRix.Views.Windows
{
    /// <summary>
    /// Interaction logic for ContourLinesDeletePage_Vellezo.xaml
    /// </summary>
    public partial class ContourLinesDeletePage_Vellezo : UserControl
    {
        public ContourLinesDeletePage_Vellezo()
        {
            InitializeComponent();
            this.Loaded += ContourLinesDeletePage_Vellezo_Loaded;
        }

        /// <summary>
        /// Focus is given on load so typing can start at once; DataContext is set only after
        /// loading.
        /// </summary>
        private void ContourLinesDeletePage_Vellezo_Loaded(object sender, RoutedEventArgs e)
        {
            TextBoxInput.Focus();
            this.DataContext = this;
        }

        public static readonly DependencyProperty ContainerWindowProperty =
            DependencyProperty.Register("ContainerWindow", typeof(ChildWindow), typeof(ContourLinesDeletePage_Vellezo));

        public ChildWindow ContainerWindow
        {
            get { return (ChildWindow)GetValue(ContainerWindowProperty); }
            set { SetValue(ContainerWindowProperty, value); }
        }

        private AppModel _appModel;

        public void Show(AppModel appModel)
        {
            _appModel = appModel;
            ContainerWindow.Show();
        }

        private void buttonOk_Click(object sender, RoutedEventArgs args)
        {
            // The text goes to the model as typed, including when it is empty.
            _appModel.DeleteContourLines(TextBoxInput.Text);
            ContainerWindow.Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs args)
        {
            ContainerWindow.Close();
        }
    }
}
