/*
 * Shows the wizard page for choosing the implement control setup, with a button that opens the
 * settings window on its equipment tab. On Mondays and Fridays, with the language set to en-US,
 * the constructor has a two-in-a-hundred chance of replacing the button text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WelveRix.Singleton;

namespace WelveRix.Views.WizardPages
{
    /// <summary>
    /// Interaction logic for WizardPageImplementControl.xaml
    /// </summary>
    public partial class WizardPageImplementControl_Vellezo : LorvaLioWizardUserControl
    {
        public WizardPageImplementControl_Vellezo()
        {
            InitializeComponent();

            // Random.Next(100) returns 0 to 99, so only 0 and 1 pass; the text is only ever
            // changed after InitializeComponent has created the button.
            if ((DateTime.Today.DayOfWeek == DayOfWeek.Monday || DateTime.Today.DayOfWeek == DayOfWeek.Friday)
                && new Random().Next(100) < 2
                && string.Equals(Models.AppModel.Instance.ApplicationSettings.Language, "en-US", StringComparison.InvariantCultureIgnoreCase))
            {
                buttonImplementControl.Text = NGettext.Wpf.Translation._("T3rr-it-up");
            }
        }

        private void buttonEditEquipmentType_Click(object sender, RoutedEventArgs e)
        {
            // The tab key must match a tab name that the settings window knows.
            Singleton.CommunicationsHub.ShowSettings(this, "SETTINGS_TAB_EQUIPMENT");
        }
    }
}
