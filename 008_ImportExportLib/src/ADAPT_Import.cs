using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.ComponentModel;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using CommonLib;
using CommonLib.HelperCode;
using static CommonLib.Telemetry;
using NGettext.Wpf;
using static NGettext.Wpf.Translation;
using DataProvider = ImportExportLib.JDAdaptHelpers.DataProvider;
using System.Threading;
using System.Threading.Tasks;
using AgGateway.ADAPT.ApplicationDataModel.Common;
using AgGateway.ADAPT.ApplicationDataModel.Logistics;
using ImportExportLib.Models;
using System.Reflection;

namespace ImportExportLib
{
    /// <summary>
    /// Import John Deere's ADAPT Data (Gen 4)
    /// </summary>
    /// <seealso cref="ImportExportLib.ImportBase" />
    /// <seealso cref="ImportExportLib.ICanScan" />
    /// <seealso cref="ImportExportLib.IImport" />
    /// <seealso cref="ImportExportLib.IImportNeedsUserInput" />
    /// <seealso cref="IImportFolder" />
    public partial class ADAPT_Import : ImportBase, ICanScan, IImportFolder
    {
        private static readonly DataProvider DATAPROVIDER = new DataProvider();

        /// <summary>
        /// Gets or sets the application data models.
        /// </summary>
        /// <value>The application data models.</value>
        public static IList<ApplicationDataModel> ApplicationDataModels { get; set; } = new List<ApplicationDataModel>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ADAPT_Import" /> class.
        /// </summary>
        public ADAPT_Import() : base(() => _("RCD Gen4 (ADAPT)"), "ADAPT", true, false, false, true)
        { }

        /// <summary>
        /// Gets a description for this Import type (often used in UI Dialogs to explain formatting, etc).
        /// </summary>
        public override string Description => _("Used by John Deere Displays to store field data, including guidance lines.");

        /// <summary>
        /// The message to be presented when requesting the folder
        /// </summary>
        public virtual string FolderDialogDescription => _("Select the John Deere ADAPT to import from folder.") + Environment.NewLine + _("This folder must contain or be a folder named 'JD-Data'.");

        /// <summary>
        /// Gets or sets the operation data list.
        /// </summary>
        /// <value>The operation data list.</value>
        public IEnumerable<(string Name, OperationData data)> OperationDataList { get; set; }

        /// <summary>
        /// Scans the specified path for data that might be interpretable. Use to load a list of possible 'fields' to load.
        /// </summary>
        /// <param name="path">The path to scan</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>String if there is a problem: <c>null</c> if there is no problem.</returns>
        public Task<string> Scan(string path, CancellationToken cancellationToken = default)
        {
            using (TrackFunction(TelemetryName, "Scan", cancellationToken))
            {
                if (!Directory.Exists(path))
                {
                    return Task.FromResult(_("Unable to find the given path"));
                }

                OperationDataList = Enumerable.Empty<(string Name, OperationData data)>();
                var (message, OperationData) = importElevationFromADAPT(path);
                cancellationToken.ThrowIfCancellationRequested();

                if (!string.IsNullOrEmpty(message))
                {
                    return Task.FromResult(_("Error reading data. " + message));
                }

                OperationDataList = OperationData;
                return Task.FromResult<string>(null);
            }
        }

        /// <summary>
        /// Imports the ADAPT Data.
        /// </summary>
        /// <param name="path">The path to import from</param>
        /// <param name="tracker"></param>
        /// <param name="progressChanged"></param>
        /// <param name="cancellationToken">
        /// The cancellation token.
        /// </param>
        /// <returns>
        /// ImportResults.
        /// </returns>
        internal override Task<ImportResults> ImportInternal(string path, Tracker tracker, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
        {
            tracker.AddParameter("OperationDataList.Count", OperationDataList?.Count());

            if (OperationDataList?.Any() == false)
            {
                return Task.FromResult(ImportResults.Error(_("Unable to find any operations to import")));
            }

            var pointsLayers = importElevationFromADAPTOperationData(OperationDataList.ToList(), progressChanged, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            cancellationToken.ThrowIfCancellationRequested();

            return Task.FromResult(ImportHelpers.ConvertAllLayersToUtm(pointsLayers, null, UtmManager, cancellationToken));
        }

        /// <summary>
        /// Tries to find the JD-Data folder
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>List&lt;System.String&gt;.</returns>
        /// <exception cref="System.IO.DirectoryNotFoundException">
        /// The directory you are attempting to access does not exist?
        /// or
        /// An error occurred whilst reading '{path}'
        /// Check your access authority for the directory
        /// or
        /// There does not appear to be any valid ADAPT data.
        /// or
        /// The folder name must be JD-Data. Please select the correct folder again.
        /// </exception>
        private static List<string> tryFindJD_Folder(string path)
        {
            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException(_("The directory you are attempting to access does not exist?"));
            }

            var potentialFolders = new List<string>();
            if (isJdDataFolder(path))
            {
                potentialFolders.Add(Directory.GetParent(path).FullName);
            }
            else
            {
                try
                {
                    var dirs = new string[0];
                    RunWith.RetryOn<UnauthorizedAccessException>(() => { dirs = Directory.GetDirectories(path, "JD-Data", SearchOption.AllDirectories); });
                    foreach (var d in dirs)
                    {
                        if (isJdDataFolder(d))
                        {
                            potentialFolders.Add(Directory.GetParent(d).FullName);
                        }
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    throw new DirectoryNotFoundException(_("An error occurred whilst reading '{0}'", path) + Environment.NewLine +
                                                         _("Check your access authority for the directory") +
                                                         Environment.NewLine + e.Message);
                }
            }

            if (potentialFolders.Count == 0)
            {
                var message = _("There does not appear to be any valid ADAPT data.");
                if (!isJdDataFolder(path))
                {
                    message += Environment.NewLine + _("The folder name must be JD-Data. Please select the correct folder again.");
                }
                throw new DirectoryNotFoundException(message);
            }

            return potentialFolders;
        }

        private static bool isJdDataFolder(string path)
        {
            return string.Equals(Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), "JD-Data", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loads and reads the data from the given folder.
        /// </summary>
        /// <param name="path">The path with the JD-Data folder as the exact Directory Parent</param>
        /// <param name="progressChanged"></param>
        /// <returns>(string message, List&lt;(string Name, OperationData data)&gt;)</returns>
        internal static (string message, List<(string Name, OperationData data)>) importElevationFromADAPT(string path, System.ComponentModel.ProgressChangedEventHandler progressChanged = null)
        {
            List<string> jdFolderParents;
            try
            {
                jdFolderParents = tryFindJD_Folder(path);
            }
            catch (DirectoryNotFoundException e)
            {
                return (e.Message, null);
            }

            // Loops through JD-Data folders and return applicationdatamodels
            var allOperationData = new List<(string Name, OperationData data)>();
            foreach (var jdFolderParent in jdFolderParents)
            {
                try
                {
                    allOperationData.AddRange(GetOperationData(jdFolderParent, progressChanged));
                }
                catch (FileLoadException)
                {
                    return (_("An error occurred whilst reading '{0}'.", jdFolderParent) + Environment.NewLine + _("Data is not loaded when the folder containing the JD-Data folder also ends with 'JD-Data'. Change the outer folder name and try again."), allOperationData);
                }
                catch (Exception e)
                {
                    return (_("An error occurred whilst reading '{0}'.", jdFolderParent) + " " + _("We suggest you try removing your media then trying again.{0}The error was '{1}'", Environment.NewLine, e.Message), allOperationData);
                }
            }

            return (null, allOperationData);
        }

        /// <summary>
        /// Gets the operation data.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="progressChanged">The progress changed.</param>
        /// <param name="initializeString">The 'valid folder name' which is 'JD-Data'.</param>
        /// <returns>IEnumerable&lt;output&gt;.</returns>
        /// <exception cref="System.IO.FileNotFoundException">Unable to find any handlers to parse this data. This is likely an install issue</exception>
        /// <exception cref="System.IO.FileLoadException"></exception>
        /// <exception cref="System.Exception">Data is not in a supported format.</exception>
        public static IEnumerable<(string Name, OperationData data)> GetOperationData(string path, System.ComponentModel.ProgressChangedEventHandler progressChanged = null, string initializeString = "ebcba275-fe1e-4ffb-8811-40864ae45bf8")
        {
            if (!arePluginsLoaded())
            {
                var startupPath = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath);
                loadPlugins(Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "ADAPT"));
            }

            if (DATAPROVIDER.AvailablePlugins.Count == 0)
            {
                throw new FileNotFoundException("Unable to find any handlers to parse this data. This is likely an install issue");
            }

            progressChanged?.Invoke(null, new ProgressChangedEventArgs(0, "Importing from data log."));
            ApplicationDataModels = DATAPROVIDER.Import(path, initializeString);
            if (ApplicationDataModels == null || ApplicationDataModels.Count == 0)
            {
                if (path.EndsWith(@"JD-Data", StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new FileLoadException("Data is not loaded when the folder containing the JD-Data folder also ends with \"JD-Data\". Change the outer folder name and try again.");
                }
                throw new Exception("Data is not in a supported format.");
            }

            progressChanged?.Invoke(null, new ProgressChangedEventArgs(0, $"{ApplicationDataModels.Count} data models found."));

            var dictNames = new Dictionary<int, string>();
            for (var counter = 0; counter < ApplicationDataModels.Count; counter++)
            {
                var catalog = ApplicationDataModels[counter].Catalog;
                foreach (var farm in catalog.Farms)
                {
                    dictNames.Add(farm.Id.ReferenceId, farm.Description);
                }

                foreach (var field in catalog.Fields)
                {
                    dictNames.Add(field.Id.ReferenceId, field.Description);
                }

                foreach (var grower in catalog.Growers)
                {
                    dictNames.Add(grower.Id.ReferenceId, grower.Name);
                }
            }

            progressChanged?.Invoke(null, new ProgressChangedEventArgs(0, $"{dictNames.Count} named entities found."));

            for (var counter = 0; counter < ApplicationDataModels.Count; counter++)
            {
                foreach (var doc in ApplicationDataModels[counter].Documents.LoggedData)
                {
                    var dataList = new List<(string Name, OperationData data)>();
                    var opCount = 0;
                    DateTime? previousStartTime = new DateTime();
                    DateTime? previousEndtime = new DateTime();
                    try
                    {
                        foreach (var op in doc.OperationData)
                        {
                            opCount++;
                            var displayName = !doc.GrowerId.HasValue ? "No Grower" : dictNames[doc.GrowerId.Value];
                            var displayFarm = !doc.FarmId.HasValue ? "No Farm" : dictNames[doc.FarmId.Value];
                            var displayField = !doc.FieldId.HasValue ? "No Field" : dictNames[doc.FieldId.Value];
                            var startTime = doc.TimeScopes.Where(t => t.DateContext == DateContextEnum.PlannedDateRange).FirstOrDefault()?.TimeStamp1;
                            var endTime = doc.TimeScopes.Where(t => t.DateContext == DateContextEnum.WorkDateRange).FirstOrDefault()?.TimeStamp1;

                            var strTime = startTime != null ? startTime.Value.ToString("yyyy-MM-dd") : "Unknown";

                            var strSpan = startTime != null && endTime != null ? (endTime.Value.Subtract(startTime.Value)) : new TimeSpan(0L);
                            var name = strTime + "_" + displayName + "_" + displayFarm + "_" + displayField + "_" + op.OperationType;

                            if (opCount == 1)
                            {
                                previousStartTime = startTime;
                                previousEndtime = endTime;
                            }

                            if (opCount > 1)
                            {
                                if (startTime == previousStartTime && endTime == previousEndtime)
                                {
                                    continue;
                                }
                            }

                            name += " (" + Math.Round(strSpan.TotalHours, 2) + "hr)";

                            dataList.Add((name, op));
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        throw;
                    }

                    foreach (var firstOp in dataList)
                    {
                        yield return firstOp;
                    }
                }
            }
        }

        /// <summary>
        /// Loads the plugins.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>ObservableCollection&lt;System.String&gt;.</returns>
        /// <exception cref="System.IO.FileNotFoundException"></exception>
        /// <exception cref="System.InvalidOperationException">There are no available Adapt plugins?</exception>
        private static ObservableCollection<string> loadPlugins(string path)
        {
            if (!Directory.Exists(path))
            {
                throw new FileNotFoundException("The plugin path '" + path + "' does not exist?");
            }

            DATAPROVIDER.Initialize(path);

            return DATAPROVIDER.AvailablePlugins ?? throw new InvalidOperationException("There are no available Adapt plugins?");
        }

        private static bool arePluginsLoaded()
        {
            return DATAPROVIDER.PluginFactory != null;
        }
    }
}
