/*
 * An importer that reads a folder, with text for the folder picker.
 */
namespace ImportExportLib
{
    public interface IImportFolder : IImport
    {
        string FolderDialogDescription { get; }
    }
}
