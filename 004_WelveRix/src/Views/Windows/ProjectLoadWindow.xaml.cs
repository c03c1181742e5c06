/*
 * The project-load window: lists the project files found on disk (and those saved before), or
 * lets the user browse for one, and opens the chosen file through the app model.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using WelveRix.Models;
using static NGettext.Wpf.Translation;

namespace WelveRix.Views.Windows
{
    public partial class ProjectLoadWindow : Window
    {
        private readonly bool _sideLoad;

        public ProjectLoadWindow(bool sideLoad)
        {
            _sideLoad = sideLoad;
            InitializeComponent();
            DataContext = AppModel.Instance.ProjectVariables?.Temp;
        }

        private void buttonBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = _("Projects") + " (*" + AppModel.DefaultProjectExtension + ")|*" + AppModel.DefaultProjectExtension,
                InitialDirectory = AppModel.Instance.LastSeenProjectDirectory ?? AppModel.Instance.ApplicationSettings.RootSaveFolder
            };
            if (dialog.ShowDialog(this) == true)
                open(dialog.FileName);
        }

        private void buttonOpen_Click(object sender, RoutedEventArgs e)
        {
            if (listProjects.SelectedItem is FileInfo file)
                open(file.FullName);
        }

        private async void open(string filename)
        {
            Close();
            await AppModel.Instance.OpenProjectWithBusyIndicatorAsync(AppModel.Instance.BusyIndicationStatus, filename, false, _sideLoad);
        }
    }
}
