/*
 * Shows a folder picker for choosing the PCTi data root and returns the selected path, or null if
 * the user does not confirm.
 */
using System.IO;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace VelroRa.HelperCode
{
	public class PctiDataStorage
	{
		public static string ChooseVaDataRoot(string initialFolder = null)
		{
			// Directory.Exists is false for null, so a null or nonexistent start folder is
			// cleared, and then neither InitialDirectory nor DefaultDirectory is set.
			if (!Directory.Exists(initialFolder))
			{
				initialFolder = null;
			}
			CommonOpenFileDialog commonOpenFileDialog = new CommonOpenFileDialog
			{
				Title = "Choose the data root for your PCTi files. This is usually something like 'C:\\VA_Data'.",
				IsFolderPicker = true
			};
			if (!string.IsNullOrEmpty(initialFolder))
			{
				commonOpenFileDialog.InitialDirectory = initialFolder;
			}
			commonOpenFileDialog.AddToMostRecentlyUsedList = false;
			commonOpenFileDialog.AllowNonFileSystemItems = false;
			if (!string.IsNullOrEmpty(initialFolder))
			{
				commonOpenFileDialog.DefaultDirectory = initialFolder;
			}
			commonOpenFileDialog.EnsureFileExists = true;
			commonOpenFileDialog.EnsurePathExists = true;
			commonOpenFileDialog.EnsureReadOnly = false;
			commonOpenFileDialog.EnsureValidNames = true;
			commonOpenFileDialog.Multiselect = false;
			commonOpenFileDialog.ShowPlacesList = true;
			try
			{
				if (commonOpenFileDialog.ShowDialog() == CommonFileDialogResult.Ok)
				{
					return commonOpenFileDialog.FileName;
				}
			}
			finally
			{
				// The dialog is disposed on every path, including when ShowDialog throws or a path
				// is returned.
				commonOpenFileDialog.Dispose();
			}
			return null;
		}
	}
}
