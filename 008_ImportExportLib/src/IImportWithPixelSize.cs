/*
 * An importer that needs user input and has a settable double PixelSize.
 */
namespace ImportExportLib
{
    public interface IImportWithPixelSize : IImport, IImportNeedsUserInput
    {
        double PixelSize { get; set; }
    }
}
