/*
 * The save dialog: asks for grower, farm, field and the file, then saves the project in the
 * background. StillSaving stays true until the save has finished, so the caller can wait for it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using WelveRix.Models;
using static NGettext.Wpf.Translation;

namespace WelveRix.Views.Windows
{
    public partial class SaveProject_Vellezo : Window
    {
        private readonly AppModel _appModel;

        public SaveProject_Vellezo(AppModel appModel)
        {
            _appModel = appModel;
            InitializeComponent();
            var current = appModel.ProjectVariables.Temp.ProjectFilename;
            textFilename.Text = string.IsNullOrEmpty(current) || current == LorvaLioSettings.DefaultAutosavePath
                ? Path.Combine(appModel.ApplicationSettings.RootSaveFolder ?? "", _("Project") + AppModel.DefaultProjectExtension)
                : current;
        }

        public bool StillSaving { get; private set; }

        private void buttonBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Filter = _("Projects") + " (*" + AppModel.DefaultProjectExtension + ")|*" + AppModel.DefaultProjectExtension,
                FileName = Path.GetFileName(textFilename.Text),
                InitialDirectory = Path.GetDirectoryName(textFilename.Text)
            };
            if (dialog.ShowDialog(this) == true)
                textFilename.Text = dialog.FileName;
        }

        private async void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            var filename = textFilename.Text.Trim();
            if (string.IsNullOrEmpty(filename))
                return;
            if (!filename.EndsWith(AppModel.DefaultProjectExtension, StringComparison.OrdinalIgnoreCase))
                filename += AppModel.DefaultProjectExtension;
            string grower = textGrower.Text, farm = textFarm.Text, field = textField.Text;
            StillSaving = true;
            buttonSave.IsEnabled = false;
            try
            {
                using (_appModel.BusyIndicationStatus.Start(_("Saving project")))
                    await Task.Run(() => _appModel.ProjectVariables.Save(filename, false, grower, farm, field));
            }
            finally
            {
                StillSaving = false;
            }
            Close();
        }
    }
}
