/*
 * An importer that reads one file, with its extension and file dialog filter.
 */
namespace ImportExportLib
{
    public interface IImportSingleFile : IImport
    {
        string Extension { get; }
        string FileDialogFilter { get; }
    }
}
