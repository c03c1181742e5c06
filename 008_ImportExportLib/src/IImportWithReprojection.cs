/*
 * An importer that needs user input, with a settable Projection, unlike the exporter's read-only
 * one.
 */
using ImportExportLib.ReprojectionHelpers;

namespace ImportExportLib
{
    public interface IImportWithReprojection : IImport, IImportNeedsUserInput
    {
        SelectProjectionData Projection { get; set; }
        bool SupportsUnitsReprojection { get; }
    }
}
