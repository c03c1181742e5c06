/*
 * A text box that, once loaded, takes its text and background brushes from the TextBrush and
 * NormalBackgroundBrush resources, exposes a generic automation peer instead of its own, and marks
 * manipulation boundary feedback handled so touch panning past its edge does not shift the window.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelveRix.Views.Windows
{
    public class NonTabletModeTextBox : TextBox
    {
        public NonTabletModeTextBox()
        {
            Loaded += ctrlNonTableModeTextBox_Loaded;
        }

        private void ctrlNonTableModeTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            SetResourceReference(ForegroundProperty, "TextBrush");
            SetResourceReference(BackgroundProperty, "NormalBackgroundBrush");
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new FrameworkElementAutomationPeer(this);
        }

        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }
    }
}
