/*
 * An importer that needs user input and can scan a path asynchronously, returning a string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ImportExportLib
{
    public interface ICanScan : IImport, IImportNeedsUserInput
    {
        Task<string> Scan(string path, CancellationToken cancellationToken = default);
    }
}
