/*
 * An exporter that writes to a folder, with text for the folder picker.
 */
namespace ImportExportLib
{
    public interface IExportFolder : IExport
    {
        string FolderDialogDescription { get; }
    }
}
