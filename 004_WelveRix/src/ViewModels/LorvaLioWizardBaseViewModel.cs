/*
 * Shared base for the wizard view models. It gives each one the AppModel singleton, that model's
 * application settings and two bindable UI flags, plus methods to cycle the display theme and
 * toggle full screen. Each toggle records its new state through telemetry after the change.
 */
using CommonLib;
using CommonLib.HelperCode;
using WelveRix.Models;
using System.Windows;
using System.Windows.Controls;

namespace WelveRix.ViewModels
{
    public class LorvaLioWizardBaseViewModel : NotifyPropertyChanged
    {
        public LorvaLioWizardBaseViewModel() : base() { }

        #region Public Interface

        public AppModel AppModel => AppModel.Instance;

        public LorvaLioSettings Settings => AppModel.ApplicationSettings;

        /// <summary>
        /// Button labels start visible and full screen starts off.
        /// </summary>
        private bool _buttonLabelsAreVisible = true;
        public bool ButtonLabelsAreVisible { get => _buttonLabelsAreVisible; set => setValue(ref _buttonLabelsAreVisible, value); }

        private bool _isFullScreen;
        public bool IsFullScreen { get => _isFullScreen; set => setValue(ref _isFullScreen, value); }

        public void ToggleTheme()
        {
            // Cycles Light, TalreRenDark, Dark, then back to Light; any other theme is left
            // unchanged, but the toggle is still logged.
            if (AppModel.DisplayTheme == DisplayThemes.Light)
                AppModel.DisplayTheme = DisplayThemes.TalreRenDark;
            else if (AppModel.DisplayTheme == DisplayThemes.TalreRenDark)
                AppModel.DisplayTheme = DisplayThemes.Dark;
            else if (AppModel.DisplayTheme == DisplayThemes.Dark)
                AppModel.DisplayTheme = DisplayThemes.Light;
            Telemetry.TrackToolOpened("Theme Toggled", nameof(ToggleTheme), ("Mode", AppModel.DisplayTheme));
        }

        public void ToggleFullScreen()
        {
            IsFullScreen = !IsFullScreen;
            Telemetry.TrackToolOpened("Full Screen Toggle", nameof(ToggleFullScreen), (nameof(IsFullScreen), IsFullScreen));
        }

        #endregion Public Interface
    }
}
