/*
 * Writes a set of survey points to an XML project file built from the nested
 * TerraLoggaProjectVariables class. A caller checks the inputs with InvalidMessage, then calls
 * Export. Export wraps exportSingle in telemetry and, on success, calls CacheUtil.CacheValues; the
 * constructor calls CacheUtil.RestoreFromCache. exportSingle validates and filters the points,
 * copies each one with its export values packed into Tag, and fills a project-variables object.
 * saveProject then attaches a column list chosen by logging mode, deletes any existing file and
 * serializes the object. Client, Farm, Field and SensorLoggingMode are set on the exporter before
 * Export reads them.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonLib.Models;
using MapLib;
using Newtonsoft.Json;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Xml.Serialization;

namespace ImportExportLib
{
    /// <summary>
    /// Export target that accepts only survey points. The Supports flags below tell callers which
    /// inputs apply, and the logging mode plus client, farm and field set on this object decide
    /// what goes into the written file.
    /// </summary>
    public class LoggaProject_Export: INotifyPropertyChanged, IExportSingleFile, IExport, ICacheable
    {
        /// <summary>
        /// Backing field for SensorLoggingMode; it holds the enum's default value until a caller
        /// sets a mode, and exportSingle copies it into the project's CurrentLoggingType.
        /// </summary>
        private SensorLoggingMode modeLogging;
        /// <summary>
        /// XmlType renames the type in the serialized schema, so ExtendedData items are written
        /// under that type name instead of TwoStrings; changing it changes the element names in the
        /// file.
        /// </summary>
        [XmlType(TypeName = "SerializableKeyValuePairOfStringString")]
        public class TwoStrings
        {
            /// <summary>
            /// Public fields, together with the empty constructor below, let XmlSerializer write
            /// and read both values; a null field is left out of the XML.
            /// </summary>
            public string Key;
            public string Value;

            /// <summary>
            /// XmlSerializer needs this parameterless constructor to build items when reading a
            /// file back.
            /// </summary>
            public TwoStrings()
            { }
            public TwoStrings(string key, string value)
            {
                Key = key;
                Value = value;
            }
        }
        /// <summary>
        /// Holds everything written to the project file. Every setter returns early when the value
        /// is unchanged; otherwise it stores the value, sets IsChanged and raises PropertyChanged,
        /// so IsChanged stays true after any real edit until saveProject clears it. Members marked
        /// XmlIgnore stay out of the file, and the point list reaches the file only through
        /// DataListString.
        /// </summary>
        [Serializable]
        public class TerraLoggaProjectVariables : INotifyPropertyChanged
        {
            /// <summary>
            /// Grower, farm and field start as an empty string rather than null, so a fresh object
            /// writes empty elements for them instead of omitting them.
            /// </summary>
            private string _selectedGrower = string.Empty;
            public string SelectedGrower
            {
                get { return _selectedGrower; }
                set
                {
                    if (string.Equals(_selectedGrower, value, StringComparison.Ordinal))
                        return;
                    _selectedGrower = value;
                    IsChanged = true;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SelectedGrower)));
                }
            }
            private string _selectedFarm = string.Empty;
            public string SelectedFarm
            {
                get { return _selectedFarm; }
                set
                {
                    if (string.Equals(_selectedFarm, value, StringComparison.Ordinal))
                        return;
                    _selectedFarm = value;
                    IsChanged = true;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SelectedFarm)));
                }
            }
            private string _selectedField = string.Empty;
            public string SelectedField
            {
                get { return _selectedField; }
                set
                {
                    if (string.Equals(_selectedField, value, StringComparison.Ordinal))
                        return;
                    _selectedField = value;
                    IsChanged = true;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SelectedField)));
                }
            }

            /// <summary>
            /// Compared with ==, so setting the same enum value is a no-op; a fresh object holds
            /// the enum default until exportSingle sets the exporter's mode.
            /// </summary>
            private SensorLoggingMode _currentLoggingType;
            public SensorLoggingMode CurrentLoggingType
            {
                get { return _currentLoggingType; }
                set
                {
                    if (_currentLoggingType == value)
                        return;
                    _currentLoggingType = value;
                    IsChanged = true;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(CurrentLoggingType)));
                }
            }

            /// <summary>
            /// Starts at "CollectData", and nothing in this exporter changes it, so every exported
            /// file carries that step value.
            /// </summary>
            private string _currentWizardStep = "CollectData";
            public string CurrentWizardStep
            {
                get { return _currentWizardStep; }
                set
                {
                    if (string.Equals(_currentWizardStep, value, StringComparison.Ordinal))
                        return;
                    _currentWizardStep = value;
                    IsChanged = true;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(CurrentWizardStep)));
                }
            }

            /// <summary>
            /// Rect.Empty marks a box with no bounds. The field is XmlIgnore, so the file never
            /// stores it; OnFieldBoundariesPropertyChanged and OnDataListPropertyChanged reset it
            /// to Rect.Empty once both boundaries and points are gone.
            /// </summary>
            private Rect _boundingBox = Rect.Empty;
            [XmlIgnore]
            public Rect BoundingBox
            {
                get { return _boundingBox; }
                set
                {
                    if (Equals(_boundingBox, value))
                        return;
                    _boundingBox = value;
                    IsChanged = true;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(BoundingBox)));
                }
            }

            /// <summary>
            /// FieldBoundaries
            /// </summary>
            private List<List<List<Point>>> _fieldBoundaries;
            /// <summary>
            /// Three levels of lists of points, written to the file as nested arrays; exportSingle
            /// never fills it, so exported files leave it null and the element is omitted.
            /// </summary>
            public List<List<List<Point>>> FieldBoundaries
            {
                get { return _fieldBoundaries; }
                set
                {
                    // Equals on two lists compares references, so assigning a new list with the
                    // same points still counts as a change, while reassigning the same instance
                    // does nothing.
                    if (Equals(FieldBoundaries, value))
                        return;
                    _fieldBoundaries = value;
                    IsChanged = true;
                    OnFieldBoundariesPropertyChanged();
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(FieldBoundaries)));
                }
            }
            /// <summary>
            /// Runs before PropertyChanged for FieldBoundaries is raised, so listeners already see
            /// the cleared bounds when they are notified. The box is reset only when
            /// FieldBoundaries and DataList are both null or empty; while either still holds items,
            /// the box keeps its value.
            /// </summary>
            public void OnFieldBoundariesPropertyChanged()
            {
                //clear bounds if they were removed from field
                if ((FieldBoundaries?.Any() != true) &&
                    (this.DataList?.Any() != true))
                {
                    BoundingBox = Rect.Empty;
                }
            }

            /// <summary>
            /// Column descriptions as name and type-name pairs. saveProject replaces this list just
            /// before writing, based on CurrentLoggingType, for every mode its switch lists except
            /// NothingNoGPS, where the earlier value stays.
            /// </summary>
            private List<TwoStrings> _extendedData;
            public List<TwoStrings> ExtendedData
            {
                get { return _extendedData; }
                set
                {
                    if (Equals(ExtendedData, value))
                        return;
                    _extendedData = value;
                    IsChanged = true;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(ExtendedData)));
                }
            }

            /// <summary>
            /// The in-memory point list. It is XmlIgnore, so XmlSerializer reaches it only through
            /// DataListString, which converts it to and from one string.
            /// </summary>
            private List<XYZPoint> _dataList;
            [XmlIgnore]
            public List<XYZPoint> DataList
            {
                get { return _dataList; }
                set
                {
                    // As with FieldBoundaries, equality here is by reference, so a different list
                    // instance always passes.
                    if (Equals(DataList, value))
                        return;
                    _dataList = value;
                    IsChanged = true;
                    // The change for DataListString is raised first because that property is
                    // computed from DataList on every read. The min/max and bounds reset runs
                    // next, and DataList itself is announced last.
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(DataListString)));
                    OnDataListPropertyChanged();
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(DataList)));
                }
            }
            /// <summary>
            /// When the new list is null or empty, DataMin and DataMax go back to their sentinels,
            /// and the bounding box is cleared unless field boundaries still exist. A non-empty
            /// list leaves all three untouched, so nothing here computes real minimum or maximum
            /// values.
            /// </summary>
            public void OnDataListPropertyChanged()
            {
                //clear min & max data if list is empty
                if (this.DataList?.Any() != true)
                {
                    // With DataMin at Double.MaxValue and DataMax at Double.MinValue, any real
                    // reading, say 3.2, is below the minimum and above the maximum, so the first
                    // value compared against them replaces both. Double.MinValue is the most
                    // negative double, not the smallest positive one.
                    DataMin = Double.MaxValue;
                    DataMax = Double.MinValue;

                    if ((FieldBoundaries?.Any() != true))
                        BoundingBox = Rect.Empty;
                }
            }
            /// <summary>
            /// Starts at the same sentinel that OnDataListPropertyChanged restores, so a new object
            /// and a cleared one hold the same values.
            /// </summary>
            private double _dataMin = Double.MaxValue;
            [XmlIgnore]
            public double DataMin
            {
                get { return _dataMin; }
                set
                {
                    if (_dataMin == value)
                        return;
                    _dataMin = value;
                    IsChanged = true;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(DataMin)));
                }
            }
            private double _dataMax = Double.MinValue;
            [XmlIgnore]
            public double DataMax
            {
                get { return _dataMax; }
                set
                {
                    if (_dataMax == value)
                        return;
                    _dataMax = value;
                    IsChanged = true;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(DataMax)));
                }
            }
            /// <summary>
            /// The serialized form of DataList. XmlSerializer writes it through the getter and,
            /// when reading a file, rebuilds the point list through the setter.
            /// </summary>
            public string DataListString
            {
                get
                {
                    // Builds the string from the current list on every read, so the whole list is
                    // converted again each time this property is accessed, including in the
                    // setter's comparison.
                    return XYZPointHelpers.XYZPointsToString(DataList);
                }
                set
                {
                    // The comparison converts DataList to text first; a value equal to that text
                    // changes nothing.
                    if (string.Equals(DataListString, value, StringComparison.Ordinal))
                        return;

                    // Assigning DataList runs its setter, which already sets IsChanged and raises
                    // the DataListString change, so listeners can receive that notification twice.
                    DataList = XYZPointHelpers.StringToXYZPoints(value);
                    IsChanged = true;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(DataListString)));
                }
            }
            /// <summary>
            /// -1 lies outside the UTM zone range of 1 to 60, so an object that was never given a
            /// zone can be recognized; exportSingle overwrites it with the zone passed to Export.
            /// </summary>
            private int _utmZone = -1;
            public int UtmZone
            {
                get { return _utmZone; }
                set
                {
                    if (_utmZone == value)
                        return;
                    _utmZone = value;
                    IsChanged = true;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(UtmZone)));
                }
            }
            /// <summary>
            /// Hemisphere letter, defaulting to "S". exportSingle copies utmNS as given, and the
            /// setter accepts null, which XmlSerializer then leaves out of the file.
            /// </summary>
            private string _utmNS = "S";
            public string UtmNS
            {
                get { return _utmNS; }
                set
                {
                    if (string.Equals(_utmNS, value, StringComparison.Ordinal))
                        return;
                    _utmNS = value;
                    IsChanged = true;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(UtmNS)));
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;

            private bool _isChanged;
            /// <summary>
            /// This field doesn't get serialized. It is used to check whether the variables were changed.
            /// </summary>
            [XmlIgnore]
            public bool IsChanged
            {
                get { return _isChanged; }
                set
                {
                    // Only raises PropertyChanged. saveProject sets it back to false after a
                    // complete write, and any later edit to another property turns it true again.
                    if (_isChanged == value)
                        return;
                    _isChanged = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsChanged)));
                }
            }
            /// <summary>
            /// Returns an instance of TerraLoggaProjectVariables with initialized variables using settings
            /// </summary>
            /// <param name="settings"> Object of type GlobalProperties that contains last grower, farm and field</param>
            /// <returns>An instance of TerraLoggaProjectVariables with initialized variables</returns>
            public static TerraLoggaProjectVariables CreateNewProjectVariablesFromSettings(GlobalProperties settings)
            {
                // The initializer runs each setter, so IsChanged ends true whenever any of the
                // three settings differs from an empty string; for example, a LastGrower of
                // "North" marks the new object changed. A null settings argument throws
                // NullReferenceException here.
                var projectVariables = new TerraLoggaProjectVariables()
                {
                    SelectedGrower = settings.LastGrower,
                    SelectedFarm = settings.LastFarm,
                    SelectedField = settings.LastField
                };

                return projectVariables;
            }

            /// <summary>
            /// Raises the event with this instance as sender; the null-conditional call skips it
            /// when no handler is attached.
            /// </summary>
            protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
            {
                PropertyChanged?.Invoke(this, eventArgs);
            }
        }

        public LoggaProject_Export()
        {
            // RestoreFromCache runs on every new exporter, before any caller sets properties, so
            // values a caller assigns afterwards replace what it restored. Export calls
            // CacheUtil.CacheValues only after a successful export.
            CacheUtil.RestoreFromCache(this);
        }
        /// <summary>
        /// A public static field rather than a constant, so assigning it changes Extension and both
        /// filter properties for all instances.
        /// </summary>
        public static string DefaultExtension = ".TerraLoggaProject";

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }

        //for MachineUser
        public SensorLoggingMode SensorLoggingMode
        {
            get { return modeLogging; }
            set
            {
                // Changing the mode does not touch a project object that was already built;
                // exportSingle reads the mode when filtering points and again when it creates
                // TerraLoggaProjectVariables.
                if (modeLogging == value)
                    return;
                modeLogging = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(SensorLoggingMode)));
            }
        }

        public string Name
        {
            // Translation._ is called on each read, so the text is looked up again every time the
            // property is accessed.
            get { return Translation._("BRIROREN Agcloud"); }
        }
        public string Description
        {
            get { return Translation._("Exports a file of sensor data that BRIROREN Agcloud can import."); }
        }
        public string RequiredDescription
        {
            get { return Translation._("Sensor data, like EM data."); }
        }
        /// <summary>
        /// Warning and Error are only stored and announced here; nothing in this class sets them.
        /// </summary>
        private string _warning;
        public string Warning
        {
            get { return _warning; }
            set
            {
                if (string.Equals(_warning, value, StringComparison.Ordinal))
                    return;
                _warning = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Warning)));
            }
        }

        private string _error;
        public string Error
        {
            get { return _error; }
            set
            {
                if (string.Equals(_error, value, StringComparison.Ordinal))
                    return;
                _error = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Error)));
            }
        }
        string _client;
        /// <summary>
        /// Client, Farm and Field carry the Cache attribute and are the values passed through
        /// CacheUtil in the constructor and after an export; exportSingle writes them as the
        /// project's grower, farm and field.
        /// </summary>
        [Cache("Unnamed client")]
        public string Client {
            get { return _client; }
            set
            {
                if (string.Equals(_client, value, StringComparison.Ordinal))
                    return;
                _client = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Client)));
            }
        }
        string _farm;
        [Cache("Unnamed farm")]
        public string Farm {
            get { return _farm; }
            set
            {
                if (string.Equals(_farm, value, StringComparison.Ordinal))
                    return;
                _farm = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Farm)));
            }
        }
        string _field;
        [Cache("Unnamed field")]
        public string Field {
            get { return _field; }
            set
            {
                if (string.Equals(_field, value, StringComparison.Ordinal))
                    return;
                _field = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Field)));
            }
        }

        /// <summary>
        /// Built as a file-dialog filter: a label with the extension in parentheses, a bar, then
        /// "*" followed by the extension. Because it is computed on each read, it picks up later
        /// changes to DefaultExtension.
        /// </summary>
        public static string DefaultFileDialogFilter => "BRIROREN Agcloud (" + DefaultExtension + ")|*" + DefaultExtension;

        public string Extension => DefaultExtension;
        public string FileDialogFilter => DefaultFileDialogFilter;

        /// <summary>
        /// Only SupportsSurvey is true. InvalidMessage uses it to decide whether the survey extra
        /// data is checked, and the shared helpers receive this object as well.
        /// </summary>
        public bool SupportsRasters => false;
        public System.Collections.Generic.IEnumerable<SurfaceLayerTypesV2> SupportedRasters => Enumerable.Empty<SurfaceLayerTypesV2>();
        public bool SupportsLinework => false;
        public bool SupportsMarkers => false;
        public bool SupportsGuideLines => false;
        public bool SupportsImages => false;
        public bool SupportsSurvey => true;

        /// <summary>
        /// Returns null when export can go ahead; otherwise it returns the first failing message,
        /// in this order: the shared sanity check, then empty survey points, then an invalid UTM
        /// zone, then malformed extra data. utmNS is accepted but not examined here.
        /// </summary>
        public string InvalidMessage(System.Collections.Generic.IEnumerable<RasterStoreFast> rastersOrImages, System.Collections.Generic.IEnumerable<PointLabel> pointLabels, System.Collections.Generic.IEnumerable<LineworkPath> linework, System.Collections.Generic.IEnumerable<LineworkPath> guidanceLines, System.Collections.Generic.IEnumerable<XYZPoint> surveyPoints, int utmZone, string utmNS)
        {
            // The shared helper is given this exporter along with every input, and its non-null
            // message is returned before the checks below run.
            string sanityMsg = IExportHelpers.IsValidSanityCheck(this, rastersOrImages, pointLabels, linework, guidanceLines, surveyPoints, utmZone);
            if (sanityMsg != null) return sanityMsg;
            // Null and empty both fail, because Any() != true also covers the null result of the
            // null-conditional call.
            if (surveyPoints?.Any() != true) return Translation._("We require survey points to export.");
            if (!CoordsConvert.IsUtmZone(utmZone)) return Translation._("Somehow no UTM zone was set. This is likely a developer error.");
            // Because SupportsSurvey is always true, this check always runs once the earlier ones
            // pass.
            if (SupportsSurvey && !IExportHelpers.ValidateXYZPointExtraData(surveyPoints)) return Translation._("The survey data is malformed. Please report this to support");
            return null;
        }

        public bool Export(string outputPath, System.Collections.Generic.IEnumerable<RasterStoreFast> rastersOrImages = null, System.Collections.Generic.IEnumerable<PointLabel> markers = null, System.Collections.Generic.IEnumerable<LineworkPath> lineworks = null, System.Collections.Generic.IEnumerable<LineworkPath> guidanceLines = null, System.Collections.Generic.IEnumerable<XYZPoint> surveyPoints = null, int utmZone = 0, string utmNS = null, ProgressChangedEventHandler progressChanged = null, CancellationToken token = default)
        {
            // The counts are taken eagerly, enumerating each sequence once more before the export;
            // a null sequence gives a null count rather than zero. The using block disposes the
            // tracker on every exit, including a thrown exception.
            using (var trackFunc = Telemetry.TrackFunction(
                "Logga",
                "Export",
                token, 
                ("Raster count", rastersOrImages?.Count()),
                ("Linework count", lineworks?.Count()),
                ("GuidanceLines count", guidanceLines?.Count()),
                ("SurveyPoints count", surveyPoints?.Count())
            ))
            {
                try
                {
                    // Only the survey points and UTM values are passed on. A false result means
                    // validation failed or no points were given, and in that case no file is
                    // written.
                    var success = exportSingle(outputPath, surveyPoints, utmZone, utmNS);
                    if (success)
                    {
                        // Runs only after the file is written, so CacheValues is never called for
                        // a failed attempt.
                        CacheUtil.CacheValues(this);
                    }
                    trackFunc.Success = success;
                    return success;
                }
                catch (Exception ex)
                {
                    // The exception is recorded on the tracker and then rethrown with throw;,
                    // which keeps the original stack trace for callers.
                    trackFunc.TrackException(ex);
                    throw;
                }
            }
        }

        private bool exportSingle(string outputPath, System.Collections.Generic.IEnumerable<XYZPoint> surveyPoints = null, int utmZone = 0, string utmNS = null, ProgressChangedEventHandler progressChanged = null, CancellationToken token = default)
        {
            // A second validation with only the survey points and UTM values. Any failure returns
            // false without a message, so a caller that needs the reason has to use
            // InvalidMessage.
            if (!IExportHelpers.IsValid(this, null, null, null, null, surveyPoints, utmZone, utmNS))
                return false;
            // Also stops on an empty sequence, so no project file with an empty point list is
            // written from here.
            if (surveyPoints == null || !surveyPoints.Any())
                return false;

            // Relies on the numeric order of SensorLoggingMode: only modes declared with a value
            // above NothingGPS drop points whose Exports is null, while NothingGPS and lower
            // values keep every point. The Where is lazy, so the filter actually runs during the
            // loop below.
            if (this.SensorLoggingMode > SensorLoggingMode.NothingGPS)
            {
                surveyPoints = surveyPoints.Where(s => s.Exports != null);
            }

            List<XYZPoint> pointList = new List<XYZPoint>();

            foreach (XYZPoint dataPoint in surveyPoints)
            {
                // Each point is copied with only X, Y, Z and HasZ, and the result of AddR is used
                // as the stored copy, so Tag is set on the point in the list. Any other data on
                // the source point does not reach the file.
                var newPoint = pointList.AddR(new XYZPoint(dataPoint.X, dataPoint.Y, dataPoint.Z)
                {
                    HasZ = dataPoint.HasZ
                });
                // Points with null or empty Exports keep an unset Tag.
                if (dataPoint.Exports?.Any() == true)
                {
                    // The export values are joined in the enumeration order of Exports, separated
                    // by commas with no spaces; for values 12.5 and 3 the Tag reads "12.5,3", if
                    // ToStringInvariant prints them that way.
                    newPoint.Tag = string.Join(",", dataPoint.Exports.Select(c => c.Value.ToStringInvariant()));
                }
            }

            // Setting these values through the initializer marks the object changed, and
            // saveProject clears IsChanged after writing. CurrentWizardStep, FieldBoundaries and
            // BoundingBox keep their defaults.
            var projectVariables = new TerraLoggaProjectVariables
            {
                CurrentLoggingType = SensorLoggingMode,
                DataList = pointList,
                SelectedGrower = Client,
                SelectedField = Field,
                SelectedFarm = Farm,
                UtmZone = utmZone,
                UtmNS = utmNS
            };

            // Exceptions from saveProject, such as an unwritable path, pass up to Export, which
            // tracks and rethrows them; true is returned only when the write finished.
            saveProject(outputPath, projectVariables);
            return true;
        }

        /// <summary>
        /// Method to save a Logga project file.
        /// </summary>
        /// <param name="filename">string: Absolute filepath of where to save the Logga project file</param>
        /// <param name="loggaVariables">TerraLoggaProjectVariables: Class object that contains variables relevant to the Logga project</param>
        private void saveProject(string filename, TerraLoggaProjectVariables loggaVariables)
        {
            // Picks the column list by CurrentLoggingType. Each entry pairs a column name with a
            // .NET type name, since ToString on typeof(double) yields "System.Double". A mode not
            // listed here leaves ExtendedData as it was, which for an object built by exportSingle
            // is null.
            switch (loggaVariables.CurrentLoggingType)
            {
                //EM38 sensor
                case SensorLoggingMode.SW_EM38B:
                    // Every GPS case starts with the same ten GPS and time columns, from GpsTime
                    // to ComputerTime. This first sensor case then adds EmTime, two reading pairs,
                    // and instrument status columns from Voltage to TemperatureAlt.
                    loggaVariables.ExtendedData = new System.Collections.Generic.List<TwoStrings>
                    {
                        new TwoStrings("GpsTime", typeof(DateTime).ToString()),
                        new TwoStrings("LatitudeDD", typeof(double).ToString()),
                        new TwoStrings("LongitudeDD", typeof(double).ToString()),
                        new TwoStrings("GpsQuality", typeof(int).ToString()),
                        new TwoStrings("NumSats", typeof(int).ToString()),
                        new TwoStrings("DOP", typeof(double).ToString()),
                        new TwoStrings("Altitude", typeof(double).ToString()),
                        new TwoStrings("AltitudeUnits", typeof(string).ToString()),
                        new TwoStrings("DiffTime", typeof(double).ToString()),
                        new TwoStrings("ComputerTime", typeof(DateTime).ToString()),
                        new TwoStrings("EmTime", typeof(double).ToString()),
                        new TwoStrings("150cm", typeof(double).ToString()),
                        new TwoStrings("150cmInPhase", typeof(double).ToString()),
                        new TwoStrings("50cm", typeof(double).ToString()),
                        new TwoStrings("50cmInPhase", typeof(double).ToString()),
                        new TwoStrings("Voltage", typeof(double).ToString()),
                        new TwoStrings("Temperature", typeof(double).ToString()),
                        new TwoStrings("Pitch", typeof(double).ToString()),
                        new TwoStrings("Roll", typeof(double).ToString()),
                        new TwoStrings("AccelerationX", typeof(double).ToString()),
                        new TwoStrings("AccelerationY", typeof(double).ToString()),
                        new TwoStrings("AccelerationZ", typeof(double).ToString()),
                        new TwoStrings("MagneticFieldX", typeof(double).ToString()),
                        new TwoStrings("MagneticFieldY", typeof(double).ToString()),
                        new TwoStrings("MagneticFieldZ", typeof(double).ToString()),
                        new TwoStrings("TemperatureAlt", typeof(double).ToString()),
                    };
                    break;
                //EM38DD sensor
                case SensorLoggingMode.SW_EM38DD:
                    // Same layout as the case above, but with four reading pairs (80, 25, 160 and
                    // 50 cm) instead of two.
                    loggaVariables.ExtendedData = new System.Collections.Generic.List<TwoStrings>
                    {
                        new TwoStrings("GpsTime", typeof(DateTime).ToString()),
                        new TwoStrings("LatitudeDD", typeof(double).ToString()),
                        new TwoStrings("LongitudeDD", typeof(double).ToString()),
                        new TwoStrings("GpsQuality", typeof(int).ToString()),
                        new TwoStrings("NumSats", typeof(int).ToString()),
                        new TwoStrings("DOP", typeof(double).ToString()),
                        new TwoStrings("Altitude", typeof(double).ToString()),
                        new TwoStrings("AltitudeUnits", typeof(string).ToString()),
                        new TwoStrings("DiffTime", typeof(double).ToString()),
                        new TwoStrings("ComputerTime", typeof(DateTime).ToString()),
                        new TwoStrings("EmTime", typeof(double).ToString()),
                        new TwoStrings("80cm", typeof(double).ToString()),
                        new TwoStrings("80cmInPhase", typeof(double).ToString()),
                        new TwoStrings("25cm", typeof(double).ToString()),
                        new TwoStrings("25cmInPhase", typeof(double).ToString()),
                        new TwoStrings("160cm", typeof(double).ToString()),
                        new TwoStrings("160cmInPhase", typeof(double).ToString()),
                        new TwoStrings("50cm", typeof(double).ToString()),
                        new TwoStrings("50cmInPhase", typeof(double).ToString()),
                        new TwoStrings("Voltage", typeof(double).ToString()),
                        new TwoStrings("Temperature", typeof(double).ToString()),
                        new TwoStrings("Pitch", typeof(double).ToString()),
                        new TwoStrings("Roll", typeof(double).ToString()),
                        new TwoStrings("AccelerationX", typeof(double).ToString()),
                        new TwoStrings("AccelerationY", typeof(double).ToString()),
                        new TwoStrings("AccelerationZ", typeof(double).ToString()),
                        new TwoStrings("MagneticFieldX", typeof(double).ToString()),
                        new TwoStrings("MagneticFieldY", typeof(double).ToString()),
                        new TwoStrings("MagneticFieldZ", typeof(double).ToString()),
                        new TwoStrings("TemperatureAlt", typeof(double).ToString()),
                    };
                    break;
                //EM31 sensor
                case SensorLoggingMode.SW_EM31:
                    // Adds the 300 cm and 100 cm pairs after the 150 cm and 50 cm pairs used in
                    // the first case.
                    loggaVariables.ExtendedData = new System.Collections.Generic.List<TwoStrings>
                    {
                        new TwoStrings("GpsTime", typeof(DateTime).ToString()),
                        new TwoStrings("LatitudeDD", typeof(double).ToString()),
                        new TwoStrings("LongitudeDD", typeof(double).ToString()),
                        new TwoStrings("GpsQuality", typeof(int).ToString()),
                        new TwoStrings("NumSats", typeof(int).ToString()),
                        new TwoStrings("DOP", typeof(double).ToString()),
                        new TwoStrings("Altitude", typeof(double).ToString()),
                        new TwoStrings("AltitudeUnits", typeof(string).ToString()),
                        new TwoStrings("DiffTime", typeof(double).ToString()),
                        new TwoStrings("ComputerTime", typeof(DateTime).ToString()),
                        new TwoStrings("EmTime", typeof(double).ToString()),
                        new TwoStrings("150cm", typeof(double).ToString()),
                        new TwoStrings("150cmInPhase", typeof(double).ToString()),
                        new TwoStrings("50cm", typeof(double).ToString()),
                        new TwoStrings("50cmInPhase", typeof(double).ToString()),
                        new TwoStrings("300cm", typeof(double).ToString()),
                        new TwoStrings("300cmInPhase", typeof(double).ToString()),
                        new TwoStrings("100cm", typeof(double).ToString()),
                        new TwoStrings("100cmInPhase", typeof(double).ToString()),
                        new TwoStrings("Voltage", typeof(double).ToString()),
                        new TwoStrings("Temperature", typeof(double).ToString()),
                        new TwoStrings("Pitch", typeof(double).ToString()),
                        new TwoStrings("Roll", typeof(double).ToString()),
                        new TwoStrings("AccelerationX", typeof(double).ToString()),
                        new TwoStrings("AccelerationY", typeof(double).ToString()),
                        new TwoStrings("AccelerationZ", typeof(double).ToString()),
                        new TwoStrings("MagneticFieldX", typeof(double).ToString()),
                        new TwoStrings("MagneticFieldY", typeof(double).ToString()),
                        new TwoStrings("MagneticFieldZ", typeof(double).ToString()),
                        new TwoStrings("TemperatureAlt", typeof(double).ToString()),
                    };
                    break;
                //EM31 RTK sensor
                case SensorLoggingMode.SW_EM31_RTK:
                    // Extends the previous list with 600 cm and 250 cm pairs, giving six reading
                    // pairs before the status columns.
                    loggaVariables.ExtendedData = new System.Collections.Generic.List<TwoStrings>
                    {
                        new TwoStrings("GpsTime", typeof(DateTime).ToString()),
                        new TwoStrings("LatitudeDD", typeof(double).ToString()),
                        new TwoStrings("LongitudeDD", typeof(double).ToString()),
                        new TwoStrings("GpsQuality", typeof(int).ToString()),
                        new TwoStrings("NumSats", typeof(int).ToString()),
                        new TwoStrings("DOP", typeof(double).ToString()),
                        new TwoStrings("Altitude", typeof(double).ToString()),
                        new TwoStrings("AltitudeUnits", typeof(string).ToString()),
                        new TwoStrings("DiffTime", typeof(double).ToString()),
                        new TwoStrings("ComputerTime", typeof(DateTime).ToString()),
                        new TwoStrings("EmTime", typeof(double).ToString()),
                        new TwoStrings("150cm", typeof(double).ToString()),
                        new TwoStrings("150cmInPhase", typeof(double).ToString()),
                        new TwoStrings("50cm", typeof(double).ToString()),
                        new TwoStrings("50cmInPhase", typeof(double).ToString()),
                        new TwoStrings("300cm", typeof(double).ToString()),
                        new TwoStrings("300cmInPhase", typeof(double).ToString()),
                        new TwoStrings("100cm", typeof(double).ToString()),
                        new TwoStrings("100cmInPhase", typeof(double).ToString()),
                        new TwoStrings("600cm", typeof(double).ToString()),
                        new TwoStrings("600cmInPhase", typeof(double).ToString()),
                        new TwoStrings("250cm", typeof(double).ToString()),
                        new TwoStrings("250cmInPhase", typeof(double).ToString()),
                        new TwoStrings("Voltage", typeof(double).ToString()),
                        new TwoStrings("Temperature", typeof(double).ToString()),
                        new TwoStrings("Pitch", typeof(double).ToString()),
                        new TwoStrings("Roll", typeof(double).ToString()),
                        new TwoStrings("AccelerationX", typeof(double).ToString()),
                        new TwoStrings("AccelerationY", typeof(double).ToString()),
                        new TwoStrings("AccelerationZ", typeof(double).ToString()),
                        new TwoStrings("MagneticFieldX", typeof(double).ToString()),
                        new TwoStrings("MagneticFieldY", typeof(double).ToString()),
                        new TwoStrings("MagneticFieldZ", typeof(double).ToString()),
                        new TwoStrings("TemperatureAlt", typeof(double).ToString()),
                    };
                    break;
                //Pulsed-EMI sensor
                case SensorLoggingMode.SW_TDA_RTK:
                    // Has no EmTime column. After the shared GPS columns come two reading pairs, a
                    // temperature column whose name carries its unit, and then Marker and Mode,
                    // all typed as double.
                    loggaVariables.ExtendedData = new System.Collections.Generic.List<TwoStrings>
                    {
                        new TwoStrings("GpsTime", typeof(DateTime).ToString()),
                        new TwoStrings("LatitudeDD", typeof(double).ToString()),
                        new TwoStrings("LongitudeDD", typeof(double).ToString()),
                        new TwoStrings("GpsQuality", typeof(int).ToString()),
                        new TwoStrings("NumSats", typeof(int).ToString()),
                        new TwoStrings("DOP", typeof(double).ToString()),
                        new TwoStrings("Altitude", typeof(double).ToString()),
                        new TwoStrings("AltitudeUnits", typeof(string).ToString()),
                        new TwoStrings("DiffTime", typeof(double).ToString()),
                        new TwoStrings("ComputerTime", typeof(DateTime).ToString()),
                        new TwoStrings("50cm", typeof(double).ToString()),
                        new TwoStrings("50cmInPhase", typeof(double).ToString()),
                        new TwoStrings("100cm", typeof(double).ToString()),
                        new TwoStrings("100cmInPhase", typeof(double).ToString()),
                        new TwoStrings("Temperature[C]", typeof(double).ToString()),
                        new TwoStrings("Marker", typeof(double).ToString()),
                        new TwoStrings("Mode", typeof(double).ToString()),
                    };
                    break;
                //SBA IV RTK sensor
                case SensorLoggingMode.SW_SBA_IV_RTK:
                    // The shortest sensor list: the shared GPS block plus two columns for depth
                    // and transducer offset.
                    loggaVariables.ExtendedData = new System.Collections.Generic.List<TwoStrings>
                    {
                        new TwoStrings("GpsTime", typeof(DateTime).ToString()),
                        new TwoStrings("LatitudeDD", typeof(double).ToString()),
                        new TwoStrings("LongitudeDD", typeof(double).ToString()),
                        new TwoStrings("GpsQuality", typeof(int).ToString()),
                        new TwoStrings("NumSats", typeof(int).ToString()),
                        new TwoStrings("DOP", typeof(double).ToString()),
                        new TwoStrings("Altitude", typeof(double).ToString()),
                        new TwoStrings("AltitudeUnits", typeof(string).ToString()),
                        new TwoStrings("DiffTime", typeof(double).ToString()),
                        new TwoStrings("ComputerTime", typeof(DateTime).ToString()),
                        new TwoStrings("DepthInMeters", typeof(double).ToString()),
                        new TwoStrings("OffsetFromTranducer", typeof(double).ToString()),
                    };
                    break;
                //base gps
                case SensorLoggingMode.NothingGPS:
                    // GPS only: just the ten shared columns.
                    loggaVariables.ExtendedData = new System.Collections.Generic.List<TwoStrings>
                    {
                        new TwoStrings("GpsTime", typeof(DateTime).ToString()),
                        new TwoStrings("LatitudeDD", typeof(double).ToString()),
                        new TwoStrings("LongitudeDD", typeof(double).ToString()),
                        new TwoStrings("GpsQuality", typeof(int).ToString()),
                        new TwoStrings("NumSats", typeof(int).ToString()),
                        new TwoStrings("DOP", typeof(double).ToString()),
                        new TwoStrings("Altitude", typeof(double).ToString()),
                        new TwoStrings("AltitudeUnits", typeof(string).ToString()),
                        new TwoStrings("DiffTime", typeof(double).ToString()),
                        new TwoStrings("ComputerTime", typeof(DateTime).ToString()),
                    };
                    break;
                //no gps
                case SensorLoggingMode.NothingNoGPS:
                    // No columns are set, so ExtendedData stays null and XmlSerializer leaves it
                    // out of the file.
                    break;
            }

            // An existing file is deleted before writing, so if serialization then throws, the old
            // file is already gone and a partial new one may remain.
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }

            // XmlSerializer writes every public read/write property and field not marked
            // XmlIgnore. The file therefore holds the names, logging type, wizard step,
            // boundaries, ExtendedData, DataListString and the UTM values, while DataList,
            // DataMin, DataMax, BoundingBox and IsChanged are left out.
            var serializer = new XmlSerializer(typeof(TerraLoggaProjectVariables));
            // A StreamWriter given only a path creates the file and writes UTF-8; the using block
            // flushes and closes it even when Serialize throws.
            using (TextWriter writer = new StreamWriter(filename))
            {
                serializer.Serialize(writer, loggaVariables);
            }
            // Reached only after a complete write, so IsChanged stays true if serialization
            // failed.
            loggaVariables.IsChanged = false;
        }
    }
}
