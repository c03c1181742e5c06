/*
 * Serialises a surfacing project's settings, linework, drains, contours and terraces to XML and
 * stores that XML, together with selected surface rasters, in a PCTI image file, and reads such
 * files back. Load checks the format name, chooses a text decoding from the version tag, upgrades
 * files with no version through the older LorvaLioProjectVariables class, and fills
 * SurfaceRasterStoresHistory with one raster per layer. It then makes UTM zones agree, simplifies
 * linework and drops duplicate point labels. Property setters raise change notifications through
 * setValue, and several collection setters subscribe to CollectionChanged so that edits inside a
 * collection raise notifications too. Save moves any existing file aside as a ".backup" copy,
 * reads the new file back to check it, and restores the backup if writing fails.
 */
using SharpKml.Engine;
using Shapes2DHelper;
using System.Windows;
using CommonLib.Comms;
using MapLib;
using netDxf;
using netDxf.Tables;
using static CommonLib.HelperCode.AssemblyInfoHelper;
using static CommonLib.HelperCode.ColorHelpers;
using static CommonLib.HelperCode.FileHelpers;
using static CommonLib.HelperCode.IEnumerableExtensions;
using static CommonLib.HelperCode.ObjectHelper;
using static CommonLib.HelperCode.PointExtensions;
using static CommonLib.HelperCode.Unicode2AsciiEncoding;
using static CommonLib.HelperCode.XYZPointHelpers;
using static VelroRa.HelperCode.PctiHelpers;
using static VelroRa.HelperCode.PctiRead;
using static VelroRa.HelperCode.PctiWrite;
using static CommonLib.Telemetry;
using static CommonLib.HelperCode.LengthConverter;
using CommonLib.HelperCode;
using CommonLib;
using VelroRa.HelperCode;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Newtonsoft.Json;
using NGettext;
using NGettext.Wpf;
using System.Linq;
using CommonLib.HelperCode;
using VelroRa.HelperCode.FileComponents;
using VelroRa.HelperCode.FileComponents;

namespace ImportExportLib.TCISaveFormat
{
    /// <summary>
    /// Holds the project state written into the file's custom XML, with a lifetime that spans one
    /// save or load; rasters live in SurfaceRasterStoresHistory and are written as PCTI layers
    /// instead of XML.
    /// </summary>
    [Serializable]
    [XmlRoot("LorvaLioProjectVariablesV2")]
    [PropertyChanged.DoNotNotify]
    public class LorvaLioProjectVariablesV2_JustWhatsSerialised : NotifyPropertyChanged, ICacheable
    {
        /// <summary>
        /// Set once by the static constructor; Load stamps it onto each loaded project so the next
        /// save records the running version.
        /// </summary>
        public static readonly string CurrentVersionNumber;

        public static readonly double DEFAULT_SURFACING_SEARCH_DISTANCE;

        private string _versionNumber;

        private string _selectedGrower = string.Empty;

        private string _selectedFarm = string.Empty;

        private string _selectedField = string.Empty;

        protected ObservableCollection<XYZPoint> _elevationPointsBeingCollected = new ObservableCollection<XYZPoint>();

        /// <summary>
        /// -1 means no zone; the UtmZone setter maps any out-of-range value to -1.
        /// </summary>
        private int _utmZone = -1;

        private string _utmNS = "S";

        private double _surfacingDrainExtension = 20.0;

        private ObservableCollection<PointLabel> _pointLabels;

        private ObservableCollection<LineworkPath> _linework;

        private readonly double? _gpsBackaltYOffset;

        private double _guideDirection;

        private ObservableCollection<BoundaryLine> _boundaries = new ObservableCollection<BoundaryLine>();

        private ObservableCollection<BoundaryLine> _boundariesBeingCollected;

        private bool _hasLowAccuracyElevations;

        private bool _hasImportedElevationData;

        private ObservableCollection<DrainLine> _drains = new ObservableCollection<DrainLine>();

        private ContourCollection _contourCollection = new ContourCollection();

        private TerraceCollection _terraceCollection = new TerraceCollection();

        private double _surfacingSearchDistanceElevation = DEFAULT_SURFACING_SEARCH_DISTANCE;

        /// <summary>
        /// NaN means no GPS zero offset has been set, which IsZeroSet reports.
        /// </summary>
        private double _gpsZeroOffset = double.NaN;

        private ObservableCollection<DrainLine> _drainsBeingCollected;

        private double _xOffset;

        private double _yOffset;

        private double _cutFillRatio;
        private double _maxCutDepth;
        private double _importVolume;

        private UndoRedoHistory<ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast>> _surfaceRasterStoresHistory = new UndoRedoHistory<ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast>>(2);

        /// <summary>
        /// Runs before first use, so the default search distance is already set when each
        /// instance's field initialiser copies it.
        /// </summary>
        static LorvaLioProjectVariablesV2_JustWhatsSerialised()
        {
            DEFAULT_SURFACING_SEARCH_DISTANCE = 50.0;
            // With no entry assembly, the version stays the literal text "No Version Detected".
            CurrentVersionNumber = Assembly.GetEntryAssembly() != null
                ? AssemblyVersionRemote(Assembly.GetEntryAssembly()).ToString()
                : "No Version Detected";
        }

        public string VersionNumber
        {
            get
            {
                return _versionNumber;
            }
            set
            {
                this.setValue(ref _versionNumber, value, nameof(VersionNumber));
            }
        }

        public string SelectedGrower
        {
            get { return _selectedGrower; }
            set { this.setValue(ref _selectedGrower, value); }
        }

        public string SelectedFarm
        {
            get { return _selectedFarm; }
            set { this.setValue(ref _selectedFarm, value); }
        }

        public string SelectedField
        {
            get { return _selectedField; }
            set { this.setValue(ref _selectedField, value); }
        }

        public virtual List<List<List<Point>>> FieldBoundaries { get; set; }
        
        public virtual ObservableCollection<XYZPoint> ElevationList { get; set; }

        /// <summary>
        /// Serialised text form of ElevationList; setting it replaces the whole collection with the
        /// parsed points.
        /// </summary>
        public string ElevationListString
        {
            get { return XYZPointsToString(ElevationList); }
            set { ElevationList = new ObservableCollection<XYZPoint>(StringToXYZPoints(value)); }
        }

        public virtual ObservableCollection<XYZPoint> ElevationPointsBeingCollected { get; set; }

        public bool HasLowAccuracyElevations
        {
            get
            {
                return _hasLowAccuracyElevations;
            }
            set
            {
                this.setValue(ref _hasLowAccuracyElevations, value);
            }
        }

        public bool HasImportedElevationData
        {
            get
            {
                return _hasImportedElevationData;
            }
            set
            {
                this.setValue(ref _hasImportedElevationData, value);
            }
        }

        public int UtmZone
        {
            get { return _utmZone; }
            set
            {
                // Only zones 1 to 60 are kept; for example 61, 0 or -5 are stored as -1, while 55
                // is stored unchanged.
                if (value > 60 || value <= 0)
                    value = -1;
                this.setValue(ref _utmZone, value);
            }
        }

        public string UtmNS
        {
            get { return _utmNS; }
            set { this.setValue(ref _utmNS, value); }
        }

        public double SurfacingDrainExtension
        {
            get { return _surfacingDrainExtension; }
            set { this.setValue(ref _surfacingDrainExtension, value); }
        }

        /// <summary>
        /// The getter never returns null; it creates an empty collection on first access.
        /// </summary>
        public ObservableCollection<PointLabel> PointLabels
        {
            get
            {
                return _pointLabels ?? (_pointLabels = new ObservableCollection<PointLabel>());
            }
            set
            {
                // Moves the handler from the old collection to the new one, so only the current
                // collection raises PointLabels notifications.
                if (_pointLabels != null)
                {
                    _pointLabels.CollectionChanged -= pointLabelsCollectionChanged;
                }
                this.setValue(ref _pointLabels, value);
                if (_pointLabels != null)
                {
                    _pointLabels.CollectionChanged += pointLabelsCollectionChanged;
                }
            }
        }

        public ObservableCollection<LineworkPath> Linework
        {
            get { return _linework ?? (_linework = new ObservableCollection<LineworkPath>()); }
            set { this.setValue(ref _linework, value); }
        }

        public virtual double VerticalNudge { get; set; }

        public double SurfacingSearchDistanceElevation
        {
            get { return _surfacingSearchDistanceElevation; }
            // Negative values, and NaN because the comparison fails, are ignored and the previous
            // distance is kept.
            set { if (value >= 0) this.setValue(ref _surfacingSearchDistanceElevation, value); }
        }

        public double GuideDirection
        {
            get { return _guideDirection; }
            set { this.setValue(ref _guideDirection, value); }
        }

        public ObservableCollection<BoundaryLine> Boundaries
        {
            get
            {
                return _boundaries ?? (_boundaries = new ObservableCollection<BoundaryLine>());
            }
            set
            {
                // Filters each incoming boundary's points in place with IsRightForSurfacing(true)
                // before storing; a null value skips the loop because the comparison with a null
                // count is false.
                for (int i = 0; i < value?.Count; i++)
                {
                    value[i].Points = value[i].Points.Where(p => p.IsRightForSurfacing(true)).ToObservable();
                }

                // The handler is attached only when setValue reports a change and the new
                // collection is not null, so adding or removing a boundary raises a Boundaries
                // notification.
                if (this.setValue(ref _boundaries, value) && value != null)
                {
                    value.CollectionChanged += (sender, e2) =>
                    {
                        onPropertyChanged("Boundaries");
                    };
                }
            }
        }
        
        public ObservableCollection<BoundaryLine> BoundariesBeingCollected
        {
            get { return _boundariesBeingCollected; }
            set
            {
                // Detaches from the old collection before replacing it, so edits to a replaced
                // collection no longer raise notifications here.
                if (BoundariesBeingCollected != null)
                {
                    BoundariesBeingCollected.CollectionChanged -= boundariesBeingCollected_CollectionChanged;
                }
                if (this.setValue(ref _boundariesBeingCollected, value) && BoundariesBeingCollected != null)
                {
                    BoundariesBeingCollected.CollectionChanged += boundariesBeingCollected_CollectionChanged;
                }
            }
        }

        /// <summary>
        /// We should really do this with binding, but this fires whenever the drains change.
        /// Ideally we'd just have Drain objects, OnPropertyChanged, but we can't serialise it :(
        /// </summary>
        public void RefreshAnyDrainBattersLocked()
        {
            onPropertyChanged(nameof(AnyDrainBattersLocked));
        }

        /// <summary>
        /// True if any drain has its batters forced locked.
        /// </summary>
        [XmlIgnore]
        public bool AnyDrainBattersLocked
        {
            get { return Drains?.Any(d => d.ForceBatters) == true; }
        }

        [XmlIgnore]
        public ObservableCollection<DrainLine> DrivenDrains
        {
            // Builds a new filtered collection on each read; adding to or removing from it does
            // not change Drains.
            get { return Drains.Where(d => d.IsDrivenDrain).ToObservable(); }
        }

        /// <summary>
        /// Excluded from XML; drains are saved through DrainsAndAutodrainString as JSON instead.
        /// </summary>
        [XmlIgnore]
        public ObservableCollection<DrainLine> Drains
        {
            get { return _drains ?? (_drains = new System.Collections.ObjectModel.ObservableCollection<DrainLine>()); }
            set
            {
                // A null assignment becomes an empty collection, so Drains is never null after a
                // set.
                value = value ?? new System.Collections.ObjectModel.ObservableCollection<DrainLine>();
                for (int i = 0; i < value?.Count; i++)
                {
                    // Drain points are filtered with IsRightForSurfacing(false), unlike
                    // boundaries, which pass true.
                    value[i].Points = value[i].Points.Where(p => p.IsRightForSurfacing(false)).ToObservable();
                }

                if (this.setValue(ref _drains, value) && value != null)
                {
                    // Any change inside the collection raises notifications for Drains,
                    // DrivenDrains and AnyDrainBattersLocked, so the derived properties refresh
                    // together.
                    value.CollectionChanged += (sender, e2) =>
                    {
                        onPropertyChanged("Drains");
                        onPropertyChanged("DrivenDrains");
                        onPropertyChanged(nameof(AnyDrainBattersLocked));
                    };
                }
            }
        }

        /// <summary>
        /// JSON form of Drains used for the XML round trip; an empty drain list serialises as "[]".
        /// </summary>
        public string DrainsAndAutodrainString
        {
            get
            {
                var s = JsonConvert.SerializeObject(Drains?.ToList());
                return (s ?? "");
            }
            set
            {
                try
                {
                    // JSON "null" yields null, which the Drains setter turns into an empty
                    // collection; malformed JSON throws, the exception is caught, and Drains keeps
                    // its current value.
                    IEnumerable<DrainLine> drainLines = JsonConvert.DeserializeObject<IEnumerable<DrainLine>>(value);
                    if (drainLines != null)
                        Drains = new ObservableCollection<DrainLine>(drainLines);
                    else
                        Drains = null;
                }
                catch (Exception)
                {
                    //Ignore this!
                }
            }
        }


        /// <summary>
        /// Write-only in effect: the getter produces the older string format, and the setter
        /// discards anything read back.
        /// </summary>
        public string DrainsString
        {
            get { return LorvaLioProjectVariables.DrainsToString(Drains); }
            set
            {
                //Ignore
            }
        }

        public TerraceCollection TerraceCollection
        {
            get { return _terraceCollection; }
            set { this.setValue(ref _terraceCollection, value); }
        }

        public ContourCollection ContourCollection
        {
            get { return _contourCollection; }
            set { this.setValue(ref _contourCollection, value); }
        }

        /// <summary>
        /// For backwards compatability, this still serialises Contours from the contour collection.
        /// If you need contours, access [_]contourCollection and save contourcollection.
        /// </summary>
        [XmlElement("Contours")]
        public ContoursInfo ObsoleteContours
        {
            // Written under the old "Contours" element name, so files saved now still carry
            // contours in the older layout.
            get { return ContourCollection?.GetContoursInfo(); }
            set
            {
                var temp = new ContourCollection(value.Elevations, value.Lines, value.Labels);
                // Because the XML may hold both the new ContourCollection and the old Contours
                // element, the old data replaces the collection only when there are no contours
                // yet or fewer than in the old data; for example, 5 loaded contours against 3 old
                // ones keeps the 5.
                if (ContourCollection?.Contours == null || ContourCollection?.Contours?.Count < temp.Contours.Count)
                {
                    //If we've loaded the new format as well, use that. Otherwise, use the old one.
                    this.ContourCollection = temp;
                }
            }
        }

        public virtual ObservableCollection<PolyRegion> PolyRegions { get; set; }

        /// <summary>
        /// Handlers are attached and detached the same way as for BoundariesBeingCollected, so
        /// edits raise a DrainsBeingCollected notification.
        /// </summary>
        public virtual ObservableCollection<DrainLine> DrainsBeingCollected {
            get { return _drainsBeingCollected; }
            set
            {
                if (DrainsBeingCollected != null)
                {
                    DrainsBeingCollected.CollectionChanged -= drainsBeingCollected_CollectionChanged;
                }
                this.setValue(ref _drainsBeingCollected, value);
                if (DrainsBeingCollected != null)
                {
                    DrainsBeingCollected.CollectionChanged += drainsBeingCollected_CollectionChanged;
                }
            }
        }

        [Cache(1.0, int.MaxValue)]
        public double CutFillRatio
        {
            get { return _cutFillRatio; }
            set { this.setValue(ref _cutFillRatio, value); }
        }

        [Cache(1.0, int.MaxValue)]
        public double MaxCutDepth
        {
            get { return _maxCutDepth; }
            set { this.setValue(ref _maxCutDepth, value); }
        }

        [Cache]
        public double ImportVolume
        {
            get { return _importVolume; }
            set { this.setValue(ref _importVolume, value); }
        }

        public double XOffset
        {
            get { return _xOffset; }
            set
            {
                // The GPS configuration is updated only when the value actually changed; YOffset
                // below works the same way.
                if (this.setValue(ref _xOffset, value))
                    GPSManager.Config.XOffset = value;
            }
        }

        public double YOffset
        {
            get { return _yOffset; }
            set
            {
                if (this.setValue(ref _yOffset, value))
                    GPSManager.Config.YOffset = value;
            }
        }
        [XmlIgnore]
        public bool IsZeroSet => !double.IsNaN(GPSZeroOffset);
        [XmlElement("Gps1Offset")]
        public double GPSZeroOffset
        {
            get { return _gpsZeroOffset; }
            set
            {
                // Raises notifications for both names, since IsZeroSet depends on this value.
                this.setValue(ref _gpsZeroOffset, value, nameof(GPSZeroOffset), nameof(IsZeroSet));
            }
        }

        public double DrainProfileHeight { get; set; }

        /// <summary>
        /// Excluded from XML; Save writes its current dictionary as PCTI layers, and Load rebuilds
        /// it from those layers.
        /// </summary>
        [XmlIgnore]
        public UndoRedoHistory<ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast>> SurfaceRasterStoresHistory
        {
            get{ return _surfaceRasterStoresHistory; }
            set
            {
                this.setValue(ref _surfaceRasterStoresHistory, value);
            }
        }

        private void pointLabelsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            onPropertyChanged("PointLabels");
        }

        private void boundariesBeingCollected_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            onPropertyChanged("BoundariesBeingCollected");
        }

        private void drainsBeingCollected_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            onPropertyChanged("DrainsBeingCollected");
        }

        /// <summary>
        /// Serialises this object and then converts the text with Unicode2AsciiEncoding.Encode;
        /// Load applies the matching Decode to read it back.
        /// </summary>
        public virtual string XML => Unicode2AsciiEncoding.Encode(FileHelpers.SerializeToString(this));
        
        [XmlIgnore]
        public string VersionNumberWhenLoaded { get; set; }

        /// <summary>
        /// Writes the project XML and the kept raster layers as one PCTI file. Any existing file
        /// becomes fileName.backup; the backup is deleted after a successful write and moved back
        /// if writing throws.
        /// </summary>
        public void Save(string fileName, string createdUsing, string growerName = null, string farmName = null, string fieldName = null, LorvaLioCutFillColorSchemesV2 cutFillColorSchemeV2 = LorvaLioCutFillColorSchemesV2.Default)
        {
            string xml = XML;
            var layerRasters = SurfaceRasterStoresHistory?.Current?.ToList();

            PctiSeason season = PctiWrite.PctiGetSeason("All seasons");
            List<PctiLayerInfo> layerInfos = new List<PctiLayerInfo>();
            List<RasterStoreFast> rasters = new List<RasterStoreFast>();

            // One fixed extended-data entry is written with each file.
            var customXmlList = new List<PctiExtendedData>(1)
            {
                new PctiExtendedData
                {
                    Name = "LorvaLio Version",
                    Value = "Pro"
                }
            };

            int dataPosition = 0;
            int columnCount = 0;
            int bitmaskByteSize = 0;
            
            //Create the PCTI layer infos - this would be so much simpler if TCI format was just written Pcti after the project vars.
            //Also, extrapolate layout of TCI for saving file offsets.
            foreach (var layerRaster in layerRasters ?? Enumerable.Empty<KeyValuePair<SurfaceLayerTypesV2, RasterStoreFast>>())
            {
                // Each raster is deep-copied, so the objects written and the live history entries
                // are separate.
                var fasterRasterStore = layerRaster.Value.DeepCopyBySerializing();

                // Preset SSM, pass count, local filled and original surface layers are skipped;
                // topography, imported cut/fill, batter lock and any key not listed here are
                // written.
                switch (layerRaster.Key)
                {
                    case SurfaceLayerTypesV2.PresetSsmLayer:
                        continue;
                    case SurfaceLayerTypesV2.Topography:
                    case SurfaceLayerTypesV2.ImportedCutFill:
                        break;
                    case SurfaceLayerTypesV2.PassCount:
                        continue;
                    case SurfaceLayerTypesV2.BatterLock:
                        break;
                    case SurfaceLayerTypesV2.LocalFilled:
                        continue;
                    case SurfaceLayerTypesV2.OriginalSurface:
                        continue;
                }

                // rasters and layerInfos are appended in the same order, so index i in one matches
                // index i in the other when both are passed to the writer.
                rasters.Add(fasterRasterStore);

                PctiLayerInfo pctiLayerInfo = PctiWrite.GetPctiLayerInfoFromRasterStore(fasterRasterStore, TCI.LayerNames[layerRaster.Key],
                    new List<string> { TCI.LayerNames[layerRaster.Key] }, "Meters", DataDerivativeTypes.Documented, season, null, "");

                layerInfos.Add(pctiLayerInfo);


                // Despite its name, columnCount holds the total cell count, rows times columns.
                columnCount = fasterRasterStore.ColumnCount * fasterRasterStore.RowCount;

                // The bitmask size is four bytes times the value PctiRead.GetArrayLength returns
                // for the cell count and 32.
                bitmaskByteSize = 4*PctiRead.GetArrayLength(columnCount, 32);
                var validBits = PctiWrite.GetBitmaskFromRasterStore(fasterRasterStore);

                // Only valid cells are stored, so the data size depends on how many bits are set
                // in the mask.
                int numValidCells = 0;
                for (int i = 0; i < validBits.Count; i++)
                {
                    if (validBits[i])
                        numValidCells++;
                }

                // For example, 6,000 valid cells of a 4-byte data type take 24,000 bytes.
                var rasterDataFullSizeInBytes = numValidCells * PctiDataTypesByteSizes.Sizes[pctiLayerInfo.DataType];
                // Offsets run one after another across layers: each layer's bitmask starts where
                // the previous layer's data ended, and its data starts right after the bitmask.
                // With a 1,252-byte mask and 24,000 bytes of data, the first layer uses 0 and
                // 1,252, and the next layer starts at 25,252.
                pctiLayerInfo.BitmaskStartByteOffset = dataPosition;
                dataPosition += bitmaskByteSize;
                pctiLayerInfo.DataStartByteOffset = dataPosition;
                dataPosition += rasterDataFullSizeInBytes;
            }

            //Assemble the PCTI document information
            PctiDocumentInfo info = PctiWrite.CreateBasicPctiDocumentInfo(growerName ?? "unknown grower", farmName ?? "unknown farm", fieldName ?? "unknown field", "", createdUsing, customXmlList, xml.Replace("LorvaLioProjectVariablesV2","LorvaLioProjectVariables"),
                layerInfos, rasters, PctiCompressionMethods.InlineGzipper, "BRIROREN LorvaLio Image", 1);
            
            // Any earlier backup with this name is deleted before the current file is moved into
            // its place, so only one backup is kept.
            string fileBackupString = fileName + ".backup";

            //Move the file away if it exists.
            if (File.Exists(fileName))
            {
                File.Delete(fileBackupString);
                File.Move(fileName, fileBackupString);
            }
            var directory = Path.GetDirectoryName(fileName);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                // A missing drive raises DriveNotFoundException before anything is created;
                // missing folders on an existing drive are created.
                if (!Directory.Exists(Path.GetPathRoot(Path.GetFullPath(fileName))))
                {
                    throw new DriveNotFoundException("Unable to find the drive you wish to be saving to");
                }
                Directory.CreateDirectory(directory);
            }

            try
            {
                // The document info section is read back after writing; if the read reports a
                // problem, the new file is deleted and the problem is thrown as an exception.
                PctiWrite.Create(fileName, info, layerInfos, rasters);
                string exceptionDetails;
                PctiRead.ReadPctiDocumentInfoSectionAsString(fileName, out exceptionDetails, PctiHelpers.DocumentLoadCompressionMethod);
                if (!string.IsNullOrWhiteSpace(exceptionDetails))
                {
                    File.Delete(fileName);
                    throw new InvalidOperationException(exceptionDetails);
                }
            }
            catch (Exception)
            {
                // When saving to a name that already ends in ".backup", a failure returns
                // silently, without restoring or rethrowing.
                if (fileName.EndsWith(".backup")) return;
                // The backup is restored only when no new file exists, so a partly written file
                // that remains is not replaced.
                if (File.Exists(fileBackupString) && !File.Exists(fileName))
                {
                    File.Move(fileBackupString, fileName);
                }
                throw;
            }
            
            // Reaching this point without the file is treated as a failure, even though no
            // exception was thrown.
            if (File.Exists(fileName))
            {
                File.Delete(fileBackupString);
            }
            else
            {
                throw new InvalidOperationException("Failed to create file.");
            }
        }

        /// <summary>
        /// Reads a PCTI project into a new T, upgrading files that have no version and applying
        /// clean-ups after loading. Errors meant for the user are raised as MessageBoxException
        /// with translated text.
        /// </summary>
        public static T Load<T>(string filename) where T : LorvaLioProjectVariablesV2_JustWhatsSerialised, new()
        {
            if (!File.Exists(filename)) throw new MessageBoxException($"{Translation._("Failed loading a project file.")}{Environment.NewLine}{Translation._("Please check the directory.")}", Translation._("Problem Opening file"));

            // The layer list and the document info are read separately from the same file; the
            // info must report no exception details before the format name is checked.
            var layersInfos = PctiLayerList.GetAllLayers(filename);
            PctiDocumentInfo documentInfo = PctiRead.ReadPctiDocumentInfoSection(filename, out string exceptionDetails, PctiHelpers.DocumentLoadCompressionMethod);
            if (!string.IsNullOrWhiteSpace(exceptionDetails))
            {
                throw new MessageBoxException(exceptionDetails, Translation._("Problem..."));
            }

            if (documentInfo.FormatName != "BRIROREN LorvaLio Image")
            {
                throw new MessageBoxException(Translation._("You can not read a file of type") + " '" + documentInfo.FormatName + "' " + Translation._("in this program."), Translation._("Problem..."));
            }

            string customXmlString = string.Empty;

            // The encoding is chosen from the version tag: exactly "2.0" uses Decode_Old, any
            // other tagged version uses Decode, and untagged XML is used as it is.
            if (documentInfo.CustomXml.Contains("<VersionNumber>"))
            {
                //Some encoding versions are identified in the string, and correctly so.
                customXmlString = documentInfo.CustomXml.Contains("<VersionNumber>2.0</VersionNumber>")
                    ? documentInfo.CustomXml.Decode_Old()
                    : documentInfo.CustomXml.Decode();
            }
            else
            {
                //And so were these early formats. Not all were - see missing decode and first clause.
                customXmlString = documentInfo.CustomXml;
            }

            // Reverses the root-name rename done by Save so the XML matches this class; the
            // replacement applies to every occurrence in the text.
            var project = customXmlString.Replace("LorvaLioProjectVariables","LorvaLioProjectVariablesV2").DeserializeFromString<T>();
            // A null VersionNumber marks a V1 file, which is deserialised as
            // LorvaLioProjectVariables and copied into a fresh T.
            if (project.VersionNumber == null)
            {
                //This is the last V1 version, but serialises identically. projectVariables here has no versionNumber, so fit to the correct class.
                var project_V1 = documentInfo.CustomXml.DeserializeFromString<LorvaLioProjectVariables>();
                project = new T();
                project.CopyFrom(project_V1);
                if (project != null)
                {
                    if (project.ContourCollection?.GetContoursInfo()?.Lines?.Any() == true && project.PolyRegions?.Any() == true)
                    {
                        project.PolyRegions = null; //We are loading a GLv1 file but a GLv2 model somehow.
                    }
                }
            }

            //Might as well blank this
            if (project.FieldBoundaries != null)
            {
                // FieldBoundaries is always null after loading, whatever the file held.
                project.FieldBoundaries = null;
            }
            
            // Zone keys join the number and hemisphere, for example "55S"; the set starts with the
            // project's own zone, and each layer adds its own.
            var zones = new HashSet<string>() {$"{project.UtmZone}{project.UtmNS}"};

            if (layersInfos != null && layersInfos.Any())
            {
                // The dictionary is pushed into history first and then filled through Current,
                // inside a transaction that ends after the last layer.
                var rs = new ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast>();
                rs.BeginTransaction();
                project.SurfaceRasterStoresHistory.Push(rs);
                string exceptionLayerDetails = null;
                foreach (PctiLayerPreviewInfo pctiLayerPreviewInfo in layersInfos)
                {
                    var rasterStoreFromPcti = PctiRead.GetRasterStoreFromPcti(filename, pctiLayerPreviewInfo.LayerIndex,
                        pctiLayerPreviewInfo.CompressionMethod, out exceptionLayerDetails);
                    // A layer that cannot be read is reported without blocking and skipped; the
                    // other layers still load.
                    if (!string.IsNullOrWhiteSpace(exceptionLayerDetails))
                    {
                        MessageBoxHelper.ShowNonblocking(Translation._("Error reading") + " " + pctiLayerPreviewInfo.LayerName + ": " + exceptionLayerDetails, "");
                        continue;
                    }

                    try
                    {
                        // Layer names are matched without regard to case; First throws when no
                        // name matches, and the catch below turns that into an "unrecognized layer
                        // type" message.
                        var value = TCI.LayerNames.Where(v => v.Value.Equals(pctiLayerPreviewInfo.LayerName, StringComparison.InvariantCultureIgnoreCase)).First();
                        if (string.IsNullOrEmpty(value.Value))
                        {
                            throw new MessageBoxException(Translation._("One of the layers in the project was invalid and we weren't able to continue. Please contact support."), Translation._("Problem..."));
                        }

                        // A later layer with the same type replaces an earlier one.
                        project.SurfaceRasterStoresHistory.Current[value.Key] = rasterStoreFromPcti;
                        zones.Add($"{rasterStoreFromPcti.UTMZone}{rasterStoreFromPcti.UTMNS}");
                    }
                    catch (Exception e)
                    {
                        Telemetry.TrackException(e);
                        throw new MessageBoxException(
                            Translation._("The project contained an unrecognized layer type") + "? : " +
                            pctiLayerPreviewInfo.LayerName, Translation._("Problem..."), e);
                    }
                }
                project.SurfaceRasterStoresHistory.Current.EndTransaction();
            }

            // Runs only when at least two distinct zone keys were seen and the project zone is
            // valid; for example, a project at "55S" with a layer at "56S" gives two keys, so
            // every layer is set to 55 S.
            if (zones.Count > 1 && project.UtmZone > 0)
            {
                Telemetry.Warn("Multiple UTM Zones detected in this TCI", ("Zones", string.Join(", ", zones)));
                //We've detected a different UTM Zone than the project reports. Brute force the Zone to the project zone
                foreach (var layer in project.SurfaceRasterStoresHistory.Current)
                {
                    layer.Value.UTMZone = project.UtmZone;
                    layer.Value.UTMNS = project.UtmNS;
                }
            }

            // An empty elevation list becomes null, so later code sees null rather than an empty
            // list.
            if (project.ElevationList != null && project.ElevationList.Any() == false)
            {
                project.ElevationList = null;
            }

            if (project.Linework != null)
            {
                double simplifyDist = 0.4;

                for (int i = 0; i < project.Linework.Count; i++)
                {
                    var line = project.Linework[i];
                    // Paths with three points or fewer are left unchanged; longer ones are
                    // simplified with a tolerance of 0.4.
                    if (line.Path.Count > 3)
                    {
                        var points = line.Path.To2dPoints().ToList();

                        points = LineSimplifier.DouglasPeuckerReductionMaybeRing(points, simplifyDist);
                        // The simplified path is rebuilt from X and Y alone.
                        project.Linework[i].Path = points.Select(p => new XYZPoint<double>(p.X, p.Y)).ToList();
                    }
                }
            }

            // Drops labels whose text and position repeat an earlier label, keeping the first one;
            // for example, two "A" labels at the same position leave one.
            if (project?.PointLabels != null && project.PointLabels.Count > 1)
            {
                var positions = new HashSet<string>();
                var newLabels = new List<PointLabel>();
                foreach (var pointLabel in project.PointLabels)
                {
                    if (!positions.Contains($"{pointLabel.Label}>>{pointLabel.Position}"))
                    {
                        positions.Add($"{pointLabel.Label}>>{pointLabel.Position}");
                        newLabels.Add(pointLabel);
                    }
                }
                // Assigning through the property moves the CollectionChanged handler to the new
                // collection.
                project.PointLabels = new ObservableCollection<PointLabel>(newLabels);
            }

            if (filename.EndsWith(".backup", StringComparison.InvariantCultureIgnoreCase))
            {
                //Ignore for the forseeable future
                filename = filename.Substring(0, filename.LastIndexOf(".backup"));
            }

            // Keeps the version the file was saved with, then stamps the running version so the
            // next save records it.
            project.VersionNumberWhenLoaded = project.VersionNumber;
            project.VersionNumber = CurrentVersionNumber;

            return project;
        }

        /// <summary>
        /// Upgrades a V1 object: copies matching properties, then turns each old region into a
        /// PolyRegion with fast rasters.
        /// </summary>
        protected void CopyFrom(LorvaLioProjectVariables oldFormat)
        {
            oldFormat.CopyPropertiesTo(this);
            PolyRegions = new ObservableCollection<PolyRegion>();
            int regionId = 0;
            oldFormat.Regions.ForEach(region =>
            {
                var pr = new PolyRegion();
                region.CopyPropertiesTo(pr);
                pr.SourceRaster = region?.SourceRaster?.ToFastRaster();
                // When a region has no output raster, the source raster is converted and used for
                // the output as well.
                pr.OutputRaster = region?.OutputRaster == null ? region?.SourceRaster?.ToFastRaster() : region?.OutputRaster?.ToFastRaster();
                // Ids are numbered from 1 in source order, and UserFriendlyId gets the same
                // number; three regions get 1, 2 and 3.
                pr.Id = ++regionId;
                pr.UserFriendlyId = regionId;
                PolyRegions.Add(pr);
            });

            VersionNumber = CurrentVersionNumber;
        }

        /// <summary>
        /// Keeps terrace drains in step with the terraces. Terrace drains whose points no longer
        /// match a terrace path exactly are removed, and a drain is added for each terrace that has
        /// no exact match.
        /// </summary>
        public void updateTerraceDrains()
        {
            //Remove terrace drains that no longer follow a terrace
            foreach (var drain in Drains.Where(d => d.IsTerraceDrain).ToList())
            {
                bool matchesTerrace = false;
                // A drain matches only when its point sequence equals a terrace path in order,
                // using the direction set by the set's IsUphill flag.
                foreach (var terraceSet in TerraceCollection.TerraceSets)
                {
                    foreach (var terrace in terraceSet.Terraces)
                    {
                        if (terrace.GetPath(terraceSet.IsUphill).ToList().SequenceEqual(drain.Points.ToList()))
                        {
                            matchesTerrace = true;
                            break;
                        }
                    }
                    if (matchesTerrace)
                        break;
                }
                if (!matchesTerrace)
                {
                    // Removing is allowed here because the loop walks a copied list, not Drains
                    // itself.
                    Drains.Remove(drain);
                }
            }

            //Add a drain for each terrace that doesn't have one yet
            foreach (var terraceSet in TerraceCollection.TerraceSets)
            {
                foreach (var terrace in terraceSet.Terraces)
                {
                    var path = terrace.GetPath(terraceSet.IsUphill).ToList();
                    // Paths with fewer than two points get no drain, and a terrace that already
                    // has an identical terrace drain is not given a second one.
                    if (path.Count > 1 && !Drains.Any(d => d.IsTerraceDrain && d.Points.SequenceEqual(path)))
                    {
                        // The drain is named after the terrace set, with the terrace's start
                        // distance formatted by LengthConverter in parentheses; each Add raises
                        // the Drains notifications.
                        var drain = new DrainLine
                        {
                            Name = terraceSet.Name + "(" + CommonLib.HelperCode.LengthConverter.MetersTo(terrace.StartDistance, 2, false, true, false, null, true) + ")",
                            IsTerraceDrain = true,
                            Points = path.ToObservable()
                        };
                        Drains.Add(drain);
                    }
                }
            }
        }
    }
}
