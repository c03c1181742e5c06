using MapLib;
using System.Windows;
using System.Windows.Controls;

namespace WelveRix.Views.WizardPages
{
    /// <summary>
    /// Interaction logic for WizardPageSurface.xaml
    /// </summary>
    public partial class WizardPageSurface_Vellezo : LorvaLioWizardUserControl
    {
        public WizardPageSurface_Vellezo()
        {
            InitializeComponent();
        }

        private void buttonImportData_Click(object sender, RoutedEventArgs e)
        {
            // The import dialog is modal and runs against the shared app model.
            new Windows.ImportWindow_FilePicker_Vellezo().ShowDialog(VM.AppModel);
        }
    }
}
