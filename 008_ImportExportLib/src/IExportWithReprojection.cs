/*
 * An exporter with a read-only projection choice and a flag for units reprojection.
 */
using ImportExportLib.ReprojectionHelpers;

namespace ImportExportLib
{
    public interface IExportWithReprojection : IExport
    {
        SelectProjectionData Projection { get; }
        bool SupportsUnitsReprojection { get; }
    }
}
