/*
 * The program's main window: the wizard (start, survey and surface, design, implement, export and
 * GPS pages) with its view model and controller, a toolbar for project and application tasks,
 * and the answers to the communications hub's application-wide requests (open a project, the
 * settings, the calculator, the overlay chooser, Google Earth, the John Deere window, the
 * on-screen keyboard). The map window is created here and opened by the wizard controller.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using CommonLib.HelperCode;
using CommonWindows;
using MapLib;
using WelveRix.Controller;
using WelveRix.Models;
using WelveRix.Singleton;
using WelveRix.ViewModels;
using WelveRix.Views.Windows;
using static NGettext.Wpf.Translation;

namespace WelveRix
{
    public partial class MainWindow : Window
    {
        /// <summary>The map window, hidden until the wizard opens it.</summary>
        public MapperWindow mapperWindow = new MapperWindow();

        public MainWindow()
        {
            InitializeComponent();
            // the map window is made first (a field), so WPF took it for the main window
            Application.Current.MainWindow = this;

            ViewModel = new LorvaLioWizardViewModel();
            DataContext = ViewModel;
            Controller = new WizardController_Vellezo(this, ViewModel);
            foreach (var page in new Views.LorvaLioWizardUserControl[] { pageIntro, pageSurface, pageImplement, pageExport })
                page.Controller = Controller;

            ViewModel.PropertyChanged += viewModel_PropertyChanged;
            CommunicationsHub.CurrentWizardStepChanged += (s, step) =>
            {
                var tab = wizardTabs.Items.OfType<TabItem>().FirstOrDefault(t => Equals(t.Tag, step));
                if (tab != null)
                    wizardTabs.SelectedItem = tab;
            };
            subscribeToCommunicationsHub();
            ShortcutInfoPage_Vellezo.setShortcuts(InputBindings.OfType<System.Windows.Input.KeyBinding>()
                .Select(k => new ShortcutInfo(ButtonShortcutType.Global, commandName(k), shortcutText(k)))
                .ToList());

            Loaded += mainWindow_Loaded;
        }

        public LorvaLioWizardViewModel ViewModel { get; }

        public WizardController_Vellezo Controller { get; }

        /// <summary>The wizard step of the page in front (the step the map opens in).</summary>
        public LorvaLioWizardSteps CurrentPageStep => (wizardTabs.SelectedItem as TabItem)?.Tag as LorvaLioWizardSteps? ?? LorvaLioWizardSteps.Start;

        private async void mainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= mainWindow_Loaded;
            await AppModel.Instance.InitializeFromSettingsAsync();
        }

        private void mainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (!ViewModel.QueryClose())
            {
                e.Cancel = true;
                return;
            }
            mapperWindow.AllowClose = true;
            Application.Current.Shutdown();
        }

        private void viewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LorvaLioWizardViewModel.IsFullScreen))
            {
                WindowStyle = ViewModel.IsFullScreen ? WindowStyle.None : WindowStyle.SingleBorderWindow;
                WindowState = ViewModel.IsFullScreen ? WindowState.Maximized : WindowState.Normal;
            }
        }

        /// <summary>The command a key runs, named after the view model command it binds ("SaveProjectCommand" gives "SaveProject").</summary>
        private static string commandName(System.Windows.Input.KeyBinding binding) =>
            System.Windows.Data.BindingOperations.GetBinding(binding, System.Windows.Input.InputBinding.CommandProperty)?.Path?.Path?.Replace("Command", "") ?? binding.Key.ToString();

        private static string shortcutText(System.Windows.Input.KeyBinding binding) =>
            (binding.Modifiers == System.Windows.Input.ModifierKeys.None ? "" : binding.Modifiers + "+") + binding.Key;

        #region Communications hub requests

        private CalculatorWindow _calculator;
        private TextBox _lastCalculatorTarget;
        private DateTime _lastCalculatorClosed;

        private void subscribeToCommunicationsHub()
        {
            CommunicationsHub.ProjectLoadWindowShowRequested += (s, sideLoad) =>
            {
                if (AppModel.Instance.Permissions.CanLoadProject != Permission.Enabled)
                    MessageBoxHelper.ShowNonblocking(_("Sorry, you can't open projects."));
                else
                    new ProjectLoadWindow(sideLoad) { Owner = this }.ShowDialog();
            };
            CommunicationsHub.ShowSettingsEvent += (s, tabTag, colorScaleChanged, callbacks) =>
                new SettingsPage_Vellezo(tabTag, colorScaleChanged, callbacks) { Owner = this }.ShowDialog();
            CommunicationsHub.ShowCalculatorEvent += (s, increment, min, max, value, callback) =>
            {
                if (AppModel.Instance.ApplicationSettings.UseCalculator)
                    showCalculator((s as DependencyObject) is DependencyObject d && Window.GetWindow(d) is Window w ? w : this, s, increment, min, max, value, callback);
            };
            CommunicationsHub.ForceToCloseCalculatorEvent += () => _calculator?.Close();
            CommunicationsHub.OnScreenKeyboardEvent += () =>
            {
                if (AppModel.Instance.ApplicationSettings.UseScreenKeyboard)
                    OnScreenKeyboard.Open();
            };
            CommunicationsHub.ModelChooserShowRequested += () => SurfaceModelChooserWindow.ShowFor(AppModel.Instance, mapperWindow.IsVisible ? mapperWindow : this);
            CommunicationsHub.OpenGoogleEarthRequested += openGoogleEarth;
            CommunicationsHub.ShowUploadJdWindowRequested += (type, mapperPage, rasters) =>
                new JdTaskWindow(type, rasters) { Owner = this }.ShowDialog();
        }

        /// <summary>Opens the shared calculator on a text box (the sender); it writes the result back and runs the callback.</summary>
        internal void showCalculator(Window owner, object sender, double increment, double min, double max, double value, Action callback)
        {
            // focus coming back to the box when the pop-up closes is not a new request
            if (sender is not TextBox target || (target == _lastCalculatorTarget && DateTime.Now - _lastCalculatorClosed < TimeSpan.FromSeconds(1)))
                return;
            _calculator?.Close();
            _calculator = new CalculatorWindow(target, increment, min, max, value, callback) { Owner = owner };
            _calculator.Closed += (s, e) =>
            {
                _calculator = null;
                _lastCalculatorTarget = target;
                _lastCalculatorClosed = DateTime.Now;
            };
            _calculator.Show();
        }

        /// <summary>Writes the project (surface, markers, linework) to a KML file and opens it with the program the system gives .kml files.</summary>
        private void openGoogleEarth()
        {
            var project = AppModel.Instance.ProjectVariables;
            var file = Path.Combine(Path.GetTempPath(), (Path.GetFileNameWithoutExtension(project?.Temp.ProjectFilename) is { Length: > 0 } name ? name : "project") + ".kml");
            try
            {
                if (!Views.WizardPages.WizardPageExport_Vellezo.ExportProjectAsKml(AppModel.Instance, file))
                    return;
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowNonblocking(_("Unable to open Google Earth.") + Environment.NewLine + ex.Message);
            }
        }

        #endregion

        #region Toolbar

        private void buttonOpen_Click(object sender, RoutedEventArgs e) => CommunicationsHub.RequestProjectLoadWindowShown(false, this);

        private void buttonImport_Click(object sender, RoutedEventArgs e) => new ImportWindow_FilePicker_Vellezo().ShowDialog(AppModel.Instance);

        private void buttonSettings_Click(object sender, RoutedEventArgs e) => CommunicationsHub.ShowSettings(this);

        private void buttonCurrency_Click(object sender, RoutedEventArgs e) => currencyPage.Show(AppModel.Instance);

        private void buttonSamples_Click(object sender, RoutedEventArgs e) => samplesPage.Show();

        private void buttonGoogleEarth_Click(object sender, RoutedEventArgs e) => CommunicationsHub.RequestOpenGoogleEarth();

        private void buttonKeyboard_Click(object sender, RoutedEventArgs e) => OnScreenKeyboard.Open();

        private void buttonShortcuts_Click(object sender, RoutedEventArgs e) => shortcutsPage.Show();

        private void buttonLicence_Click(object sender, RoutedEventArgs e) => licencePage.Show(AppModel.Instance);

        private async void buttonWhatsNew_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var text = await UnlockLib.ChangelogUtil.Download(CommonLib.HelperCode.GlobalProperties.ApplicationName, Assembly.GetExecutingAssembly().GetName().Version);
                MessageBoxHelper.ShowNonblocking(text, _("What's new"));
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowNonblocking(_("Unable to download the list of changes.") + Environment.NewLine + ex.Message);
            }
        }

        private void buttonSupport_Click(object sender, RoutedEventArgs e) => new GetSupportPage_Vellezo { Owner = this }.Show();

        private void buttonReport_Click(object sender, RoutedEventArgs e) => new ExceptionWindow(null, null, _("Send a report")) { Owner = this }.ShowDialog();

        private void buttonReport_PdfClick(object sender, RoutedEventArgs e) => AppModel.Instance.GeneratePDFOutputAsync();

        private void buttonSaveDrains_Click(object sender, RoutedEventArgs e) => AppModel.Instance.SaveDrainsAsTxt();

        #endregion
    }
}
