/*
 * An importer holding a settable JdApiCalls instance in JDApi.
 */
using ImportExportLib.JDAdaptHelpers.jdCalls;

namespace ImportExportLib
{
    public interface IImportJohnDeereOperationsCenter : IImport
    {
        JdApiCalls JDApi { get; set; }
    }
}
