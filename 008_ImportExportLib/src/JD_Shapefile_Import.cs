/*
 * Downloads shapefile exports for chosen field operations from the Operations Center service and
 * turns them into import results in UTM. The caller first sets JDApi and JdFieldOperations.
 * ImportInternal then gathers each operation's shapeFileAsync link, checks whether the server is
 * still preparing any of them, and passes the links one at a time to ImportAsLL. ImportAsLL waits
 * until the file is ready, downloads the zip and extracts it into a shared temp folder, where
 * ProcessFolder reads shapefiles and metadata and converts feet elevations to meters. The static
 * helpers list a field's operations and layer images for the selection step.
 */
using ImportExportLib.JDAdaptHelpers.jdCalls;
using JohnDeereInterface;
using JohnDeereInterface.Jd.JdStructures;
using static JohnDeereInterface.Resources;
using CommonLib;
using static NGettext.Wpf.Translation;
using MessageBoxException = CommonLib.HelperCode.MessageBoxException;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommonLib.HelperCode;
using Newtonsoft.Json;

namespace ImportExportLib
{
    /// <summary>
    /// Acts as an importer and also as a bindable object, so a selection view can set the API
    /// client and operations and be notified of changes.
    /// </summary>
    public class JD_Shapefile_Import : ImportBase, INotifyPropertyChanged, IImportJohnDeereOperationsCenter
    {
        private JdApiCalls jdApi;
        private IEnumerable<JdFieldOperation> taskList;
        private readonly string _errorMessage401 = _("John Deere Operations Center denied access.") + Environment.NewLine +
                                                    _("If you tried to read partner data, please check you have access via John Deere Operation Center.");

        /// <summary>
        /// The display name is passed as a lambda, so it is translated when it is asked for rather
        /// than once at construction.
        /// </summary>
        public JD_Shapefile_Import() :
            base(() => _("MyJohnDeere Field Operation"), "JohnDeere", true, true, true, true)
        {
        }
        public static string NAME_FOR_JDOC_IMPORT => _("From MyJohnDeere");

        public override string Description => _("Allows downloading shapefile data from John Deere Operations Center.");

        internal override async Task<ImportResults> ImportInternal(string path, Tracker tracker,
            ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
        {
            // Both properties must be set before an import runs; nothing here assigns them.
            if (JDApi == null) throw new NullReferenceException("JDApi was null incorrectly");
            if (JdFieldOperations == null) throw new NullReferenceException("JdFieldOperations was null incorrectly");
            var links = new List<JdLink>();

            // Every selected operation must have a shapeFileAsync link. One missing link stops the
            // whole import before any network request is made.
            foreach (var fieldOperation in JdFieldOperations)
            {
                JdLink importLink = null; //if the task has spatialfiles, select shapeFileAsync
                //Check shapeFileAsync Uri exist
                importLink = fieldOperation.Links.Where(l => l.Rel == "shapeFileAsync").FirstOrDefault();
                if (importLink == null)
                    throw new MessageBoxException(fieldOperation.descriptionForSearch + ":" + Environment.NewLine +
                                                  _("Unable to find any elevation data to import") +
                                                  Environment.NewLine + _("The missing data is often under files in John Deere Operations Center."),
                        _("No data to import"));

                links.Add(importLink);
            }
     
            // Starts one readiness check per link, all running together; each task yields true
            // while the server is still preparing that file.
            var tasks = links.Select(async link => await JDApi.Resources.IsJohnDeereProcessingUrl(link.Uri, cancellationToken)).ToArray();
            progressChanged?.Report(0,
                _("Loading data from John Deere") + Environment.NewLine + _("This shouldn't take long")
            );

            // Waiting inside Task.Run blocks a thread-pool thread instead of the caller. A
            // cancelled token makes WaitAll throw OperationCanceledException.
            await Task.Run(() =>
            {
                Task.WaitAll(tasks, cancellationToken);
            });

            // If even one link is still being prepared, the long-wait message is shown; for
            // example, checks returning false, true, false choose the first branch.
            bool isJohnDeereProcessingShapeFile = tasks.Any(t => t.Result);

            if (isJohnDeereProcessingShapeFile)
            {
                //Display an alert if this is the first time we request this file type so when we retry user is aware that download might not be ready
                progressChanged?.Report(0, _("Importing data{0}This can take up to 45 minutes{0}(John Deere often must process the data before giving access to it){0}You can click 'cancel' and try again later.{0}At that time your data will likely be processed and ready for download.", Environment.NewLine));
            }
            else
            {
                progressChanged?.Report(0, _("Importing data") + Environment.NewLine + _("This shouldn't take long"));
            }

            tracker.AddParameter("isJohnDeereProcessingShapeFile", isJohnDeereProcessingShapeFile);
            tracker.AddParameter("Count", links.Count);

            //Read the data from using AsyncFile
            var results = new List<ImportResults>();
            // Links are awaited one after another on purpose. Each ImportAsLL call deletes and
            // refills the same temp folder, so its files must be read before the next download
            // starts.
            foreach (var link in links)
                results.Add(await ImportAsLL(JDApi, link.Uri, progressChanged, cancellationToken));
          
            // Merges all per-link results into one set and converts its lat/long layers to the UTM
            // zone handled by UtmManager.
            return ImportHelpers.ConvertAllLayersToUtm(ImportHelpers.Flatten(results), UtmManager, cancellationToken);
        }

        public async Task<ImportResults> ImportAsLL(JdApiCalls jdApi, string url,
            ProgressChangedEventHandler progressChanged, CancellationToken cancellationToken = default)
        {
            //Step 1: Check if John Deere is already processing file (or if it is ready)
            try
            {
                // Polls every 5 seconds until the server reports the file is ready. Cancellation
                // ends the wait.
                while (await jdApi.Resources.IsJohnDeereProcessingUrl(url, cancellationToken))
                {
                    await Task.Delay(5000,cancellationToken);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure other than cancellation, in either the check or the delay, is turned
                // into a user-facing message that includes the original text.
                throw new MessageBoxException(_("There was a problem to request data.") + Environment.NewLine +
                                              _("Please check John Deere web site and try again.") + Environment.NewLine +
                                              _("Details: ") + ex.Message);
            }

            // Asks the API for the actual download address of the prepared file; the GET below
            // uses that address, not the original link.
            var reqUrlTask = await jdApi.Resources.GetAsyncFileUrl(url,cancellationToken);
            var tmpFolder = "";

            try
            {
                tmpFolder = GlobalProperties.ShapefileFromJdocTempFolder;
                var zipSubFolder = "doc";


                using (var http = new HttpClient())
                {
                    // Large exports can take minutes. When this timeout expires, HttpClient throws
                    // an OperationCanceledException that is handled in the catch below.
                    http.Timeout = TimeSpan.FromMinutes(10);
                    progressChanged.Report(0, _("Downloading from John Deere"));
                    var response = await http.GetAsync(new Uri(reqUrlTask), cancellationToken);
                    response.EnsureSuccessStatusCode();
                    // A missing or zero Content-Length aborts the download, even when the body
                    // could still be streamed.
                    if (response.Content.Headers.ContentLength == null || response.Content.Headers.ContentLength == 0)
                        throw new NotImplementedException(_("We couldn't read any data from selected content. Please check validation of this in John Deere web site and try again."));

                    // Removes what an earlier import left in the folder, so the files read later
                    // belong only to this download.
                    Directory.Delete(tmpFolder,true);
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var zip = Ionic.Zip.ZipFile.Read(stream))
                    {
                        progressChanged.Report(0, _("Extracting"));
                        var baseFolder = Path.GetFullPath(tmpFolder);
                        var basePrefix = baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString())
                            ? baseFolder
                            : baseFolder + Path.DirectorySeparatorChar;
                        // Every entry must resolve inside the extraction folder before anything is
                        // written. For example, with base C:\Temp\Jd, an entry "..\x.shp" resolves
                        // to C:\Temp\x.shp, does not start with "C:\Temp\Jd\", and stops the
                        // extraction. The second condition still lets an entry that resolves to
                        // the base folder itself pass.
                        foreach (var entry in zip.Entries)
                        {
                            var target = Path.GetFullPath(Path.Combine(baseFolder, entry.FileName));
                            if (!target.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase) &&
                                !string.Equals(target.TrimEnd(Path.DirectorySeparatorChar), baseFolder.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("Zip entry path is outside the extraction folder: " + entry.FileName);
                        }
                        zip.ExtractAll(tmpFolder);
                    }
                }

                // The files are expected in the "doc" subfolder of the extracted archive.
                return await ProcessFolder(Path.Combine(tmpFolder, zipSubFolder),progressChanged,cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // If the token was not cancelled, the cancellation came from the HttpClient
                // timeout and is reported as a timeout. A cancel by the user is rethrown
                // unchanged.
                if (!cancellationToken.IsCancellationRequested)
                {
                    throw new MessageBoxException(_("Timed out when downloading data from John Deere. Check your internet connection"));
                }

                throw;
            }
        }

        internal async Task<ImportResults> ProcessFolder(string folder, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default )
        {
            try
            {
                var tmpFolderInfo = new DirectoryInfo(folder);
                // Only the top level of the folder is listed; files in subfolders are not read.
                var fileInfos = tmpFolderInfo.GetFiles("*");
                var shapefilesInLL = new List<ImportResults>();

                var metadatas = new List<DataAttribute>();

                progressChanged.Report(0, _("Reading shapefiles"));
                // Sums the size of all files, not just .shp. The limit is 1024^3 bytes, so
                // 1,610,612,736 bytes is shown as 1.5GB, and choosing No returns an empty result.
                var size = fileInfos.Sum(f => f.Length);
                //If the files are bigger than 1GB, we ask the user confirmation
                if (size >= 1024 * 1024 * 1024 &&
                    MessageBoxHelper.Show(
                        _("Downloaded shapefile size is {0}GB", Math.Round(size / 1024.0 / 1024 / 1024, 2)) + Environment.NewLine + _("It will take long time to read. Do you want to keep going?"), _("Alert"),
                        MessageBoxButton.YesNo) != MessageBoxResult.Yes) return new ImportResults();

                foreach (var file in fileInfos)
                {
                    // Extensions are lower-cased, so ".SHP" also matches. Files with other
                    // extensions are skipped in this loop.
                    switch (file.Extension.ToLowerInvariant())
                    {
                        case ".shp":
                            shapefilesInLL.Add(Shapefile_Import_EGIS.ImportShapefileAsLL(file.FullName, progressChanged, cancellationToken));
                            break;
                        case ".json":
                            var contents = await FileHelpers.ReadAllTextAsync(file.FullName);
                            // A .json file adds attributes only when its name contains the
                            // metadata suffix checked in getShapefileMetadata.
                            metadatas.AddRange(getShapefileMetadata(file.FullName, contents));
                            break;
                    }
                }
                
                var elevationFts = metadatas.Where(m => m.Name == "Elevation");
                // Feet are assumed only when at least one Elevation attribute exists and every one
                // says "ft". Units "ft" and "m" together, or no Elevation attribute at all, leave
                // the values in meters.
                var useFeet = elevationFts.Any() && elevationFts.All(m => m.Unit == "ft");
                Telemetry.Verbose("JD-Shapefile import seen elevation units",("Units", string.Join(",",elevationFts.Select(e=>e.Unit).Distinct().OrderBy(o=>o))));
              
                var finalVals = ImportHelpers.Flatten(shapefilesInLL);
                if(useFeet)
                {
                    //Convert feet to meters if that's what the metadata says
                    foreach (var p in finalVals.PointLayers.OrEmptyIfNull().SelectMany(p=>p.Points.SelectMany(pp=>pp)).Concat(finalVals.Markers.OrEmptyIfNull().Select(p=>p.Position)))
                    {
                        if (p.HasZ)
                        {
                            p.Z = Units.FeetToMeters(p.Z);
                        }

                    }

                    
                    foreach (var raster in finalVals.Rasters.OrEmptyIfNull())
                    {
                        // Raster cells are scaled into a new grid, with the raster's NullValue
                        // passed so that no-data cells can be told apart.
                        raster.Raster.Grid = MapLib.GridHelpers.MultiplyGridByValueToNewGrid(raster.Raster.Grid, raster.Raster.NullValue, Units.FEET_TO_METERS_MULTIPLIER);
                    }
                }

                return finalVals;
            }
            catch (Exception ex)
            {
                // Every error in reading, including a thrown MessageBoxException, is wrapped in
                // one shape-file error message.
                throw new MessageBoxException(_("Unable to read data from shape file.") + Environment.NewLine +
                                              _("Try again or download data manually from John Deere Operations Center.") + Environment.NewLine +
                                              _("Details: ") + ex.Message, _("Shape file error."));
            }
        }

        private static List<DataAttribute> getShapefileMetadata(string fileName, string contents)
        {
            var dataAttributes = new List<DataAttribute>();
            // Files without the metadata suffix yield an empty list.
            if (fileName.IndexOf("-Deere-Metadata.json") < 0) return dataAttributes;

            var json = JsonConvert.DeserializeObject<ShapeFileDescriptor>(contents);
            foreach (DataAttribute attribute in json.DataAttributes) dataAttributes.Add(attribute);

            return dataAttributes;
        }


        public static ObservableCollection<JdFieldOperation> getTasksOfSelectedField(JdApiCalls jdApi, JdFieldItem fieldItem)
        {
            // Passed to GetList as its second argument.
            var doAsync = true;
            if (fieldItem == null) throw new ArgumentNullException("MyJdTaskData");

            var linkToUse = fieldItem.Links.Where(l => l.Rel == "fieldOperation").FirstOrDefault();

            if (linkToUse == null)
            {
                // When the field has no operations link, a single placeholder named "No Data" is
                // returned instead of an empty list.
                return new ObservableCollection<JdFieldOperation> { new JdFieldOperation { Name = "No Data"} };
            }

            var opList = jdApi.Resources.GetList<JdFieldOperation>(linkToUse.Uri, doAsync);

            var taskList = new ObservableCollection<JdFieldOperation>();
            // Newest start date comes first. Operations without Links are dropped, because
            // ImportInternal reads Links from each selected operation.
            foreach (var task in opList.OrderByDescending(o => o.startDate))
            {
                //filter here
                if (task.Links != null)
                    taskList.Add(task);
            }
            return taskList;
        }

        public static ObservableCollection<LayerImageItem> getLayerImagesOfSelectedField(JdApiCalls jdApi, JdFieldItem fieldItem)
        {
            if (fieldItem == null) throw new ArgumentNullException("MyJdTaskData");

            var selfLink = fieldItem.Links.Where(l => l.Rel == "self").FirstOrDefault();
            // Unlike getTasksOfSelectedField, a missing self link returns null instead of a
            // placeholder list.
            if (selfLink == null)
                return null;

            var list = jdApi.Resources.ListLayerImages(selfLink.Uri, LayerImageType.All);

            var itemList = new ObservableCollection<LayerImageItem>();
            // Newest date comes first, and only images that have Links are kept.
            foreach (var item in list.OrderByDescending(o => o.date))
            {
                if (item.Links != null)
                    itemList.Add(item);
            }
            return itemList;
        }

        public JdApiCalls JDApi
        {
            get => jdApi;
            set
            {
                // Notifies only when Equals reports a different value, so setting the same value
                // again raises no event.
                if (Equals(jdApi, value)) return;
                jdApi = value;
                OnPropertyChanged("JDApi");
            }
        }

        public IEnumerable<JdFieldOperation> JdFieldOperations
        {
            get => taskList;
            set
            {
                if (Equals(JdFieldOperations, value)) return;
                taskList = value;
                OnPropertyChanged("JdFieldOperations");
            }
        }

        /// <summary>
        /// Hides any PropertyChanged inherited from ImportBase. Handlers attached through an
        /// ImportBase reference subscribe to the base event and are not called by OnPropertyChanged
        /// here.
        /// </summary>
        public new event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
