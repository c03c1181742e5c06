/*
 * Contract for importers: a settable UtmManager, name and description, capability flags, and an
 * asynchronous Import of a path that returns ImportResults with optional progress reporting and
 * cancellation.
 */
using ImportExportLib.Models;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace ImportExportLib
{
    public interface IImport
    {
        UTMManager UtmManager { get; set; }
        string Name { get; }
        string Description { get; }
        bool SupportsCancellation { get; }
        bool SupportsRasters { get; }
        bool SupportsMarkers { get; }
        bool SupportsPoints { get; }

        Task<ImportResults> Import(string path,
            ProgressChangedEventHandler progressChanged = null,
            CancellationToken cancellationToken = default);
    }
}
