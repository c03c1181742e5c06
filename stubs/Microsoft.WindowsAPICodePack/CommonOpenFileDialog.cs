// Stand-in for the Windows API Code Pack dialogs (not served): CommonOpenFileDialog handed on to
// WPF's own Microsoft.Win32.OpenFolderDialog when picking a folder, else to its OpenFileDialog.
// The places list and non-file-system items have no counterpart there and change nothing.
using System;
using Microsoft.Win32;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok,
        Cancel,
    }

    public class CommonOpenFileDialog : IDisposable
    {
        public string Title { get; set; }
        public bool IsFolderPicker { get; set; }
        public string InitialDirectory { get; set; }
        public string DefaultDirectory { get; set; }
        public bool AddToMostRecentlyUsedList { get; set; } = true;
        public bool AllowNonFileSystemItems { get; set; }
        public bool EnsureFileExists { get; set; }
        public bool EnsurePathExists { get; set; }
        public bool EnsureReadOnly { get; set; }
        public bool EnsureValidNames { get; set; }
        public bool Multiselect { get; set; }
        public bool ShowPlacesList { get; set; } = true;

        /// <summary>The folder or file chosen.</summary>
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            CommonItemDialog dialog;
            if (IsFolderPicker)
            {
                dialog = new OpenFolderDialog { Multiselect = Multiselect };
            }
            else
            {
                dialog = new OpenFileDialog
                {
                    Multiselect = Multiselect,
                    CheckFileExists = EnsureFileExists,
                    CheckPathExists = EnsurePathExists,
                    ReadOnlyChecked = EnsureReadOnly,
                    ValidateNames = EnsureValidNames,
                };
            }
            dialog.Title = Title;
            dialog.InitialDirectory = InitialDirectory;
            dialog.DefaultDirectory = DefaultDirectory;
            dialog.AddToRecent = AddToMostRecentlyUsedList;
            if (dialog.ShowDialog() != true)
                return CommonFileDialogResult.Cancel;
            FileName = dialog is OpenFolderDialog folder ? folder.FolderName : ((OpenFileDialog)dialog).FileName;
            return CommonFileDialogResult.Ok;
        }

        /// <summary>WPF's dialogs hold nothing once shown, so there is nothing to release.</summary>
        public void Dispose()
        {
        }
    }
}
