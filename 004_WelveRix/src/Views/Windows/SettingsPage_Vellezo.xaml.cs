/*
 * The settings window: general, project, equipment, GPS and calibration settings of the program.
 * It opens on the tab a caller names, saves the settings when it closes, then tells the callers
 * (the colour-scale callback and the closed callbacks they passed). Reset puts every setting back
 * to its default.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CommonLib.Comms;
using CommonLib.HelperCode;
using WelveRix.Models;
using WelveRix.Singleton;
using WelveRix.ViewModels;
using static NGettext.Wpf.Translation;

namespace WelveRix.Views.Windows
{
    public partial class SettingsPage_Vellezo : Window
    {
        /// <summary>Called when the colour scale of the surfaces may have changed.</summary>
        public delegate void RequestRefreshVerticalColorBarEvent();

        private readonly RequestRefreshVerticalColorBarEvent _colorScaleChanged;
        private readonly EventHandler[] _settingsClosedCallbacks;
        private bool _loadingLanguage;

        public SettingsPage_Vellezo(string tabTag, RequestRefreshVerticalColorBarEvent colorScaleChanged, params EventHandler[] settingsClosedCallbacks)
        {
            _colorScaleChanged = colorScaleChanged;
            _settingsClosedCallbacks = settingsClosedCallbacks ?? Array.Empty<EventHandler>();
            Calibration = new LorvaLioSettingsViewModel
            {
                NudgeIncrement = Settings.NudgeIncrement,
                ZeroCutFillRangeZeroRange = Settings.ZeroCutFillRange
            };
            Calibration.ReadCalibration(AppModel.Instance.ProjectVariables);
            InitializeComponent();

            _loadingLanguage = true;
            comboLanguage.ItemsSource = LorvaLioSettings.SUPPORTED_CULTURES_TEXT;
            comboLanguage.SelectedItem = Settings.Language;
            _loadingLanguage = false;
            var tab = tabs.Items.OfType<TabItem>().FirstOrDefault(t => Equals(t.Tag, tabTag));
            if (tab != null)
                tabs.SelectedItem = tab;
        }

        public LorvaLioSettings Settings => AppModel.Instance.ApplicationSettings;

        public LorvaLioSettingsViewModel Calibration { get; }

        private void showUpDownWindowWith2Decimals(object sender, RoutedEventArgs e) => CommunicationsHub.ShowCalculator(sender, 0.01);

        private void comboLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_loadingLanguage && comboLanguage.SelectedItem is string culture)
                Settings.Language = culture;
        }

        private void buttonMeasureBlade_Click(object sender, RoutedEventArgs e) => measureBladePage.Show(AppModel.Instance, textBladeClearance);

        private void buttonApplyCalibration_Click(object sender, RoutedEventArgs e)
        {
            Calibration.ApplyCalibration(AppModel.Instance.ProjectVariables);
            Settings.NudgeIncrement = Calibration.NudgeIncrement;
            Settings.ZeroCutFillRange = Calibration.ZeroCutFillRangeZeroRange;
        }

        private void buttonReset_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBoxHelper.Show(_("Put every setting back to its default?"), _("Reset settings"), MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            AppModel.ResetSettings();
            Settings.ResetToDefaults();
            DataContext = null;
            Close();
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            AppModel.Instance.SaveSettings();
            _colorScaleChanged?.Invoke();
            CommunicationsHub.RequestRefreshVerticalColorBar();
            foreach (var callback in _settingsClosedCallbacks)
                callback?.Invoke(this, EventArgs.Empty);
        }
    }
}
