/*
 * A pop-up that adds one entered amount to the selected surveyed heights. Show resets the amount
 * to zero, stores the app model and mode, and opens the container window. The text box edits
 * NumberToAdd through a binding on the control itself and opens the shared calculator when it gets
 * focus. OK passes the amount to the app model and closes the window, while Cancel only closes it.
 * ContainerWindow must be assigned, and Show called, before either button is used, because both
 * depend on them.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using WelveRix.Helpers;
using WelveRix.Models;
using WelveRix.Singleton;
using MapLib;
using MvvmLib;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace WelveRix.Views.Windows
{
    /// <summary>
    /// Interaction logic for ModifyCollectedHeight_Vellezo.xaml
    /// </summary>
    public partial class ModifyCollectedHeight_Vellezo : UserControl
    {
        /// <summary>
        /// Create new instance of control
        /// </summary>
        public ModifyCollectedHeight_Vellezo()
        {
            this.InitializeComponent();
            // The control is its own DataContext, so the XAML binding to NumberToAdd resolves
            // against this instance's dependency property.
            this.DataContext = this;
        }

        public static readonly DependencyProperty SelectedModeProperty
            = DependencyProperty.Register("_selectedMode", typeof(RawDataModes), typeof(ModifyCollectedHeight_Vellezo), new PropertyMetadata(RawDataModes.Elevations));

        private RawDataModes _selectedMode
        {
            get => (RawDataModes)GetValue(SelectedModeProperty);
            set => SetValue(SelectedModeProperty, value);
        }

        public static readonly DependencyProperty AppModelProperty
            = DependencyProperty.Register("_appModel", typeof(AppModel), typeof(ModifyCollectedHeight_Vellezo), new PropertyMetadata(null));

        private AppModel _appModel
        {
            get => (AppModel)GetValue(AppModelProperty);
            set => SetValue(AppModelProperty, value);
        }

        #region ContainerWindow Property

        /// <summary>
        /// Container Window to displays this control
        /// </summary>
        public Xceed.Wpf.Toolkit.ChildWindow ContainerWindow
        {
            get { return (Xceed.Wpf.Toolkit.ChildWindow)GetValue(ContainerWindowProperty); }
            set { SetValue(ContainerWindowProperty, value); }
        }

        /// <summary>
        /// Container Window Property
        /// </summary>
        public static readonly DependencyProperty ContainerWindowProperty
            = DependencyProperty.Register("ContainerWindow", typeof(Xceed.Wpf.Toolkit.ChildWindow), typeof(ModifyCollectedHeight_Vellezo));

        #endregion

        #region NumberToAdd Property
        public double NumberToAdd
        {
            get { return (double)GetValue(NumberToAddProperty); }
            set { SetValue(NumberToAddProperty, value); }
        }

        public static readonly DependencyProperty NumberToAddProperty
            = DependencyProperty.Register("NumberToAdd", typeof(double), typeof(ModifyCollectedHeight_Vellezo));

        #endregion

        public void Show(AppModel appModel, RawDataModes mode)
        {
            // Reset on every opening, so an amount entered the previous time is not applied again.
            NumberToAdd = 0;
            _selectedMode = mode;
            _appModel = appModel;

            // ContainerWindow is never set here, so it must be assigned before Show is called.
            ContainerWindow.Show();
        }

        private void buttonOk_Click(object sender, RoutedEventArgs args)
        {
            // _appModel is set only by Show, so OK depends on Show having run first.
            _appModel.modifySelectedElevationHeight(NumberToAdd);
            ContainerWindow.Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs args)
        {
            ContainerWindow.Close();
        }

        private void showUpDownWindowWith3Decimals(object sender, RoutedEventArgs e)
        {
            // sender as TextBox yields null if this handler is attached to anything other than a
            // TextBox.
            CommunicationsHub.ShowCalculator(sender as TextBox, 0.001);
        }
    }
}
