// Stand-in for Ookii.Dialogs.Wpf (not served): its folder browser, handed on to WPF's own
// Microsoft.Win32.OpenFolderDialog. That dialog always offers a new-folder button.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; } = string.Empty;

        public bool UseDescriptionForTitle { get; set; }

        public bool ShowNewFolderButton { get; set; } = true;

        /// <summary>The folder chosen; empty until one is.</summary>
        public string SelectedPath { get; set; } = string.Empty;

        public bool? ShowDialog()
        {
            var dialog = new OpenFolderDialog();
            if (UseDescriptionForTitle && !string.IsNullOrEmpty(Description))
                dialog.Title = Description;
            if (!string.IsNullOrEmpty(SelectedPath))
                dialog.InitialDirectory = SelectedPath;
            var result = dialog.ShowDialog();
            if (result == true)
                SelectedPath = dialog.FolderName;
            return result;
        }
    }
}
