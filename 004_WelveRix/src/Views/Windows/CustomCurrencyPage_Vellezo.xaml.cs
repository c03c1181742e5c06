/*
 * A settings page that edits how money amounts are shown and previews the result on a fixed sample
 * number. Show copies the four currency settings from the AppModel into dependency properties on
 * the page, so edits stay local to the page. OK writes them back through save, while Cancel closes
 * without touching the settings. Changes to the custom flag or to the decimal count trigger
 * updateTestText through a property-changed callback, which keeps the sample up to date.
 * ContainerWindow must be assigned before Show, because Show and both buttons call it directly.
 */
using WelveRix.Models;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;

namespace WelveRix.Views.Windows
{
    /// <summary>
    /// Interaction logic for CustomCurrencyPage_Vellezo.xaml
    /// </summary>
    public partial class CustomCurrencyPage_Vellezo : UserControl
    {
        /// <summary>
        /// This value is formatted into the sample text. With two decimals under an English culture
        /// it appears as 1,234.56, and with zero decimals it rounds to 1,235.
        /// </summary>
        private const double EXAMPLE_NUMBER = 1234.56;

        /// <summary>
        /// It uses the same change callback as the decimal count, so toggling the flag also redraws
        /// the sample.
        /// </summary>
        public static readonly DependencyProperty UseCustomCurrencyProperty =
            DependencyProperty.Register ("UseCustomCurrency", typeof (bool), typeof (CustomCurrencyPage_Vellezo), new PropertyMetadata (false, customCurrencyDecimals_PropertyChanged));

        /// <summary>
        /// There is no change callback here. The before and after texts are not part of the sample,
        /// and editing them does not refresh it.
        /// </summary>
        public static readonly DependencyProperty CustomCurrencyBeforeProperty =
            DependencyProperty.Register ("CustomCurrencyBefore", typeof (string), typeof (CustomCurrencyPage_Vellezo), new PropertyMetadata (null));

        public static readonly DependencyProperty CustomCurrencyAfterProperty =
            DependencyProperty.Register ("CustomCurrencyAfter", typeof (string), typeof (CustomCurrencyPage_Vellezo), new PropertyMetadata (null));

        public static readonly DependencyProperty CustomCurrencyDecimalsProperty =
            DependencyProperty.Register ("CustomCurrencyDecimals", typeof (int), typeof (CustomCurrencyPage_Vellezo), new PropertyMetadata (0, customCurrencyDecimals_PropertyChanged));

        public static readonly DependencyProperty _appModelProperty =
             DependencyProperty.Register ("_appModel", typeof (AppModel), typeof (CustomCurrencyPage_Vellezo));

        public static readonly DependencyProperty ContainerWindowProperty =
             DependencyProperty.Register ("ContainerWindow", typeof (ChildWindow), typeof (CustomCurrencyPage_Vellezo));

        public CustomCurrencyPage_Vellezo ()
        {
            InitializeComponent ();

            // Set the data context for this control to itself. This is so
            // other XAML in this file can bind to it's properties.
            DataContext = this;
        }
        public bool UseCustomCurrency
        {
            get => (bool) GetValue (UseCustomCurrencyProperty);
            set => SetValue (UseCustomCurrencyProperty, value);
        }
        private static void useCustomCurrency_PropertyChanged (DependencyObject dobj, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null)
            {
                ((CustomCurrencyPage_Vellezo) dobj).updateTestText ();
            }
        }

        public string CustomCurrencyBefore
        {
            get => (string) GetValue (CustomCurrencyBeforeProperty);
            set => SetValue (CustomCurrencyBeforeProperty, value);
        }
        public string CustomCurrencyAfter
        {
            get => (string) GetValue (CustomCurrencyAfterProperty);
            set => SetValue (CustomCurrencyAfterProperty, value);
        }

        public int CustomCurrencyDecimals
        {
            get => (int) GetValue (CustomCurrencyDecimalsProperty);
            set => SetValue (CustomCurrencyDecimalsProperty, value);
        }
        private static void customCurrencyDecimals_PropertyChanged (DependencyObject dobj, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null)
                ((CustomCurrencyPage_Vellezo) dobj).updateTestText ();
        }

        public AppModel _appModel
        {
            get => (AppModel) GetValue (_appModelProperty);
            set => SetValue (_appModelProperty, value);
        }

        public ChildWindow ContainerWindow
        {
            get => (ChildWindow) GetValue (ContainerWindowProperty);
            set
            {
                SetValue (ContainerWindowProperty, value);
            }
        }

        private void containerWindow_Closed (object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Removing the handler before adding it stops repeated Show calls from attaching it twice.
        /// </summary>
        public void Show (AppModel appModel)
        {
            ContainerWindow.Closed -= containerWindow_Closed;
            ContainerWindow.Closed += containerWindow_Closed;

            // The decimal choices are 0, 1 and 2, which match the N0 to N2 formats that
            // updateTestText builds.
            comboBoxDeciamls.ItemsSource = new int[] { 0, 1, 2 };

            _appModel = appModel;

            // The settings are copied into this page's properties. ApplicationSettings itself only
            // changes when save runs.
            UseCustomCurrency = _appModel.ApplicationSettings.UseCustomCurrency;
            CustomCurrencyBefore = _appModel.ApplicationSettings.CustomCurrencyBefore;
            CustomCurrencyAfter = _appModel.ApplicationSettings.CustomCurrencyAfter;
            CustomCurrencyDecimals = _appModel.ApplicationSettings.CustomCurrencyDecimals;

            // Property-changed callbacks fire only when a value differs from the old one. If the
            // stored values equal the defaults (false and 0), no callback would run, so this call
            // makes sure the sample is always filled.
            updateTestText ();

            ContainerWindow.Show ();
        }

        private void buttonOk_Click (object sender, RoutedEventArgs e)
        {
            save ();
            ContainerWindow.Close ();
        }
        private void buttonCancel_Click (object sender, RoutedEventArgs e)
        {
            ContainerWindow.Close ();
        }

        /// <summary>
        /// Copies the page's four values back into ApplicationSettings. Only the OK button calls
        /// this.
        /// </summary>
        private void save ()
        {
            _appModel.ApplicationSettings.UseCustomCurrency = UseCustomCurrency;
            _appModel.ApplicationSettings.CustomCurrencyBefore = CustomCurrencyBefore;
            _appModel.ApplicationSettings.CustomCurrencyAfter = CustomCurrencyAfter;
            _appModel.ApplicationSettings.CustomCurrencyDecimals = CustomCurrencyDecimals;
        }

        /// <summary>
        /// In custom mode the number format is used with the chosen decimal count, so 2 builds
        /// "{0:N2}" and shows 1,234.56 under an English culture. Otherwise the current culture's
        /// currency format applies, such as $1,234.56 under en-US.
        /// </summary>
        private void updateTestText ()
        {
            if (UseCustomCurrency)
            {
                var format = "{0:N" + CustomCurrencyDecimals.ToString () + "}";

                textBlockExample.Text = string.Format (format, EXAMPLE_NUMBER);
            }
            else
            {
                textBlockExample.Text = string.Format ("{0:C}", EXAMPLE_NUMBER);

            }

        }

        /// <summary>
        /// When the box is checked, keyboard focus moves on to the next control in tab order.
        /// </summary>
        private void checkBoxCustom_Checked (object sender, RoutedEventArgs e)
        {
            checkBoxCustom.MoveFocus (new System.Windows.Input.TraversalRequest (System.Windows.Input.FocusNavigationDirection.Next));
        }
    }
}
