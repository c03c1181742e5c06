/*
 * An exporter that writes one file, with its extension and file dialog filter.
 */
namespace ImportExportLib
{
    public interface IExportSingleFile : IExport
    {
        string Extension { get; }
        string FileDialogFilter { get; }
    }
}
