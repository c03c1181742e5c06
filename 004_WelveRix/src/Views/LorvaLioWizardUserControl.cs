/*
 * Base control for wizard pages that gives subclasses their hosting window, an assignable
 * controller and a view-model observer field.
 */
using CommonLib.HelperCode;
using WelveRix.Helpers;
using WelveRix.ViewModels;
using MvvmLib;
using System.Windows;
using System.Windows.Controls;
using Mapper.HelperCode;

namespace WelveRix.Views
{
    public class LorvaLioWizardUserControl : UserControl
    {
        public Window ParentWindow { get { return this.TryFindParent<Window>(); } }

        public Controller.WizardController_Vellezo Controller { get; set; }

        /// <summary>
        /// Re-read from DataContext on each access; null when DataContext is another type.
        /// </summary>
        public LorvaLioWizardViewModel VM { get { return DataContext as LorvaLioWizardViewModel; } }

        protected PropertyObserver<LorvaLioWizardViewModel> _viewModelObserver;

    }
}
