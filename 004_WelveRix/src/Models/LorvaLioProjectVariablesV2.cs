/*
 * Holds a project's survey points, drains, boundaries, guidance settings, regions and a history of
 * surface rasters, and reads and writes them as project files. Load checks the file's
 * document-info section, decodes and deserializes its custom XML, upgrades older formats, reads
 * each raster layer into a new history step, forces the layers onto one UTM zone, and then calls
 * CompleteGridLayersIfPossible to derive missing layers before cleaning up linework and labels.
 * AddRasters sends new rasters through the same completion step. Save writes through the base
 * class and then updates the autosave and change flags in Temp. The handler that the constructor
 * attaches to PropertyChanging sets Temp.HasChanged for a fixed set of properties, and SetUtmZone
 * and SyncGPSConfig write into the shared GPSManager configuration.
 */
using CommonLib;
using CommonLib.HelperCode;
using WelveRix.Helpers;
using WelveRix.Views.Windows.MapperBlades;
using ImportExportLib.TCISaveFormat;
using MapLib;
using NGettext.Wpf;
using VelroRa.HelperCode;
using VelroRa.HelperCode.FileComponents;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;
using Point = System.Windows.Point;
using Telemetry = CommonLib.Telemetry;

namespace WelveRix.Models
{
    /// <summary>
    /// The XmlRoot name is what Load's text replacement aims at: the old class name is rewritten to
    /// this V2 name before the XML is deserialized into this class.
    /// </summary>
    [Serializable]
    [XmlRoot("LorvaLioProjectVariablesV2")]
    public class LorvaLioProjectVariablesV2 : LorvaLioProjectVariablesV2_JustWhatsSerialised
    {
        /// <summary>
        /// This property has a public getter and setter and no XmlIgnore, so it is still
        /// serialized. CompleteGridLayersIfPossible takes its neutral cut/fill range from the
        /// application settings instead.
        /// </summary>
        [Obsolete("Moved to settings")]
        public double ZeroCutFillRange { get; set; } = 0.02;
        /// <summary>
        /// This is the initial value of the backing field for SurfacingSearchDistanceDrains, so
        /// every new or deserialized project starts with a drain search distance of 5.
        /// </summary>
        public static readonly double DEFAULT_SURFACING_SEARCH_DISTANCE_DRAINS = 5;

        /// <summary>
        /// Save only shows the drive-missing autosave alert while this count is 0 and then
        /// increments it. The alert therefore appears once per project instance, however many
        /// autosaves fail afterwards.
        /// </summary>
        private int _usbRemoveAlertCountForAutoSave = 0;

        [XmlIgnore]
        public static bool SuppressHasChangedFlag { get; set; } = false;

        /// <summary>
        /// The order of these steps matters. Cached values are restored first. Then the
        /// field-initialised Temp is replaced by one bound to this project. clearAll then resets
        /// the collections and Temp.HasChanged. triggerHasChanged is attached only after that, so
        /// none of the resets mark the project as changed. The regions-changed event fires last,
        /// after PolyRegions has been set up.
        /// </summary>
        public LorvaLioProjectVariablesV2()
        {
            CacheUtil.RestoreFromCache(this);

            _temp = new TempProjectVariables(this);

            clearAll();

            PropertyChanging += triggerHasChanged;
            Singleton.CommunicationsHub.FireRegionsChangedEvent(this);
        }


        /// <summary>
        /// Chaining to this() means the cache restore, the Temp setup and the change handler are
        /// all in place before the version is assigned.
        /// </summary>
        public LorvaLioProjectVariablesV2(string versionNumber)
            : this()
        {
            VersionNumber = versionNumber;
        }

        public LorvaLioProjectVariablesV2(LorvaLioProjectVariables oldFormat)
            : this()
        {
            // CopyFrom runs after the base constructor, so the copied values replace the defaults
            // that clearAll set.
            CopyFrom(oldFormat);
        }


        /// <summary>
        /// This is a lighter load path than Load. It deserializes through the base class with no
        /// document-info check, no format check and no per-layer raster reading, and it only
        /// catches MessageBoxException: that error is shown and null is returned, while any other
        /// exception reaches the caller. The AutoDrains tree callbacks run both before and after
        /// grid completion.
        /// </summary>
        public static LorvaLioProjectVariablesV2 Load2(string filename, LorvaLioSettings applicationSettings)
        {
            try
            {
                LorvaLioProjectVariablesV2 variables = LorvaLioProjectVariablesV2_JustWhatsSerialised.Load<LorvaLioProjectVariablesV2>(filename);

                if (variables.AutoDrains.Tree != null)
                {
                    // XmlSerializer does not invoke deserialization callbacks. These calls are
                    // made by hand, on the tree root and then on each leaf from GetLeafNodes.
                    variables.AutoDrains.Tree?.OnDeserialization(new StreamingContext());

                    foreach (var node in variables.AutoDrains.Tree.GetLeafNodes())
                    {
                        node.OnDeserialization(new StreamingContext());
                    }
                }

                // Missing layers are derived here, before the step check below. For example, a
                // file that holds only a Current raster gets a cloned Prev layer, so the check
                // that follows sends the wizard to WarpToLayout.
                variables.CompleteGridLayersIfPossible(applicationSettings.EnableAsApplied, applicationSettings.EnablePassCount);

                // Switch the step if we are loading a project with a prev or cut fill raster
                if (variables.CurrentRaster(SurfaceLayerTypesV2.Prev) != null || variables.CurrentRaster(SurfaceLayerTypesV2.CutFillNoFilter) != null)
                {
                    variables.Temp.CurrentWizardStep = LorvaLioWizardSteps.WarpToLayout;
                }

                // Temp is not serialized, so the project filename has to be set from the path that
                // was loaded.
                variables.Temp.ProjectFilename = filename;

                if (variables.AutoDrains.Tree != null)
                {
                    variables.AutoDrains.Tree?.OnDeserialization(new StreamingContext());

                    foreach (var node in variables.AutoDrains.Tree.GetLeafNodes())
                    {
                        node.OnDeserialization(new StreamingContext());
                    }
                }

                return variables;
            }
            catch (MessageBoxException mbe)
            {
                MessageBoxHelper.Show(mbe);
            }
            return null;
        }

        /// <summary>
        /// Each early exit shows a non-blocking message and returns null: a missing file, an error
        /// reading the document-info section, or a format name that differs from the expected
        /// string. Layer previews are read from the file before the format check, and the raster
        /// data is read later, layer by layer.
        /// </summary>
        public static LorvaLioProjectVariablesV2 Load(string filename)
        {
            if (!File.Exists(filename))
            {
                MessageBoxHelper.ShowNonblocking(Translation._("Failed loading a project file.") + Environment.NewLine + Translation._("Please check the directory."));
                return null;
            }
            // The settings are taken up front because CompleteGridLayersIfPossible needs their
            // as-applied and pass-count flags further down.
            LorvaLioSettings applicationSettings = AppModel.Instance.ApplicationSettings;
            List<ILayerPreviewInfo> layerList = PctiLayerList.GetAllLayers(filename);
            string errorMessage;
            // The document-info section is read with GZip decompression. Any non-blank
            // errorMessage stops the load before docInfo is used.
            PctiDocumentInfo docInfo = PctiRead.ReadPctiDocumentInfoSection(filename, out errorMessage, PctiCompressionMethods.GZipStream);
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                MessageBoxHelper.ShowNonblocking(errorMessage, Translation._("Problem..."), MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }

            // This is an exact, case-sensitive comparison, so a file that differs only in letter
            // case is rejected.
            if (docInfo.FormatName != "BRIROREN LorvaLio Image")
            {
                MessageBoxHelper.ShowNonblocking(string.Format(Translation._("You can not read a file of type") + " '" + docInfo.FormatName + "' " + Translation._("in this program.")), Translation._("Problem..."), MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }

            string xml;
            // XML without a VersionNumber tag is used as it is. Tagged XML is decoded with
            // Decode_Old when the version is exactly 2.0 and with Decode otherwise; Decode matches
            // the Encode call in the XML property that Save relies on.
            if (!docInfo.CustomXml.Contains("<VersionNumber>"))
            {
                xml = docInfo.CustomXml;
            }
            else
            {
                xml = docInfo.CustomXml.Contains("<VersionNumber>2.0</VersionNumber>")
                    ? Unicode2AsciiEncoding.Decode_Old(docInfo.CustomXml)
                    : Unicode2AsciiEncoding.Decode(docInfo.CustomXml);
            }

            // Every occurrence of the old type name is rewritten, so XML written under the old
            // root element deserializes into this class.
            LorvaLioProjectVariablesV2 projectVariables =
                FileHelpers.DeserializeFromString<LorvaLioProjectVariablesV2>(
                    xml.Replace("LorvaLioProjectVariables", "LorvaLioProjectVariablesV2"));

            // Temp is XmlIgnore, so the deserialized object has a fresh Temp. Its cached values
            // are restored here.
            CacheUtil.RestoreFromCache(projectVariables.Temp);

            if (projectVariables.AutoDrains.Tree != null)
            {
                projectVariables.AutoDrains.Tree?.OnDeserialization(new StreamingContext());

                foreach (var node in projectVariables.AutoDrains.Tree.GetLeafNodes())
                {
                    node.OnDeserialization(new StreamingContext());
                }
            }

            // new elevation grid details
            if (projectVariables.ContoursCreationModel == null)
            {
                // This guarantees a model exists, because later code reads
                // ContoursCreationModel.ReverseNumbering from it, including the callback in the
                // version-conversion branch.
                projectVariables.ContoursCreationModel = new ContoursCreationModel();
            }

            // Some project version convert
            if (null == projectVariables.VersionNumber)
            {
                // The raw, undecoded CustomXml is deserialized as the old type and converted
                // through the copy constructor. The converted instance replaces the one built
                // above, so the Temp restore and tree callbacks above applied only to the
                // discarded object.
                LorvaLioProjectVariables oldVars =
                    FileHelpers.DeserializeFromString<LorvaLioProjectVariables>(docInfo.CustomXml);
                projectVariables = new LorvaLioProjectVariablesV2(oldVars);

                // The callback runs after Load has already returned, and it changes the returned
                // object. Yes splits the contour data by region. No sets PolyRegions to null, and
                // the PolyRegions setter turns that into an empty collection.
                if (projectVariables?.ContourCollection?.GetContoursInfo()?.Lines.Any() == true && projectVariables?.PolyRegions.Any() == true)
                {
                    MessageBoxHelper.ShowNonblockingWithCallback(Translation._("This project contains levees and regions. Do you want to split your levees into each region? If not, you will lose your regions."),
                        Translation._("Split levees by regions"), MessageBoxButton.YesNo, MessageBoxImage.Error, (messageBoxResult) =>
                        {
                            if (messageBoxResult == MessageBoxResult.Yes)
                            {
                                AppModel.UpdateContourData(projectVariables.ContourCollection, projectVariables.PolyRegions, projectVariables.ContoursCreationModel.ReverseNumbering);
                            }
                            else
                            {
                                projectVariables.PolyRegions = null;
                            }
                        });
                }
            }

            // Either convert old wizard step
            if (projectVariables.Temp.CurrentWizardStep == LorvaLioWizardSteps.ImportFieldBoundary)
            {
                // Projects saved at the old import step reopen at the boundary-treatment step.
                projectVariables.Temp.CurrentWizardStep = LorvaLioWizardSteps.TreatFieldBoundary;
            }

            // Or convert old croplayout 
            if (projectVariables.FieldBoundaries != null)
            {
                // Any stored field boundaries are dropped. The setter also clears Temp.BoundingBox
                // if ElevationList is empty.
                projectVariables.FieldBoundaries = null;
            }

            // Zones are collected as zone plus hemisphere strings, starting with the project's own
            // zone. For example, a project in 14N with one layer in 15N gives a set of two
            // entries, which triggers the multiple-zone warning below.
            HashSet<string> utmZones = new HashSet<string>();
            // Selected [Zone][NS]
            utmZones.Add($"{projectVariables.UtmZone}{projectVariables.UtmNS}");
            #region Layers processing

            // Read the layers stored in the pcti file
            if (layerList != null && layerList.Any())
            {
                // All layers read from the file go into a new history step that is pushed here. A
                // transaction is opened on it so the additions commit together.
                var rasters = new ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast>();
                rasters.BeginTransaction();
                projectVariables.SurfaceRasterStoresHistory.Push(rasters);

                string reason = null;
                foreach (PctiLayerPreviewInfo pctiLayerPreviewInfo in layerList)
                {
                    // A layer that reports a reason is announced and skipped, and loading goes on
                    // with the next layer.
                    RasterStoreFast rasterStore = PctiRead.GetRasterStoreFromPcti(filename, pctiLayerPreviewInfo.LayerIndex, pctiLayerPreviewInfo.CompressionMethod, out reason);

                    if (!string.IsNullOrWhiteSpace(reason))
                    {
                        MessageBoxHelper.ShowNonblocking($"{Translation._("Error reading")} {pctiLayerPreviewInfo.LayerName}: {reason}", "",
                            MessageBoxButton.OK, MessageBoxImage.None);
                        continue;
                    }

                    try
                    {
                        // The layer name is matched to a layer type with a case-insensitive search
                        // of TCI.LayerNames. First() throws when nothing matches, and the
                        // empty-value check throws too. Both cases land in the catch below, which
                        // skips the layer with an unrecognized-type message.
                        var pair = TCI.LayerNames.Where(v =>
                            v.Value.Equals(pctiLayerPreviewInfo.LayerName, StringComparison.InvariantCultureIgnoreCase)).First();
                        if (string.IsNullOrEmpty(pair.Value))
                        {
                            throw new Exception(Translation._(
                                "One of the layers in the project was invalid and we weren't able to continue. Please contact support."));
                        }

                        // If two file layers map to the same type, the later one replaces the
                        // earlier one in the step.
                        projectVariables.SurfaceRasterStoresHistory.Current[pair.Key] = rasterStore;
                        utmZones.Add($"{rasterStore.UTMZone}{rasterStore.UTMNS}");
                    }
                    catch(Exception e1)
                    {
                        Telemetry.TrackException(e1, false);
                        MessageBoxHelper.ShowNonblocking(Translation._("The project contained an unrecognized layer type") + "? : " +
                        pctiLayerPreviewInfo.LayerName, "", MessageBoxButton.OK, MessageBoxImage.None);
                    }
                }
                // The transaction is closed on the current step even when every layer was skipped.
                projectVariables.SurfaceRasterStoresHistory.Current.EndTransaction();
            }
            #endregion

            // Low accuracy elevation warning
            if (projectVariables.HasLowAccuracyElevations)
            {
                MessageBoxHelper.ShowNonblocking(Translation._("This project contains low accuracy elevation data.") + " " +
                                Translation._("Only use this low accuracy data for analysis. Do not use it for design or implementation. In short, do not trust this elevation data."),
                                Translation._("Caution"), MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Multiple UTM Zones
            if (utmZones.Count > 1)
            {
                Telemetry.Warn("Multiple UTM Zones detected in this TCI", ("Zones", string.Join(", ", utmZones)));
                MessageBoxHelper.ShowNonblocking(Translation._("Multiple UTM Zones detected in this TCI file.") + Environment.NewLine +
                    Translation._("Setting all zones to {0}{1}. ", projectVariables.UtmZone, projectVariables.UtmNS) +
                    Translation._("If this is a problem, please send your file to SOLRORA."));
                // Only the zone and hemisphere fields of each layer are overwritten with the
                // project's values. For example, a 15N layer in a 14N project ends up labelled
                // 14N.
                foreach (var layer in projectVariables.SurfaceRasterStoresHistory.Current)
                {
                    layer.Value.UTMZone = projectVariables.UtmZone;
                    layer.Value.UTMNS = projectVariables.UtmNS;
                }
            }

            // Completion runs again here, after the layers are in place. It may add Current, Prev,
            // AsApplied or pass-filter layers, or recompute cut/fill.
            projectVariables.CompleteGridLayersIfPossible(applicationSettings.EnableAsApplied, applicationSettings.EnablePassCount);

            // If there is a prev or cut fill raster, show the "Layout" step
            if (projectVariables.CurrentRaster(SurfaceLayerTypesV2.Prev) != null || projectVariables.CurrentRaster(SurfaceLayerTypesV2.CutFillNoFilter) != null)
            {
                // A project with a Prev or cut/fill layer opens at the layout step. After
                // completion, a project that has a Current raster also has a Prev raster.
                projectVariables.Temp.CurrentWizardStep = LorvaLioWizardSteps.WarpToLayout;
            }

            #region Rezero null input
            if (projectVariables.ElevationList != null && !projectVariables.ElevationList.Any())
            {
                // Assigning null takes the setter's null branch, which puts a new empty collection
                // in place. The setter's empty-list branch, which resets Temp's elevation range
                // and bounding box, is not taken.
                projectVariables.ElevationList = null;
            }
            #endregion

            #region Reducer freeHand
            if (projectVariables.Linework != null)
            {
                // This is the Douglas-Peucker tolerance, in the path's own coordinate units.
                // Points closer than 0.40 to the simplified line are removed.
                double epsilon = 0.40;
                for (int i = 0; i < projectVariables.Linework.Count; i++)
                {
                    var curlyline = projectVariables.Linework[i];
                    // Paths with three points or fewer are left as they are.
                    if (curlyline.Path.Count > 3)
                    {
                        List<Point> p2all = curlyline.Path.To2dPoints().ToList();
                        p2all = LineSimplifier.DouglasPeuckerReductionMaybeRing(p2all, epsilon);
                        // The simplified path is rebuilt from 2D points with the two-argument
                        // constructor, so Z values are not carried into it.
                        projectVariables.Linework[i].Path = p2all.Select(p => new XYZPoint<double>(p.X, p.Y)).ToList();
                    }
                }
            }
            #endregion

            #region AOK labels
            // Remove double legends
            if (projectVariables?.PointLabels != null && projectVariables.PointLabels.Count > 1)
            {
                HashSet<string> tmpHelp = new HashSet<string>();
                var currLabels = new List<PointLabel>();
                foreach (var test in projectVariables.PointLabels)
                {
                    if (!tmpHelp.Contains(test.Label + ">>" + test.Position.ToString()))
                    {
                        tmpHelp.Add(test.Label + ">>" + test.Position.ToString());
                        currLabels.Add(test);
                    }
                }
                projectVariables.PointLabels = new ObservableCollection<PointLabel>(currLabels);
            }
            #endregion

            // Handle legacy restore files
            if (filename.EndsWith(".backup", StringComparison.InvariantCultureIgnoreCase))
            {
                // For example, "field.tci.backup" becomes "field.tci", so later saves go to the
                // real project file rather than the backup.
                filename = filename.Substring(0, filename.Length - ".backup".Length);
            }

            projectVariables.Temp.ProjectFilename = filename;
            // The version read from the file is kept in VersionNumberWhenLoaded, and the current
            // version is stamped on so the next save writes it.
            projectVariables.VersionNumberWhenLoaded = projectVariables.VersionNumber;
            projectVariables.VersionNumber = LorvaLioProjectVariablesV2_JustWhatsSerialised.CurrentVersionNumber;

            return projectVariables;
        }

        /// <summary>
        /// 1) Adds rasters to current undo step level of SurfaceRasterStoresHistory
        /// 2) Completes missing terminal curves
        /// </summary>
        /// <param name="rasters"></param>
        public void AddRasters(LorvaLioSettings settings = null, params RasterStoreFast[] rasters)
        {
            // Null or empty input returns before any transaction is opened, so the history is left
            // untouched.
            if (rasters == null || !rasters.Any()) { return; }
            SurfaceRasterStoresHistory.BeginTransaction();
            // An empty step is added when the history has none, so the rasters always have a
            // current step to go into.
            if (SurfaceRasterStoresHistory.Current == null)
            {
                SurfaceRasterStoresHistory.AddEmpty();
            }

            var history = SurfaceRasterStoresHistory.Current;
            if (history == null)
            {
                throw new NullReferenceException($"{nameof(SurfaceRasterStoresHistory)}.{SurfaceRasterStoresHistory.Current}");
            }

            // Null entries are dropped here, after the history setup, so an array that holds only
            // nulls still opens the transaction and may add an empty step.
            rasters = rasters.Where(r => r != null).ToArray();
            #region UTM fix
            // Only the incoming rasters are compared with each other, and only by zone number. For
            // example, rasters in zones 14 and 15 are both rewritten to the project's zone and
            // hemisphere. A single raster in another zone is left for CompleteGridLayersIfPossible
            // to relabel.
            if (rasters.Select(r => r.UTMZone).Distinct().Count() > 1)
            {
                Telemetry.Warn("Multiple UTM Zones detected", ("Zones", string.Join(", ", rasters.Select(r => r.UTMZone).Distinct())));
                MessageBoxHelper.ShowNonblocking(Translation._("Multiple UTM Zones detected.") + Environment.NewLine +
                                                 Translation._("Setting all zones to {0}{1}. ", UtmZone, UtmNS) +
                                                 Translation._("If this is a problem, please send your file to SOLRORA.")
                    );
                foreach (var r in rasters)
                {
                    r.UTMZone = UtmZone;
                    r.UTMNS = UtmNS;
                }
            }
            #endregion

            settings = settings ?? AppModel.Instance.ApplicationSettings;
            foreach (var rasterStore in rasters)
            {
                // A raster with no layer type throws InvalidDataException. Rasters added earlier
                // in this loop stay in the step.
                if (rasterStore.LayerType == SurfaceLayerTypesV2.None)
                {
                    throw new InvalidDataException(
                        Translation._("It seems the raster {0} wasn't correctly formatted. Skipping it", rasterStore.RasterName));
                }
                // A type that is already present in the current step also throws, so this method
                // never overwrites an existing layer.
                if (history.ContainsKey(rasterStore.LayerType))
                {
                    throw new InvalidDataException(
                        Translation._("Somehow we have two layers of the same type ({0}). Skipping the duplicate.", rasterStore.LayerType));
                }

                // Cell widths are compared exactly. Any raster whose cell width differs from the
                // configured pixel size is resampled in place to that size before it is stored.
                if (rasterStore.CellWidth != settings.SurfacePixelSize)
                {
                    RasterMorphs.ResampleRasterStore(rasterStore, settings.SurfacePixelSize);
                }

                history.Add(rasterStore.LayerType, rasterStore);
            }
            // Completion uses the flags from the settings passed to this call, not necessarily the
            // application's current settings.
            CompleteGridLayersIfPossible(settings.EnableAsApplied, settings.EnablePassCount);
            SurfaceRasterStoresHistory.EndTransaction();
        }

        public void AddRasters(params RasterStoreFast[] rasters)
        {
            // This overload forwards the application settings, so a call with only rasters uses
            // the global pixel size and flags.
            AddRasters(AppModel.Instance.ApplicationSettings, rasters);
        }

        /// <summary>
        /// Complete missing terminal curves and prefill (not calc) of CutFillStatistics
        /// </summary>
        public void CompleteGridLayersIfPossible(bool isAsAppliedEnabled, bool isPathCountEnabled)
        {
            // Only the current history step is examined. With no step, or an empty one, nothing is
            // derived, recalculated or relabelled.
            ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast> rasters = SurfaceRasterStoresHistory.Current;
            if (rasters == null || !rasters.Any())
            {
                return;
            }

            // The additions, recolouring and relabelling below are committed together by
            // EndTransaction at the end.
            rasters.BeginTransaction();

            // The flags are read once. Those for Current, Prev and AsApplied are updated as layers
            // are derived so later checks see them, but the cut/fill and as-applied stats flags
            // are not.
            var containsPrev = rasters.ContainsKey(SurfaceLayerTypesV2.Prev);
            var containsCurr = rasters.ContainsKey(SurfaceLayerTypesV2.Current);
            var containsCutFill = rasters.ContainsKey(SurfaceLayerTypesV2.CutFillNoFilter);
            var containsAsApplied = rasters.ContainsKey(SurfaceLayerTypesV2.AsApplied);
            var containsAsAppliedStats = rasters.ContainsKey(SurfaceLayerTypesV2.CutFillNoFilterAsApplied);

            // A missing Current is cloned from Prev, renamed, and combined with the cut/fill layer
            // when there is one. This block needs Prev to be present and the next block needs it
            // absent, so at most one of the two runs in a call.
            if (!containsCurr && containsPrev)
            {
                rasters[SurfaceLayerTypesV2.Current] = rasters[SurfaceLayerTypesV2.Prev].Clone();
                rasters[SurfaceLayerTypesV2.Current].RasterName = TCI.LayerNames[SurfaceLayerTypesV2.Current];
                containsCurr = true;
                if (rasters.ContainsKey(SurfaceLayerTypesV2.CutFillNoFilter))
                {
                    RasterMorphs.AddOrSubtractRasterStores(rasters[SurfaceLayerTypesV2.Current], rasters[SurfaceLayerTypesV2.CutFillNoFilter], true);
                }
            }

            // A missing Prev is cloned from Current and then combined with cut/fill using the
            // opposite flags, so the two surfaces stay related through the cut/fill layer.
            if (!containsPrev && containsCurr)
            {
                RasterStoreFast prevCloned = rasters[SurfaceLayerTypesV2.Current].Clone();
                prevCloned.RasterName = TCI.LayerNames[SurfaceLayerTypesV2.Prev];
                rasters[SurfaceLayerTypesV2.Prev] = prevCloned;
                containsPrev = true;
                if (rasters.ContainsKey(SurfaceLayerTypesV2.CutFillNoFilter))
                {
                    RasterMorphs.AddOrSubtractRasterStores(rasters[SurfaceLayerTypesV2.Prev], rasters[SurfaceLayerTypesV2.CutFillNoFilter], false, true);
                }
            }

            // When as-applied tracking is enabled, the AsApplied layer starts as a copy of
            // Current.
            if ((isAsAppliedEnabled && !containsAsApplied) && containsCurr)
            {
                rasters[SurfaceLayerTypesV2.AsApplied] = rasters[SurfaceLayerTypesV2.Current].Clone();
                rasters[SurfaceLayerTypesV2.AsApplied].RasterName = TCI.LayerNames[SurfaceLayerTypesV2.AsApplied];
                containsAsApplied = true;
            }

            if (isPathCountEnabled && !rasters.ContainsKey(SurfaceLayerTypesV2.PassFilter))
            {
                // The pass-filter layer takes its size from whichever raster enumerates first. Its
                // grid is then replaced by one where every cell holds that raster's NullValue.
                var anyRaster = rasters.First().Value;
                RasterStoreFast emptyPassCount = anyRaster.Clone();
                var newGrid = MapLib.GridHelpers.InitializeGridWithValue(emptyPassCount.ColumnCount,
                    emptyPassCount.RowCount, emptyPassCount.NullValue);

                rasters[SurfaceLayerTypesV2.PassFilter] = emptyPassCount;
                emptyPassCount.RasterName = TCI.LayerNames[SurfaceLayerTypesV2.PassFilter];
                emptyPassCount.Grid = newGrid;
            }

            // Cut/fill is recalculated when both surfaces exist and either the cut/fill layer is
            // missing, or AsApplied exists with tracking enabled but has no stats layer. For
            // example, a file with only Prev and Current goes into this branch.
            if (containsCurr && containsPrev &&
                (!containsCutFill || (!containsAsAppliedStats && containsAsApplied && isAsAppliedEnabled)))
            {
                // Push out cutfill layers
                CutFill.Calculate(AppModel.Instance, this);
            }
            else
            {
                // Otherwise the existing cut/fill layers are only recoloured, using the scheme and
                // neutral range from the application settings.
                LorvaLioCutFillColorSchemesV2 selectedColorScheme = AppModel.Instance.ApplicationSettings.CutFillColorSchemeV2;
                double neutralRange = AppModel.Instance.ApplicationSettings.ZeroCutFillRange;

                if (containsCutFill)
                {
                    RasterMorphs.SetContinuousColorTable(rasters[SurfaceLayerTypesV2.CutFillNoFilter], selectedColorScheme, neutralRange);

                    // Only the getter's effect is wanted, which fills the cut/fill statistics; the
                    // value itself is discarded.
                    var unused = Temp.CutFillStats;
                }

                if (containsAsAppliedStats && isAsAppliedEnabled)
                {
                    RasterMorphs.SetContinuousColorTable(rasters[SurfaceLayerTypesV2.CutFillNoFilterAsApplied], selectedColorScheme, neutralRange);

                    var unused = Temp.CutFillAsAppliedStats;
                }
            }


            // make sure to set load the layertype
            foreach (var rcp in rasters)
            {
                var raster = rcp.Value;
                // Each raster's LayerType is set from its dictionary key, so it matches the slot
                // that holds it.
                raster.LayerType = rcp.Key;

                // If the project's zone is not a valid UTM zone, the project takes the zone of the
                // first raster it meets. Every raster is then stamped with the project's zone, so
                // one invalid project zone ends with all layers sharing the first raster's zone.
                if (!CoordsConvert.IsUtmZone(UtmZone))
                {
                    UtmNS = raster.UTMNS;
                    UtmZone = raster.UTMZone;
                }
                raster.UTMNS = UtmNS;
                raster.UTMZone = UtmZone;
            }

            // Commit rasters
            rasters.EndTransaction();
        }
        #region Saving
        /// <summary>
        /// Serialize the record to string in Ascii
        /// </summary>
        public override string XML
        {
            get
            {
                // The serialized XML is passed through Unicode2AsciiEncoding.Encode. Load undoes
                // this with Decode when a VersionNumber tag is present and is not 2.0.
                return Unicode2AsciiEncoding.Encode(FileHelpers.SerializeToString(this,false));
            }
        }

        public bool Save(string fileName, bool isAutosave = false, string growerName = null, string farmName = null, string fieldName = null)
        {
            // try setting the telemetry location so that we can more easily debug issues
            trySetTelemetryLocation();

            // The local copies are captured so the UI-thread lambda and the blocks below refer to
            // the same objects.
            var app = AppModel.Instance;
            var project = this;
            // Without save permission the method returns false. Only a manual save shows the demo
            // message; autosave fails silently.
            if (app.Permissions.CanSave != Permission.Enabled)
            {
                if (!isAutosave)
                {
                    MessageBoxHelper.ShowNonblocking(Translation._("You can't save data in demo version."));

                }
                return false;
            }

            if (!isAutosave)
            {
                // The "Saved" entry is added to the activity log through the UI dispatcher, before
                // the overwrite prompt and the write itself.
                DispatcherHelper.RunOnUI(() =>
                {
                    project.ActivityLog.Add(new LogActivity
                    {
                        Title = "Saved",
                        Settings = "Filename:" + fileName,
                    });
                });

                // The overwrite prompt appears only when the file exists and is not the project's
                // own file, so re-saving the open project never asks. It uses the blocking Show
                // because the answer decides whether to continue.
                if (File.Exists(fileName) && project.Temp.ProjectFilename != fileName)
                {
                    var result =
                        MessageBoxHelper.Show(
                            Translation._(
                                "You are going to overwrite an existing project, are you sure you wish to continue?"),
                            Translation._("Overwriting file"), MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result != MessageBoxResult.Yes)
                    {
                        return false;
                    }
                }

                // The implement profile active at this manual save is stored with the project and
                // serialized as SelectedImplementProfile.
                project.ImplementProfileActiveWhenProjectSaved = app.ApplicationSettings.Implement;
            }

            var saveStyle = app.ApplicationSettings.CutFillColorSchemeV2;
            try
            {
                // The base class writes the file, with a description made of the application name
                // and version plus the grower, farm and field names and the colour scheme.
                base.Save(fileName,
                    "Created using " + GlobalProperties.ApplicationName.Description() + " V2-" + AppModel.AppVersion,
                    growerName, farmName, fieldName, saveStyle);

                // deleting the autosave after a successful save
                if (Temp.ProjectFilenameAutoSave != fileName && File.Exists(Temp.ProjectFilenameAutoSave))
                {
                    File.Delete(Temp.ProjectFilenameAutoSave);
                }

                // An autosave clears only the temp-save flag and records every open project's
                // filename in AutosaveState. A manual save clears HasChanged, clears
                // AutosaveState, remembers the directory, adopts the new filename and adds it to
                // the saved-file lists once.
                if (isAutosave)
                {
                    project.Temp.HasChangedSinceLastTempSave = false;
                    app.AutosaveState.ProjectFilenames = AppModel.ProjectVariablesList.Select(p => p.Temp.ProjectFilename);
                }
                else
                {
                    project.Temp.HasChanged = false;
                    app.AutosaveState.Clear();
                    app.LastSeenProjectDirectory = Path.GetDirectoryName(fileName);
                    project.Temp.ProjectFilename = fileName;
                    if (!project.Temp.ProjectFiles.SavedFileNames.Contains(fileName))
                    {
                        project.Temp.ProjectFiles.SavedFileNames.Add(fileName);
                        project.Temp.ProjectFiles.ProjectFileNames.Add(new FileInfo(fileName));
                    }
                }
            }
            catch (DriveNotFoundException)
            {
                // This is the root of the target path, for example the drive letter, and it is
                // shown in the message.
                var checkPath = Path.GetPathRoot(Path.GetFullPath(fileName));
                if (!isAutosave)
                {
                    MessageBoxHelper.ShowNonblocking(Translation._("Save failed.") + Environment.NewLine +
                                    Translation._("Can't access") + " [" + checkPath + "]" + Translation._("Drive."));
                }
                else if (_usbRemoveAlertCountForAutoSave == 0)
                {
                    MessageBoxHelper.ShowNonblocking(Translation._("AutoSave failed. Can't access") + " [" + checkPath + "]" +
                                    Translation._("Drive.") + Environment.NewLine + Translation._("Did you remove your USB?") +
                                    Environment.NewLine + Translation._("If you want Autosave, insert your USB again.") +
                                    Environment.NewLine + Translation._("or save the project to the main drive"));
                    _usbRemoveAlertCountForAutoSave++;

                }

                return false;
            }
            catch (Exception e)
            {
                Telemetry.Info("file name: " + fileName);
                // We'll just track more important exceptions
                if (!(e is DirectoryNotFoundException || e is UnauthorizedAccessException || e is IOException))
                {
                    Telemetry.TrackException(e);
                }
                MessageBoxHelper.ShowNonblocking(fileName + Environment.NewLine + Environment.NewLine + e.Message,
                    Translation._("There was a problem saving"), MessageBoxButton.OK);
                return false;
            }

            return true;
        }
        #endregion
        #region SurfaceRasterStores.helper : source copy to datasource
        /// <summary>
        /// If the name starts with '[' and contains ']', the text between them is taken; otherwise
        /// brackets and ellipses become underscores. A trailing ".backup" and then ".tci" are
        /// removed, case-sensitively. A name longer than maxLength keeps its head and tail around
        /// an ellipsis: with maxLength 9, "abcdefghijkl" becomes "abcd…ijkl". maxLength must be at
        /// least 1, or characters2 goes negative.
        /// </summary>
        private static string sampleBitOfName(string fileName, int maxLength)
        {
            string newName;

            // Must start with [ and have a ] after
            int tagClose = fileName.IndexOf('[');
            int tagEnd;

            // Only a '[' at position 0 counts, so "x[a]" falls to the replacement branch and
            // becomes "x_a_".
            if (tagClose == 0)
            {
                tagEnd = fileName.IndexOf(']');
                if (tagEnd > 0)
                {
                    newName = fileName.Substring(tagClose + 1, tagEnd - tagClose - 1);
                }
                else
                {
                    newName = fileName.Replace('[', '_').Replace(']', '_').Replace('…', '_');
                }
            }
            else
            {
                newName = fileName.Replace('[', '_').Replace(']', '_').Replace('…', '_');
            }

            // if the name still ends with backup, remove it
            if (newName.EndsWith(".backup"))
            {
                newName = newName.Substring(0, newName.Length - 7);
            }

            // if the name still ends with tci, remove it
            if (newName.EndsWith(".tci"))
            {
                newName = newName.Substring(0, newName.Length - 4);
            }

            string outputName = newName;
            if (newName.Length > maxLength)
            {
                int characters1 = (maxLength - 1) / 2;
                int characters2 = (maxLength - 1) - characters1;
                outputName = outputName.Substring(0, characters1) + "…" + outputName.Substring(newName.Length - characters2, characters2);
            }
            return outputName;
        }
        #endregion

        /// <summary>
        /// Failure to delete is only recorded as telemetry info and never reaches the caller.
        /// </summary>
        public void DeleteAutosave()
        {
            if (File.Exists(Temp.ProjectFilenameAutoSave))
            {
                // delete the autosave file
                try
                {
                    File.Delete(Temp.ProjectFilenameAutoSave);
                }
                catch
                {
                    Telemetry.Info("Failed to delete autosave : " + Temp.ProjectFilenameAutoSave);
                }
            }
        }
        /// <summary>
        /// This ignores the instance it is called on and returns a new deserialized object. None of
        /// Load's post-processing runs: no tree callbacks, grid completion or version stamping.
        /// </summary>
        public LorvaLioProjectVariablesV2 FromString(string serializedString)
        {
            return FileHelpers.DeserializeFromString<LorvaLioProjectVariablesV2>(serializedString);
        }

        public bool SetUtmZone(Point llPoint, string tooFarErrorText = null)
        {
            // A point counts as latitude/longitude only when X and Y are within ±180 and ±90 and
            // neither is exactly zero. Anything else is taken as already projected, and true is
            // returned with no change.
            bool isLatLon =
                                llPoint.X >= -180 && llPoint.X <= 180 &&
                                llPoint.Y >= -90 && llPoint.Y <= 90 && llPoint.X != 0 && llPoint.Y != 0;
            if (!isLatLon)
            {
                // llPoint is a ProjectedSRS - aka utm
                return true;
            }

            int utmZone = CoordsConvert.GetUtmZone(llPoint);
            // The hemisphere comes from the sign of the latitude, for example Y = -33.9 gives "S".
            string utmNS = Math.Sign(llPoint.Y) == -1 ? "S" : "N";

            return SetUtmZone(utmZone, utmNS, tooFarErrorText);
        }


        public bool SetUtmZone(int utmZone, string utmNS, string tooFarErrorText = null)
        {
            bool isUTMZone = true;
            // No change is needed when the zone, the hemisphere and the GPS configuration zone all
            // match already. The GPS configuration stores only the zone, not the hemisphere.
            if (utmZone == UtmZone && utmNS == UtmNS && utmZone == CommonLib.Comms.GPSManager.Config.UtmZone)
            {
                return isUTMZone;
            }

            // This reads the data of the application's current project, which may not be this
            // instance.
            bool hasDataAlreadyInSystem = AppModel.Instance.ProjectVariables.HasAnyDataInUtmZone;
            // The incoming zone is adopted when the project has no zone (-1), or during survey
            // import when no data exists yet.
            if (UtmZone == -1 || (Temp.CurrentWizardStep == LorvaLioWizardSteps.ImportSurvey && !hasDataAlreadyInSystem))
            {
                UtmZone = utmZone;
                UtmNS = utmNS;
            }
            else if (Math.Min(Math.Abs(UtmZone - utmZone), 60 - Math.Abs(UtmZone - utmZone)) >= 2)
            {
                if (!Temp.hasShownUTMZoneErrorMessage)
                {
                    tooFarErrorText = tooFarErrorText ?? Translation._(
                                          "You are extremely far away from other data points, and this will cause odd things to happen.") + Environment.NewLine +
                                      Translation._("We strongly recommend you start a new project instead.") + Environment.NewLine +
                                      Translation._("(If you were surveying, you should delete the surveyed points too far from others)");

                    Temp.hasShownUTMZoneErrorMessage = true;

                    // run this task non blocking
                    Task.Run(() =>
                    {
                        MessageBoxHelper.ShowNonblocking(tooFarErrorText);
                    });
                }
                isUTMZone = false;
            }
            // On every path past the early return, the GPS configuration takes the project's zone,
            // whether or not it changed.
            CommonLib.Comms.GPSManager.Config.UtmZone = UtmZone;
            return isUTMZone;
        }

        /// <summary>
        /// The project's zone, hemisphere and offsets are copied into the shared GPS configuration.
        /// Sensor use is turned on only for a sensor mode other than None or Standard, during
        /// survey import, under one specific application name. The Z offset is the negated
        /// GPSZeroOffset only in the layout step and 0 otherwise.
        /// </summary>
        public void SyncGPSConfig()
        {
            CommonLib.Comms.GPSManager.Config.UtmNS = UtmNS;
            CommonLib.Comms.GPSManager.Config.UtmZone = UtmZone;
            CommonLib.Comms.GPSManager.Config.XOffset = XOffset;
            CommonLib.Comms.GPSManager.Config.YOffset = YOffset;

            if (SensorLoggingMode != SensorLoggingMode.None && SensorLoggingMode != SensorLoggingMode.Standard && Temp.CurrentWizardStep == LorvaLioWizardSteps.ImportSurvey &&
                Telemetry.ApplicationName == SolroraSoftwareNames.LorvaLioCab)
            {
                CommonLib.Comms.GPSManager.Config.IsUsingSensor = true;
                CommonLib.Comms.GPSManager.Config.SensorMode = SensorLoggingMode;
            }
            else
            {
                CommonLib.Comms.GPSManager.Config.IsUsingSensor = false;
            }

            if (Temp.CurrentWizardStep == LorvaLioWizardSteps.WarpToLayout)
            {
                CommonLib.Comms.GPSManager.Config.ZOffset = -GPSZeroOffset;
            }
            else
            {
                CommonLib.Comms.GPSManager.Config.ZOffset = 0;
            }

            CommonLib.Comms.GPSManager.Config.GPSType = AppModel.Instance.ApplicationSettings.Implement.GPSType;
            CommonLib.Comms.GPSManager.Config.ImplementConfiguration = AppModel.Instance.ApplicationSettings.Implement.ImplementConfiguration;
        }

        /// <summary>
        /// This runs from the constructor before the change handler is attached. Setting
        /// PolyRegions to null goes through its setter, which stores an empty collection and fires
        /// the regions-changed event.
        /// </summary>
        private void clearAll()
        {
            PointLabels = new ObservableCollection<PointLabel>();
            Drains = new ObservableCollection<DrainLine>();
            Boundaries = new ObservableCollection<BoundaryLine>();
            Guides = new ObservableCollection<GuideLine>();
            Linework = new ObservableCollection<LineworkPath>();

            ActivityLog = new ObservableCollection<LogActivity>();

            AutoDrains = new AutoDrains();

            PatternDrains = new PatternDrains();
            ManualDrains = new ManualDrains();

            PolyRegions = null;

            Temp.HasChanged = false;
        }


        #region Has changed helpers

        /// <summary>
        /// ElevationList and Drains are compared by content, so replacing either with a collection
        /// of equal elements does not mark the project changed. The other listed properties fall
        /// through to a reference test, and any property not listed never marks it.
        /// </summary>
        private void triggerHasChanged(string propertyName, object oldVal, object newVal)
        {
            switch (propertyName)
            {
                #region list updates
                case nameof(ElevationList):
                    if (oldVal is ObservableCollection<XYZPoint> el && newVal is ObservableCollection<XYZPoint> el2 &&
                        el2.SequenceEqual(el))
                    {
                        return;
                    }
                    break;

                case nameof(Drains):
                    if (oldVal is ObservableCollection<DrainLine> frl && newVal is ObservableCollection<DrainLine> frl2 &&
                        frl2.SequenceEqual(frl))
                    {
                        return;
                    }
                    break;
                #endregion
                #region list setters
                case nameof(SurfaceRasterStoresHistory):
                case nameof(VerticalNudge):
                case nameof(GPSZeroOffset):
                case nameof(FieldBoundaries):
                case nameof(UtmZone):
                case nameof(UtmNS):
                case nameof(SurfacingDrainExtension):
                case nameof(SurfacingSearchDistanceElevation):
                case nameof(SurfacingSearchDistanceDrains):
                case nameof(CutFillRatio):
                case nameof(ImportVolume):
                case nameof(MaxCutDepth):
                case nameof(PolyRegions):
                case nameof(PointLabels):
                case nameof(ContourCollection):
                case nameof(Linework):
                    break;
                #endregion
                default:
                    return;
            }

            // Using != on two object references compares identity, so boxed numbers with equal
            // values still count as different and set HasChanged.
            if (newVal != oldVal)
            {
                Temp.HasChanged = true;
            }
        }

        /// <summary>
        /// LayerType is set from each key first, so RasterMorphs sees the correct type on every
        /// raster, including when exceptAsApplied is used. The pair is computed over the current
        /// step only.
        /// </summary>
        public (double, double) CalcNetZRange(bool exceptAsApplied = false)
        {
            foreach (var raster in SurfaceRasterStoresHistory.Current)
            {
                raster.Value.LayerType = raster.Key;
            }
            var values = RasterMorphs.CalcNetZRange(SurfaceRasterStoresHistory.Current.Select(r => r.Value), exceptAsApplied);
            return values;
        }


        #endregion

        #region Backing fields
        public override List<List<List<Point>>> FieldBoundaries
        {
            get => _fieldBoundaries;
            set
            {
                // Clearing the boundaries resets Temp.BoundingBox only when the elevation list is
                // also empty, because otherwise the points still define the extent.
                if (value == null || value.Count == 0)
                {
                    if (ElevationList == null || ElevationList.Count() == 0)
                    {
                        //resets the Bounding Box when else are cleared
                        Temp.BoundingBox = Rect.Empty;
                    }
                }
                setValue(ref _fieldBoundaries, value);
            }
        }

        [XmlIgnore]
        public override ObservableCollection<XYZPoint> ElevationList
        {
            // The getter creates an empty collection on first read, so it never returns null.
            get => _elevationList ?? (_elevationList = new ObservableCollection<XYZPoint>());
            set
            {
                // Null is replaced by an empty collection without touching Temp's elevation range.
                // An empty list resets the minimum to MaxValue and the maximum to MinValue, so the
                // next point sets both.
                if (value == null)
                {
                    value = new ObservableCollection<XYZPoint>();
                }
                else if (!value.Any())
                {
                    Temp.ElevationMin = double.MaxValue;
                    Temp.ElevationMax = double.MinValue;
                    if (FieldBoundaries == null || FieldBoundaries.Count == 0)
                    {
                        //resets the Bounding Box when else are cleared                        
                        Temp.BoundingBox = Rect.Empty;
                    }
                }
                // keep only the points that are right for surfacing
                value = value?.Where(p => p.IsRightForSurfacing()).ToObservable();
                // After filtering with IsRightForSurfacing, the stored collection is a new one
                // built from the points that passed, not the collection the caller passed in.
                setValue(ref _elevationList, value);
            }
        }

        public SensorLoggingMode SensorLoggingMode
        {
            get => _loggingType;
            set
            {
                // If there is no permission for sensor logging, force it to none
                if (AppModel.Instance.Permissions.SupportsSensorLogging != Permission.Enabled)
                {
                    value = SensorLoggingMode.None;
                }

                // IsUsingSensor is notified as well because it is derived from this mode, and
                // SyncGPSConfig then pushes the mode to the GPS configuration.
                setValue(ref _loggingType, value, nameof(SensorLoggingMode), nameof(IsUsingSensor));
                SyncGPSConfig();
            }
        }

        /// <summary>
        /// True only for modes other than None, Standard and EICToolbar.
        /// </summary>
        public bool IsUsingSensor => SensorLoggingMode != SensorLoggingMode.None &&
                                     SensorLoggingMode != SensorLoggingMode.Standard &&
                                     SensorLoggingMode != SensorLoggingMode.EICToolbar;

        public override ObservableCollection<XYZPoint> ElevationPointsBeingCollected
        {
            get => _elevationPointsBeingCollected;
            set
            {
                // The old collection is unsubscribed before the replacement, so it no longer
                // raises notifications for this property.
                if (_elevationPointsBeingCollected != null)
                {
                    _elevationPointsBeingCollected.CollectionChanged -= elevationPointsBeingCollected_CollectionChanged;
                }

                setValue(ref _elevationPointsBeingCollected, value);
                // The bounding box is recalculated from the new points right after they are
                // stored.
                Temp.setBoundingBox(ElevationPointsBeingCollected);

                if (_elevationPointsBeingCollected != null)
                {
                    _elevationPointsBeingCollected.CollectionChanged += elevationPointsBeingCollected_CollectionChanged;
                }
            }
        }

        private void elevationPointsBeingCollected_CollectionChanged(object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // A change to the collection's contents is reported as a change of the property
            // itself, so bindings refresh.
            onPropertyChanged(nameof(ElevationPointsBeingCollected));
        }

        [XmlIgnore]
        public bool ElevationPointsBeingCollectedHasChanged
        {
            get
            {
                // The in-progress points are compared with the committed list in order, and null
                // is treated as empty on either side.
                return !(ElevationPointsBeingCollected ?? Enumerable.Empty<XYZPoint>()).SequenceEqual(ElevationList ?? Enumerable.Empty<XYZPoint>());
            }
        }

        /// <summary>
        /// During survey import or append, a non-null in-progress collection is returned itself.
        /// Otherwise the result is built from ElevationList through ToObservable.
        /// </summary>
        [XmlIgnore]
        public ObservableCollection<XYZPoint> CurrentElevationPoints =>
            (Temp.CurrentWizardStep != LorvaLioWizardSteps.ImportSurvey
             && Temp.CurrentWizardStep != LorvaLioWizardSteps.ImportSurveyAppend)
            || ElevationPointsBeingCollected == null
                ? ElevationList.ToObservable()
                : ElevationPointsBeingCollected;

        public double SurfacingSearchDistanceDrains
        {
            get => _surfacingSearchDistanceDrains;
            set
            {
                // Negative values are ignored and the previous value stays; zero is accepted.
                if (value >= 0)
                {
                    setValue(ref _surfacingSearchDistanceDrains, value);
                }
            }
        }

        public override double VerticalNudge
        {
            // There are three nudge slots, chosen by the 1-based SelectedVerticalNudge, so slot 1
            // reads array index 0.
            get => VerticalNudgeValueArray[SelectedVerticalNudge - 1];
            set
            {
                // we just want to log the final nudge, not
                // the nudge after each changed digit so just log
                // the final value after the user stops changing for x seconds
                if (Temp.CurrentWizardStep == LorvaLioWizardSteps.WarpToLayout)
                {
                    //Keep only last value
                    (_nudgeLogActivityTimer ?? (_nudgeLogActivityTimer =
                        new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background,
                            (sender, e2) =>
                            {
                                // The value is read when the tick fires, so the log shows the slot
                                // selected at that time.
                                ActivityLog.Add(new LogActivity()
                                {
                                    Title = Translation._("Set Nudge"),
                                    Settings = Translation._("Value:") +
                                               VerticalNudge.ToString(),
                                });
                                _nudgeLogActivityTimer.Stop();
                            }, Dispatcher.CurrentDispatcher))).Start();
                }

                // set a small value to 0
                // to remove negative values or minor imprecision from , sometimes points
                // could have ended up as -0.000
                value = Math.Round(value, 3, MidpointRounding.AwayFromZero) == 0 ? 0 : value;

                // for logging
                CommonLib.HelperCode.IO.DiagnosticsLogger.Log("EXE Nudged " + value.ToString());

                VerticalNudgeValueArray[SelectedVerticalNudge - 1] = value;
                // The value goes into the array directly instead of through setValue, so this
                // property raises its own notification.
                onPropertyChanged(nameof(VerticalNudge));
            }
        }

        public int SelectedVerticalNudge
        {
            get => _selectedVerticalNudge;
            set
            {
                // Out-of-range values wrap: anything above 3 becomes 1 and anything below 1
                // becomes 3, so 4 gives 1 and 0 gives 3.
                if (value > 3)
                {
                    value = 1;
                }
                else if (value < 1)
                {
                    value = 3;
                }

                // VerticalNudge is notified too, because its getter reads the slot that was just
                // selected.
                setValue(ref _selectedVerticalNudge, value, 
                    nameof(SelectedVerticalNudge), nameof(VerticalNudge));
            }
        }

        public double[] VerticalNudgeValueArray
        {
            get => _verticalNudgeValueArray;
            set
            {
                // A replacement array needs at least three elements, because SelectedVerticalNudge
                // can index up to slot 3.
                setValue(ref _verticalNudgeValueArray, value);
            }
        }

        [XmlElement("SelectedImplementProfile")]
        public ImplementProfile ImplementProfileActiveWhenProjectSaved
        {
            get => _selectedImplementProfile;
            set => setValue(ref _selectedImplementProfile, value);
        }

        public double Gps1OffsetNudge
        {
            get => _gps1OffsetNudge;
            set => setValue(ref _gps1OffsetNudge, value);
        }

        public string GpsOffsetWizardStep
        {
            get => _gpsOffsetWizardStep;
            set => setValue(ref _gpsOffsetWizardStep, value);
        }
        #endregion

        #region Program level helpers

        /// <summary>
        /// True when any committed or in-progress drain, point or boundary collection has items, or
        /// the current step holds a Current, Prev or AsApplied raster. SetUtmZone uses this to
        /// decide whether a new zone may be adopted.
        /// </summary>
        [XmlIgnore]
        public bool HasAnyDataInUtmZone => Drains?.Any() == true || ElevationList?.Any() == true || Boundaries?.Any() == true ||
                                           DrainsBeingCollected?.Any() == true || ElevationPointsBeingCollected?.Any() == true ||
                                           BoundariesBeingCollected?.Any() == true || SurfaceRasterStoresHistory.Current?.ContainsKey(SurfaceLayerTypesV2.Current) == true ||
                                           SurfaceRasterStoresHistory.Current?.ContainsKey(SurfaceLayerTypesV2.Prev) == true ||
                                           SurfaceRasterStoresHistory.Current?.ContainsKey(SurfaceLayerTypesV2.AsApplied) == true;

        /// <summary>
        /// Returns true if #design has been loaded
        /// </summary>
        public bool HasDesignRaster => CurrentRaster(SurfaceLayerTypesV2.Prev) != null;

        public RasterStoreFast CurrentRaster(SurfaceLayerTypesV2 type)
        {
            // Returns null when the history, the current step or the requested layer is missing.
            return SurfaceRasterStoresHistory?.Current?.GetValueIfExist(type);
        }

        public double GuideSwath
        {
            get => _guideSwath;
            set => setValue(ref _guideSwath, value);
        }

        public ObservableCollection<GuideLine> Guides
        {
            get => _guide;
            set
            {
                // A handler is added only for a new, non-null collection. Assigning the same
                // instance again does not subscribe it twice.
                if (!ReferenceEquals(value, _guide) && value != null)
                {
                    ObservableCollection<GuideLine> _value = value;
                    _value.CollectionChanged += (sender, e2) =>
                    {
                        onPropertyChanged(nameof(Guides));
                    };
                }

                setValue(ref _guide, value);
            }
        }

        public GuidanceTypes GuidanceType
        {
            get => _guidanceType;
            set => setValue(ref _guidanceType, value);
        }

        public Point GuidePointA
        {
            get => _guidePointA;
            set => setValue(ref _guidePointA, value);
        }

        public Point GuidePointB
        {
            get => _guidePointB;
            set => setValue(ref _guidePointB, value);
        }
        #endregion

        #region Boundary Helpers
        [XmlIgnore]
        public bool BoundariesBeingCollectedHasChanged
        {
            get
            {
                // Count changes are always permitted
                if (BoundariesBeingCollected != null)
                {
                    foreach (var boundaryForming in BoundariesBeingCollected)
                    {
                        var matchInRegister = Boundaries.Any(b => b.Name == boundaryForming.Name);

                        if (!matchInRegister)
                        {
                            return true;
                        }
                    }
                }

                // Sequence points
                return !(BoundariesBeingCollected?.SelectMany(s => s?.Points?.To2dPoints()) ?? Enumerable.Empty<Point>()).SequenceEqual(
                    Boundaries?.SelectMany(s => s?.Points?.To2dPoints()) ?? Enumerable.Empty<Point>());
            }
        }

        /// <summary>
        /// Outside survey import, or with no in-progress boundaries, the committed list is
        /// returned. When that is null, a new empty collection is returned without being stored.
        /// </summary>
        [XmlIgnore]
        public ObservableCollection<BoundaryLine> CurrentBoundaries =>
            (Temp.CurrentWizardStep != LorvaLioWizardSteps.ImportSurvey &&
             Temp.CurrentWizardStep != LorvaLioWizardSteps.ImportSurveyAppend)
            || BoundariesBeingCollected == null
                ? Boundaries ?? new ObservableCollection<BoundaryLine>()
                : BoundariesBeingCollected;
        #endregion

        #region Drain Helpers
        public bool DrainsBeingCollectedHasChanged
        {
            get
            {
                // A null in-progress collection is reported through telemetry and treated as
                // unchanged.
                if (DrainsBeingCollected == null)
                {
                    Telemetry.Warn("DrainsBeingCollected was null when it shouldn't have been");
                    return false;
                }
                if (Drains == null)
                {
                    // With no committed drains, any in-progress drain counts as a change.
                    if (DrainsBeingCollected?.Count > 0)
                    {
                        return true;
                    }
                }
                // Count changes are always permitted
                if (_checkName)
                {
                    foreach (var forming in DrainsBeingCollected)
                    {
                        var matchInRegister = Drains.Any(d => d.Name == forming.Name);

                        if (!matchInRegister)
                        {
                            return true;
                        }
                    }
                }
                // The RealPoints of all drains are flattened and compared in order, in-progress
                // against committed.
                return !(DrainsBeingCollected?.SelectMany(s => s?.RealPoints?.ToList()) ?? Enumerable.Empty<XYZPoint>()).SequenceEqual(
                            Drains?.SelectMany(s => s?.RealPoints?.ToList() ?? Enumerable.Empty<XYZPoint>()) ?? Enumerable.Empty<XYZPoint>());
            }
        }

        [XmlIgnore]
        public bool DrainsBeingCollectedHasChangedNameOnly
        {
            get
            {
                // The name check is turned off for one evaluation and turned back on in both
                // branches. The result is true when the point sequences match, so any difference
                // can lie only in the names.
                _checkName = false;
                if (DrainsBeingCollectedHasChanged)
                {
                    _checkName = true;
                    return false;
                }

                else
                {
                    _checkName = true;
                    return true;
                }
            }
        }

        /// <summary>
        /// Outside survey import, or with no in-progress drains, the committed drains are returned,
        /// or a new unstored empty collection when they are null.
        /// </summary>
        [XmlIgnore]
        public ObservableCollection<DrainLine> CurrentDrains =>
            (Temp.CurrentWizardStep != LorvaLioWizardSteps.ImportSurvey &&
             Temp.CurrentWizardStep != LorvaLioWizardSteps.ImportSurveyAppend)
            || DrainsBeingCollected == null
                ? Drains ?? new ObservableCollection<DrainLine>()
                : DrainsBeingCollected;

        public bool UseMarkerSearchDistanceFromDrain
        {
            get => _useMarkerSearchDistanceFromDrain;
            set => setValue(ref _useMarkerSearchDistanceFromDrain, value);
        }

        public double MarkerSearchDistanceFromDrain
        {
            get => _markerSearchDistanceFromDrain;
            set
            {
                // Negative distances are clamped to 0, for example -2 becomes 0.
                if (value <= 0)
                {
                    value = 0;
                }
                setValue(ref _markerSearchDistanceFromDrain, value);
            }
        }

        public AutoDrains AutoDrains
        {
            get => _autoDrains;
            set
            {
                // The new instance is subscribed before the old one is unsubscribed. When the same
                // instance is assigned again, it gains a second subscription and then loses one,
                // so exactly one remains.
                if (value != null)
                {
                    value.PropertyChanged += autodrainsChanged;
                    value.DrainsUpdated += autodrainsRefreshed;
                }

                if (_autoDrains != null)
                {
                    _autoDrains.PropertyChanged -= autodrainsChanged;
                    _autoDrains.DrainsUpdated -= autodrainsRefreshed;
                }

                setValue(ref _autoDrains, value);
            }
        }

        private void autodrainsRefreshed(IEnumerable<DrainLine> newDrainup)
        {
            // This acts on the application's current project, not on this instance. During survey
            // import that means the in-progress drains.
            var drains = AppModel.Instance.ProjectVariables.CurrentDrains;
            if (drains == null) { return; }
            drains.RemoveAll(drains.Where(d => d.IsAutodrain));
            drains.AddAll(newDrainup);
            Singleton.CommunicationsHub.ReqestDrainsRedraw();
        }

        private void autodrainsChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of MinDrainDistance triggers regeneration. The non-auto drains are
            // passed to GetDrainLines, and the result replaces Drains through its setter, which
            // goes through change tracking.
            if (e.PropertyName == nameof(AutoDrains.MinDrainDistance) && Drains != null)
            {
                Drains = AutoDrains.GetDrainLines(Drains.Where(d => !d.IsAutodrain))
                    .ToObservable();

                Singleton.CommunicationsHub.ReqestDrainsRedraw();
            }
        }

        public PatternDrains PatternDrains
        {
            get => _patternDrains;
            set => setValue(ref _patternDrains, value);
        }

        public ManualDrains ManualDrains
        {
            get => _manualDrains;
            set => setValue(ref _manualDrains, value);
        }
        #endregion

        #region Region helpers

        public override ObservableCollection<PolyRegion> PolyRegions
        {
            get => _polyRegions;
            set
            {
                // Null is stored as an empty collection, so the getter does not return null after
                // any assignment.
                var newValue = value ?? new ObservableCollection<PolyRegion>();
                // Duplicate region Ids throw before anything is renamed, stored or announced. For
                // example, Ids 1, 2, 2 give 2 distinct values against a count of 3.
                if (newValue.Select(p => p.Id).Distinct().Count() != newValue.Count)
                {
                    throw new InvalidDataException(
                        "There are multiple regions with the same ID. A possible work around is to delete your regions and start again.");
                }
                if (newValue != null && newValue.Any())
                {
                    // Non-empty collections are renamed by their index order before storing.
                    newValue = newValue.SetRegionNamesBasedOnIndexOrder(AppModel.Instance);
                }
                // Notify others that the regions have updated
                Singleton.CommunicationsHub.FireRegionsChangedEvent(this);

                setValue(ref _polyRegions, newValue);
            }
        }
        #endregion

        public override string ToString()
        {
            // The project name shown is the filename with no directory or extension, for example
            // "C:\p\field.tci" becomes "field".
            return Path.GetFileNameWithoutExtension(Temp.ProjectFilename);
        }

        public ObservableCollection<LogActivity> ActivityLog
        {
            get
            {
                ObservableCollection<LogActivity> retVal = null;
                // When an application dispatcher exists, the log is created lazily on the UI
                // thread through a synchronous Invoke. Otherwise it is created on the calling
                // thread. In both cases creation goes through the setter.
                Application.Current?.Dispatcher?.Invoke(() =>
                {
                    retVal = _activityLog ?? (ActivityLog = new ObservableCollection<LogActivity>());
                });

                return Application.Current?.Dispatcher == null ? _activityLog ?? (ActivityLog = new ObservableCollection<LogActivity>()) : retVal;
            }
            set { setValue(ref _activityLog, value); }
        }

        [XmlIgnore]
        public TempProjectVariables Temp
        {
            // Temp holds runtime-only state such as the filename, the wizard step and change
            // flags, and it is never serialized.
            get => _temp;
            set => setValue(ref _temp, value);
        }

        public List<CircleGuide> CircleGuides
        {
            get => _circleGuides;
            set => setValue(ref _circleGuides, value);
        }

        public ElevationGridModel ElevationGridModel
        {
            get => _elevationGridModel;
            set => setValue(ref _elevationGridModel, value);
        }

        public WatershedModel Watershed
        {
            get => _watershed;
            set => setValue(ref _watershed, value);
        }

        public FlowPathsModel FlowPathsModel
        {
            get => _flowPathsModel;
            set => setValue(ref _flowPathsModel, value);
        }

        public ContoursCreationModel ContoursCreationModel
        {
            get => _contoursCreationModel;
            set => setValue(ref _contoursCreationModel, value);
        }


        [Cache(100, int.MaxValue)]
        public double AbProfileMeters
        {
            get => _abProfileMeters;
            set => setValue(ref _abProfileMeters, value);
        }

        [Cache(45, int.MaxValue)]
        public double AbProfileDegrees
        {
            get => _abProfileDegrees;
            // The angle is normalised before storing, for example -90 is stored as 270.
            set => setValue(ref _abProfileDegrees, AngleCalcs.NormalizeAngle0To360(value));
        }

        #region backing fields

        private List<List<List<Point>>> _fieldBoundaries;
        private SensorLoggingMode _loggingType;
        /// <summary>
        /// The timer is created lazily by VerticalNudge and reused, so one timer delays the nudge
        /// log entry.
        /// </summary>
        private DispatcherTimer _nudgeLogActivityTimer;
        private ImplementProfile _selectedImplementProfile;
        private double _gps1OffsetNudge;
        private ObservableCollection<GuideLine> _guide;
        private GuidanceTypes _guidanceType;
        private Point _guidePointA;
        private Point _guidePointB;
        private AutoDrains _autoDrains;
        private PatternDrains _patternDrains;
        private ManualDrains _manualDrains;
        private List<CircleGuide> _circleGuides;
        private ElevationGridModel _elevationGridModel;
        private WatershedModel _watershed;
        private FlowPathsModel _flowPathsModel;
        private ContoursCreationModel _contoursCreationModel;
        private double _abProfileMeters;
        private double _abProfileDegrees;

        private double _surfacingSearchDistanceDrains = DEFAULT_SURFACING_SEARCH_DISTANCE_DRAINS;

        /// <summary>
        /// This is the 1-based nudge slot, kept between 1 and 3 by its setter.
        /// </summary>
        private int _selectedVerticalNudge = 1;
        /// <summary>
        /// All three nudge slots start at 0.
        /// </summary>
        private double[] _verticalNudgeValueArray = new double[3];
        private string _gpsOffsetWizardStep = string.Empty;

        [XmlIgnore]
        private ObservableCollection<XYZPoint> _elevationList = new ObservableCollection<XYZPoint>();

        private double _guideSwath = 20;

        [XmlIgnore]
        private bool _checkName = true;
        [XmlIgnore] private bool _useMarkerSearchDistanceFromDrain = true;
        [XmlIgnore] private double _markerSearchDistanceFromDrain = 3;

        private ObservableCollection<PolyRegion> _polyRegions = new ObservableCollection<PolyRegion>();


        [XmlIgnore]
        private ObservableCollection<LogActivity> _activityLog = new ObservableCollection<LogActivity>();

        /// <summary>
        /// The project-less Temp created here is replaced in the constructor by one bound to this
        /// project.
        /// </summary>
        [XmlIgnore]
        protected TempProjectVariables _temp = new TempProjectVariables();

        #endregion

        public void trySetTelemetryLocation(bool force = false)
        {
            try
            {
                // Unless forced, the location is set only once per telemetry session.
                if (!force && Telemetry.HasSetLocation())
                {
                    // We don't need to set the location more than once
                    return;
                }

                if (SurfaceRasterStoresHistory?.Current?.Any() == true)
                {
                    // The location is the average of the raster envelope centres, in UTM metres,
                    // converted to latitude/longitude with the project's zone. For example,
                    // centres (500000, 4000000) and (500200, 4000100) average to (500100,
                    // 4000050).
                    var centers = SurfaceRasterStoresHistory.Current.Select(r => r.Value.Envelope.GetCenter());
                    var avgPoint = new Point(centers.Average(p => p.X), centers.Average(p => p.Y));
                    Telemetry.SetLocation(CoordsConvert.ConvertUtmToLl(avgPoint, UtmZone, UtmNS));
                }
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
            }
        }

        /// <summary>Reference points placed on the map; edit mode deletes them.</summary>
        [XmlIgnore, Newtonsoft.Json.JsonIgnore]
        public List<ReferencePoint> ReferencePoints { get; set; } = new List<ReferencePoint>();

        /// <summary>The region-tagged levee contours, pruned when a region is deleted.</summary>
        [XmlIgnore, Newtonsoft.Json.JsonIgnore]
        public RegionContourSets BoundariesTrianglesIndices => new RegionContourSets
        {
            SelectedContourCollectionSci3d = Temp.ContourCollection,
            UnselectedContours3d = Temp.RawContourCollection
        };

        /// <summary>The region a cut-and-flatten area belongs to.</summary>
        [XmlIgnore, Newtonsoft.Json.JsonIgnore]
        public CutFlattenArea CutFlattenAreaRegion { get; set; }

        /// <summary>Drops the levee contours of regions that no longer exist.</summary>
        public Task RemoveOldSci3dContour()
        {
            // Region-less contours, and those whose region Id is still present, are kept in both
            // collections. For example, with regions {1, 2}, contours tagged 1, 3 and null keep 1
            // and null. With no regions, only region-less contours survive. The work is done
            // synchronously and a completed task is returned.
            var regionIds = new HashSet<int>(PolyRegions?.Select(r => r.Id) ?? Enumerable.Empty<int>());
            foreach (var contours in new[] { Temp.ContourCollection, Temp.RawContourCollection })
            {
                if (contours?.Contours != null)
                {
                    contours.Contours = contours.Contours.Where(c => c.RegionId == null || regionIds.Contains(c.RegionId.Value)).ToList();
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>Redraws the regions and the earthworks on the map.</summary>
        public void RedrawWorkingEarthwork()
        {
            // The regions event is raised before the map redraw is requested, so the map redraws
            // after region listeners have run.
            Singleton.CommunicationsHub.FireRegionsChangedEvent(this);
            Singleton.CommunicationsHub.RequestMapRedraw();
        }

        /// <summary>Marks the project as changed now, so it is saved and autosaved.</summary>
        public void TimeStampNow()
        {
            // This sets the flag directly, without going through triggerHasChanged's property
            // filter.
            Temp.HasChanged = true;
        }
    }

}
