/*
 * Holds every user setting of the guidance app in one observable object and persists it as XML.
 * Most properties route their writes through the base class's setValue, so the UI is notified of
 * changes. The unit properties, the colour schemes, telemetry and button size also write through
 * to shared singletons or static state. Load picks the first existing file and deserializes it,
 * retrying on failure, and falls back to defaults if none exists. Save rewrites the whole file
 * without MaxChangeFromAsApplied, while SaveSingleElement patches one element in place without
 * going through the serializer. Setting Language also switches the process-wide culture through
 * SelectCulture.
 */
using CommonLib;
using CommonLib.Comms;
using CommonLib.HelperCode;
using static CommonLib.HelperCode.FileHelpers;
using CommonLib.HelperCode.IO;
using MapLib;

using WelveRix.Helpers;

using NGettext;
using NGettext.Wpf;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;

using static NGettext.Wpf.Translation;

using XmlSerializer = System.Xml.Serialization.XmlSerializer;

namespace WelveRix.Models;

/// <summary>
/// Serialized with XmlSerializer, so every public property with both a getter and a setter is
/// written and read back unless it is marked XmlIgnore. The constructor therefore runs on every
/// load.
/// </summary>
[Serializable]
public class LorvaLioSettings : NotifyPropertyChanged
{
    /// <summary>
    /// Creates a new settings object, with reasonable defaults.
    /// </summary>
    public LorvaLioSettings()
    {
        // Each unit property is assigned its own current value. The value is read from
        // MeasurementSettings.Instance and written back through the setter, which raises a change
        // notification for each unit property as soon as the object exists.
        AreaType = AreaType;
        VolumeType = VolumeType;
        WaterDepthType = WaterDepthType;
        IrrigationVolumeType = IrrigationVolumeType;
        LengthType = LengthType;

        // Runs on every construction, including deserialization in Load and the throwaway default
        // instance built by ResetToDefaults.
        DiagnosticsLogger.Setup(Path.Combine(GlobalProperties.GlobalSettingsPath, "Logs"), GlobalProperties.ApplicationName.Description(), null);
    }

    /// <summary>
    /// Stays null until Implement is first read or set. The getter always returns a non-null
    /// profile.
    /// </summary>
    ImplementProfile _lastImplementProfile;

    [XmlElement("LastImplementProfile")]
    public ImplementProfile Implement
    {
        // Creates the profile on first read, so the flat properties below can write into it even
        // while XML is still being read.
        get => _lastImplementProfile ?? (_lastImplementProfile = new ImplementProfile());
        set => setValue(ref _lastImplementProfile, value);
    }

    #region Implement settings mapped to their former elements

    /// <summary>
    /// These flat properties write straight through to the same Implement object, under the element
    /// names an older flat layout used. If a file has both the LastImplementProfile element and
    /// these flat elements, whichever is read later decides the value, because the profile element
    /// replaces the whole object.
    /// </summary>
    [XmlElement("MaximumBladeClearance")]
    public double 一MaximumBladeClearance
    {
        get => Implement.MaximumBladeClearance;
        set => Implement.MaximumBladeClearance = value;
    }

    [XmlElement("LookAheadTime")]
    public double 一LookAheadTime
    {
        get => Implement.LookAheadTime;
        set => Implement.LookAheadTime = value;
    }

    [XmlElement("ImplementConfiguration")]
    public ImplementConfiguration 一ImplementConfiguration
    {
        get => Implement.ImplementConfiguration;
        set => Implement.ImplementConfiguration = value;
    }

    [XmlElement("Implement1Width")]
    public double 一Implement1Width
    {
        get => Implement.Implement1Width;
        set => Implement.Implement1Width = value;
    }

    [XmlElement("Implement2Width")]
    public double 一Implement2Width
    {
        get => Implement.Implement2Width;
        set => Implement.Implement2Width = value;
    }

    [XmlElement("Implement3Width")]
    public double 一Implement3Width
    {
        get => Implement.Implement3Width;
        set => Implement.Implement3Width = value;
    }

    [XmlElement("TryUseTractorGPSInCollection")]
    public bool 一TryUseTractorGPSInCollection
    {
        get => Implement.TryUseTractorGPSInCollection;
        set => Implement.TryUseTractorGPSInCollection = value;
    }

    [XmlElement("OutputCrossSlopeCommands")]
    public bool 一OutputCrossSlopeCommands
    {
        get => Implement.OutputCrossSlopeCommands;
        set => Implement.OutputCrossSlopeCommands = value;
    }

    [XmlElement("CrossSlopeNudgeIncrement")]
    public double 一CrossSlopeNudgeIncrement
    {
        get => Implement.CrossSlopeNudgeIncrement;
        set => Implement.CrossSlopeNudgeIncrement = value;
    }

    /// <summary>
    /// The element name differs from the property it maps to. Files keep using the element name as
    /// written here.
    /// </summary>
    [XmlElement("IGradeVersion")]
    public GpsType 一GPSType
    {
        get => Implement.GPSType;
        set => Implement.GPSType = value;
    }

    [XmlElement("DozerModeIsActive")]
    public bool 一DozerModeIsActive
    {
        get => Implement.DozerModeIsActive;
        // The setter discards its input. The value is written out on save, but a loaded value
        // never reaches Implement, so Implement keeps its own DozerModeIsActive.
        set { }
    }

    [XmlElement("DozerModeLiftInReverse")]
    public bool 一DozerModeLiftInReverse
    {
        get => Implement.DozerModeLiftInReverse;
        set => Implement.DozerModeLiftInReverse = value;
    }

    [XmlElement("DozerModeLiftInReverseHeight")]
    public double 一DozerModeLiftInReverseHeight
    {
        get => Implement.DozerModeLiftInReverseHeight;
        set => Implement.DozerModeLiftInReverseHeight = value;
    }

    [XmlElement("DozerModeBladeToRotatePointDistance")]
    public double 一DozerModeBladeToRotatePointDistance
    {
        get => Implement.DozerModeBladeToRotatePointDistance;
        set => Implement.DozerModeBladeToRotatePointDistance = value;
    }

    [XmlElement("BladePositioner")]
    public BladePositionAlgorithm 一BladePositioner
    {
        get => Implement.BladePositioner;
        set => Implement.BladePositioner = value;
    }

    [XmlElement("BladeControlFraction")]
    public double 一BladeControlFraction
    {
        get => Implement.BladeControlFraction;
        set => Implement.BladeControlFraction = value;
    }

    [XmlElement("BladeControlDistance")]
    public double 一BladeControlDistance
    {
        get => Implement.BladeControlDistance;
        set => Implement.BladeControlDistance = value;
    }

    #endregion

    /// <summary>
    /// Both timestamps default to the UTC time the object was created. A fresh or reset instance
    /// therefore counts as just checked and just updated.
    /// </summary>
    public DateTime LastCheckedForUpdate { get; set; } = DateTime.UtcNow;
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;

    double _gpsTimeout = 5.0;
    public double GpsIdleTimeout
    {
        get => _gpsTimeout;
        set => setValue(ref _gpsTimeout, value);
    }

    string _rootSaveFolder = string.Empty;
    public string RootSaveFolder
    {
        // Falls back to the managed project folder when nothing is stored or the stored folder no
        // longer exists. The stored path itself is kept, so it takes effect again if the folder
        // reappears.
        get => string.IsNullOrEmpty(_rootSaveFolder) || !Directory.Exists(_rootSaveFolder) ? GlobalProperties.ManagedTCIFilesPath : _rootSaveFolder;
        set => setValue(ref _rootSaveFolder, value);
    }

    double _gpsRtkTimeout = 30.0;
    public double GpsRtkTimeout
    {
        get => _gpsRtkTimeout;
        set => setValue(ref _gpsRtkTimeout, value);
    }

    double _gpsMaxVDOP = 2.0;
    public double GpsMaxVDOP
    {
        get => _gpsMaxVDOP;
        set => setValue(ref _gpsMaxVDOP, value);
    }

    int _gpsMinSatelliteCount = 7;
    public int GpsMinSatelliteCount
    {
        get => _gpsMinSatelliteCount;
        set => setValue(ref _gpsMinSatelliteCount, value);
    }

    bool _hasOptedIntoEarlyAccess;
    public bool HasOptedIntoEarlyAccess
    {
        get => _hasOptedIntoEarlyAccess;
        set => setValue(ref _hasOptedIntoEarlyAccess, value);
    }

    /// <summary>
    /// Persisted in the settings file, unlike the legacy list below, which is marked XmlIgnore and
    /// starts empty after every load.
    /// </summary>
    List<String> _storedTciProjectFilenames = new List<string>();
    public List<String> StoredTciProjectFilenames
    {
        get => _storedTciProjectFilenames;
        set => setValue(ref _storedTciProjectFilenames, value);
    }

    List<String> _storedLegacyProjectFilenames = new List<string>();
    [XmlIgnore]
    public List<string> StoredLegacyProjectFilenames
    {
        get => _storedLegacyProjectFilenames;
        set => setValue(ref _storedLegacyProjectFilenames, value);
    }

    public bool IgnoreCuts
    {
        get => _ignoreCuts;
        set => setValue(ref _ignoreCuts, value);
    }
    bool _ignoreCuts;

    public RawDataModes? LastCollectionMode
    {
        get => _lastCollectionMode;
        set => setValue(ref _lastCollectionMode, value);
    }
    RawDataModes? _lastCollectionMode;

    /// <summary>
    /// A plain auto-property, so changing it raises no change notification.
    /// </summary>
    public bool IsFullScreen { get; set; } = true;

    bool _hideImplementationButtons = true;
    public bool HideImplementationButtons
    {
        get => _hideImplementationButtons;
        set => setValue(ref _hideImplementationButtons, value);
    }

    bool _showSurfaceGridLines = true;
    public bool ShowSurfaceGridLines
    {
        get => _showSurfaceGridLines;
        set => setValue(ref _showSurfaceGridLines, value);
    }

    bool _showZoomButtons;
    public bool ShowZoomButtons
    {
        get => _showZoomButtons;
        set => setValue(ref _showZoomButtons, value);
    }

    bool _showProjectSwapperButton;
    public bool ShowProjectSwapperButton
    {
        get => _showProjectSwapperButton;
        set => setValue(ref _showProjectSwapperButton, value);
    }

    bool _beepOnCollectionLog;
    public bool BeepOnCollectionLog
    {
        get => _beepOnCollectionLog;
        set => setValue(ref _beepOnCollectionLog, value);
    }

    double _nudgeIncrement = 0.005;
    public double NudgeIncrement
    {
        get => _nudgeIncrement;
        set => setValue(ref _nudgeIncrement, value);
    }

    public LorvaLioMaxTotalCutFillTypes MaxTotalCutFillType
    {
        get => _maxTotalCutFillType;
        set => setValue(ref _maxTotalCutFillType, value);
    }
    LorvaLioMaxTotalCutFillTypes _maxTotalCutFillType;

    public bool LimitFillIsEnabled
    {
        get => _limitFillIsEnabled;
        set => setValue(ref _limitFillIsEnabled, value);
    }
    bool _limitFillIsEnabled;

    public bool LimitCutIsEnabled
    {
        get => _limitCutIsEnabled;
        set => setValue(ref _limitCutIsEnabled, value);
    }
    bool _limitCutIsEnabled;

    public double MaxChangeFromAsApplied
    {
        get => Math.Abs(_maxChangeFromAsApplied);
        set
        {
            // A zero input is ignored outright. Negative input is clamped to 0 and then applied,
            // so it clears both cut and fill limits.
            if (value == 0) return;
            value = value < 0 ? 0 : value;
            // The combined field is always reset to 0, with a notification, before the value is
            // spread to the cut and fill limits. After setting 0.3, for example, this property
            // reads 0 while cut and fill both read 0.3. Save leaves this element out, but older
            // files that contain it still feed both limits on load.
            setValue(ref _maxChangeFromAsApplied, 0, "MaxChangeFromAsApplied"); // sneakily set the old value
            MaxCutChangeFromAsApplied = value;
            MaxFillChangeFromAsApplied = value;
        }
    }
    double _maxChangeFromAsApplied;


    public double MaxCutChangeFromAsApplied
    {
        get => Math.Abs(_maxCutChangeFromAsApplied);
        // Stored as a magnitude, so setting -0.2 stores and returns 0.2.
        set => setValue(ref _maxCutChangeFromAsApplied, Math.Abs(value));
    }
    double _maxCutChangeFromAsApplied;


    public double MaxFillChangeFromAsApplied
    {
        get => Math.Abs(_maxFillChangeFromAsApplied);
        set => setValue(ref _maxFillChangeFromAsApplied, Math.Abs(value));
    }
    double _maxFillChangeFromAsApplied;

    /// <summary>
    /// The default pixel size depends on which application is running: 1 for ControlFlow and 2 for
    /// anything else.
    /// </summary>
    double _surfacePixelSize = GlobalProperties.ApplicationName == SolroraSoftwareNames.ControlFlow ? 1 : 2;
    public double SurfacePixelSize
    {
        get => _surfacePixelSize;
        set => setValue(ref _surfacePixelSize, value);
    }

    double _offMapDistanceInMeters = 10;
    /// <summary>
    /// Not persisted, so it returns to 10 on every load.
    /// </summary>
    [XmlIgnore]
    public double OffMapDistanceInMeters
    {
        get => _offMapDistanceInMeters;
        set => setValue(ref _offMapDistanceInMeters, value);
    }

    /// <summary>
    /// Default autosave file, kept in the temp folder.
    /// </summary>
    [XmlIgnore]
    public static string DefaultAutosavePath => Path.Combine(TempPath, "Autosave.tci");

    /// <summary>
    /// Reading this property creates the directory if it is missing, so every caller gets a folder
    /// that exists. DefaultAutosavePath relies on this.
    /// </summary>
    [XmlIgnore]
    public static string TempPath
    {
        get
        {
            var dir = Path.Combine(GlobalProperties.GlobalSettingsPath, "Temp");
            if (!Directory.Exists(dir))
            {
                FileHelpers.Permissions.CreateDirectoryPermissive(dir);
            }
            return dir;
        }
    }

    [XmlIgnore]
    public static string ErrorLogsPath
    {
        get
        {
            // Like TempPath, this getter creates the folder on first access.
            var dir = Path.Combine(GlobalProperties.GlobalSettingsPath, "ErrorLogs");
            if (!Directory.Exists(dir))
            {
                FileHelpers.Permissions.CreateDirectoryPermissive(dir);
            }
            return dir;
        }
    }



    #region GPS Settings
    /// <summary>
    /// Serial settings for the GPS receiver. The defaults are COM1 at 115200 baud, 8 data bits, no
    /// parity, one stop bit and no handshake.
    /// </summary>
    string _selectedComPort = "COM1";
    public string SelectedComPort
    {
        get => _selectedComPort;
        set => setValue(ref _selectedComPort, value);
    }

    int _selectedBaudRate = 115200;
    public int SelectedBaudRate
    {
        get => _selectedBaudRate;
        set => setValue(ref _selectedBaudRate, value);
    }

    int _selectedDataBits = 8;
    public int SelectedDataBits
    {
        get => _selectedDataBits;
        set => setValue(ref _selectedDataBits, value);
    }

    Parity _selectedParity = Parity.None;
    public Parity SelectedParity
    {
        get => _selectedParity;
        set => setValue(ref _selectedParity, value);
    }

    StopBits _selectedStopBits = StopBits.One;
    public StopBits SelectedStopBits
    {
        get => _selectedStopBits;
        set => setValue(ref _selectedStopBits, value);
    }

    Handshake _selectedHandshake = Handshake.None;
    public Handshake SelectedHandshake
    {
        get => _selectedHandshake;
        set => setValue(ref _selectedHandshake, value);
    }

    #endregion

    #region Sensors Settings
    /// <summary>
    /// The sensor port has its own set of serial settings with the same defaults as the GPS port,
    /// so the two can point at different devices.
    /// </summary>
    string _selectedSensorComPort = "COM1";
    public string SelectedSensorComPort
    {
        get => _selectedSensorComPort;
        set => setValue(ref _selectedSensorComPort, value);
    }

    int _selectedSensorBaudRate = 115200;
    public int SelectedSensorBaudRate
    {
        get => _selectedSensorBaudRate;
        set => setValue(ref _selectedSensorBaudRate, value);
    }

    int _selectedSensorDataBits = 8;
    public int SelectedSensorDataBits
    {
        get => _selectedSensorDataBits;
        set => setValue(ref _selectedSensorDataBits, value);
    }

    Parity _selectedSensorParity = Parity.None;
    public Parity SelectedSensorParity
    {
        get => _selectedSensorParity;
        set => setValue(ref _selectedSensorParity, value);
    }

    StopBits _selectedSensorStopBits = StopBits.One;
    public StopBits SelectedSensorStopBits
    {
        get => _selectedSensorStopBits;
        set => setValue(ref _selectedSensorStopBits, value);
    }

    Handshake _selectedSensorHandshake = Handshake.None;
    public Handshake SelectedSensorHandshake
    {
        get => _selectedSensorHandshake;
        set => setValue(ref _selectedSensorHandshake, value);
    }
    #endregion

    /// <summary>
    /// Static, so every instance shares one table of smoothing names and percentages. It is never
    /// written to the settings file.
    /// </summary>
    [XmlIgnore]
    static ObservableDictionary<string, double> _smoothingStrength = new ObservableDictionary<string, double>
    {
        new KeyValuePair<string, double>("Low", 10),
        new KeyValuePair<string, double>("Medium", 50),
        new KeyValuePair<string, double>("High", 100),
        new KeyValuePair<string, double>("Extreme", 500),
    };

    /// <summary>
    /// The percentage smoothing that should take place when smoothing a model
    /// </summary>
    [XmlIgnore]
    public static ObservableDictionary<string, double> SmoothingStrength
    {
        get => _smoothingStrength;
        set => _smoothingStrength = value;
    }

    /// <summary>
    /// An instance view of the static table, so XAML bindings that need an instance property can
    /// use it.
    /// </summary>
    [XmlIgnore]
    public ObservableDictionary<string, double> SmoothingStrengthBinder => _smoothingStrength;
    public LorvaLioCutFillColorSchemesV2 CutFillColorSchemeV2
    {
        get => _cutFillColorSchemeV2;
        set
        {
            setValue(ref _cutFillColorSchemeV2, value);
            // The choice is pushed to the shared colour scheme singleton on every assignment, even
            // when the value does not change, and also while the file is being deserialized.
            ColorSchemeSettings.Instance.CutFillColorScheme = value;
        }
    }
    LorvaLioCutFillColorSchemesV2 _cutFillColorSchemeV2;

    public bool ButtonBackgroundIsTransparent
    {
        // Derived from ButtonBackgroundColor. Setting false always selects Grey, so any other
        // colour is replaced. Since this property is serialized too, whichever of the two elements
        // is read later wins on load.
        get => ButtonBackgroundColor == LorvaLioButtonBackgroundColor.Transparent;
        set => ButtonBackgroundColor = value ? LorvaLioButtonBackgroundColor.Transparent : LorvaLioButtonBackgroundColor.Grey;
    }

    public LorvaLioButtonBackgroundColor ButtonBackgroundColor
    {
        get => _buttonBackgroundColor;
        // Notifies both properties, because the transparent flag is computed from the colour.
        set => setValue(ref _buttonBackgroundColor, value, nameof(ButtonBackgroundColor), nameof(ButtonBackgroundIsTransparent));
    }
    LorvaLioButtonBackgroundColor _buttonBackgroundColor;

    public void RefreshButtonBackgroundColor()
    {
        // Raises a change notification without changing the value, so bound views re-read the
        // colour.
        onPropertyChanged(nameof(ButtonBackgroundColor));
    }

    bool _showShortcutText;
    /// <summary>
    /// Not persisted, so shortcut text is hidden again after every load.
    /// </summary>
    [XmlIgnore]
    public bool ShowShortcutText
    {
        get => _showShortcutText;
        set => setValue(ref _showShortcutText, value);
    }

    /// <summary>
    /// The color scheme that is used on the embedded map
    /// </summary>
    public LorvaLioSurfaceColorSchemesV2 SurfaceColorSchemeV2
    {
        get => _surfaceColorSchemeV2;
        set
        {
            setValue(ref _surfaceColorSchemeV2, value);
            // Like the cut/fill scheme, the value is mirrored into the colour scheme singleton on
            // every set.
            ColorSchemeSettings.Instance.SurfaceColorSchemeV2 = value;
        }
    }
    LorvaLioSurfaceColorSchemesV2 _surfaceColorSchemeV2;

    /// <summary>
    /// Still read and written in XML alongside CutFillColorSchemeV2.
    /// </summary>
    [Obsolete("This property is obsolete as of T3C2.0. Use CutFillColorSchemeV2 instead.")]
    public LorvaLioCutFillColorSchemes CutFillColorScheme
    {
        get => _cutFillColorScheme;
        set => setValue(ref _cutFillColorScheme, value);
    }
    LorvaLioCutFillColorSchemes _cutFillColorScheme;


    public SlopeDisplayTypes SlopeDisplay
    {
        get => _slopeDisplay;
        set => setValue(ref _slopeDisplay, value);
    }
    SlopeDisplayTypes _slopeDisplay;

    #region Auto Backup

    Intensities _autobackupSaveFrequency = Intensities.Low;
    public Intensities AutobackupSaveFrequency
    {
        get => _autobackupSaveFrequency;
        set => setValue(ref _autobackupSaveFrequency, value);
    }

    #endregion

    public AreaTypes AreaType
    {
        // The unit properties have no backing field. They read and write
        // MeasurementSettings.Instance, so all code that reads units sees the same choice. Every
        // assignment raises a notification, even when the value is unchanged.
        get => MeasurementSettings.Instance.AreaType;
        set
        {
            MeasurementSettings.Instance.AreaType = value;
            onPropertyChanged(nameof(AreaType));
        }
    }

    public SolidVolumeTypes VolumeType
    {
        get => MeasurementSettings.Instance.SolidVolumeType;
        set
        {
            MeasurementSettings.Instance.SolidVolumeType = value;
            // The formatted cost is shown in volume units, so it also has to refresh when the
            // volume unit changes.
            onPropertyChanged(nameof(VolumeType), nameof(EstimatedCostUser));
        }
    }

    public LengthTypes LengthType
    {
        get => MeasurementSettings.Instance.LengthType;
        set
        {
            MeasurementSettings.Instance.LengthType = value;
            onPropertyChanged(nameof(LengthType));
        }
    }

    public LengthTypes WaterDepthType
    {
        get => MeasurementSettings.Instance.WaterDepthType;
        set
        {
            MeasurementSettings.Instance.WaterDepthType = value;
            onPropertyChanged(nameof(WaterDepthType));
        }
    }

    public LiquidVolumeTypes IrrigationVolumeType
    {
        get => MeasurementSettings.Instance.IrrigationVolumeType;
        set
        {
            MeasurementSettings.Instance.IrrigationVolumeType = value;
            onPropertyChanged(nameof(IrrigationVolumeType));
        }
    }

    /// <summary>
    /// Computed from the current unit choice and never persisted.
    /// </summary>
    [XmlIgnore]
    public string VolumeUnitAbbreviation => Units.CurrentSolidVolumeUnitAbbreviation();

    public string LastGrower
    {
        get => _lastGrower;
        set => setValue(ref _lastGrower, value);
    }
    string _lastGrower;

    public string LastFarm
    {
        get => _lastFarm;
        set => setValue(ref _lastFarm, value);
    }
    string _lastFarm;

    public string LastField
    {
        get => _lastField;
        set => setValue(ref _lastField, value);
    }
    string _lastField;

    public bool ImplementOutputControl
    {
        get => _implementOutputControl;
        set => setValue(ref _implementOutputControl, value);
    }
    bool _implementOutputControl;

    public double EstimatedCost
    {
        get => _estimatedCost;
        // Stored as the internal value. EstimatedCostUser is the text form shown to the user, so
        // both are notified together.
        set => setValue(ref _estimatedCost, value, nameof(EstimatedCost), nameof(EstimatedCostUser));
    }
    double _estimatedCost;

    public string EstimatedCostUser
    {
        get
        {
            // Zero shows the translated word "off". Otherwise the stored value goes through
            // CubicMeters2ChosenVolumeUnits and is formatted with the culture's currency digit
            // count as the override, so CustomCurrencyDecimals has no effect on this string.
            return EstimatedCost == 0 ? _("off") : Convert2CustomCurrency(Units.CubicMeters2ChosenVolumeUnits(EstimatedCost), CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits);
        }
        set
        {
            // Parses with the current culture. Text that does not parse, such as "off", is
            // silently ignored. A parsed number is converted back with
            // ChosenVolumeUnits2CubicMeters before it is stored.
            if (double.TryParse(value, out var cost))
            {
                setValue(ref _estimatedCost, Units.ChosenVolumeUnits2CubicMeters(cost), nameof(EstimatedCost), nameof(EstimatedCostUser));
            }
        }
    }

    /// <summary>
    /// Every currency-related setter also notifies EstimatedCostUser, because that string is built
    /// from these values.
    /// </summary>
    public bool UseCustomCurrency
    {
        get => _useCustomCurrency;
        set => setValue(ref _useCustomCurrency, value, nameof(UseCustomCurrency), nameof(EstimatedCostUser));
    }
    bool _useCustomCurrency;

    public string CustomCurrencyBefore
    {
        get => _customCurrencyBefore;
        set => setValue(ref _customCurrencyBefore, value, nameof(CustomCurrencyBefore), nameof(EstimatedCostUser));
    }
    string _customCurrencyBefore = string.Empty;

    public string CustomCurrencyAfter
    {
        get => _customCurrencyAfter;
        set => setValue(ref _customCurrencyAfter, value, nameof(CustomCurrencyAfter), nameof(EstimatedCostUser));
    }
    string _customCurrencyAfter = string.Empty;

    public int CustomCurrencyDecimals
    {
        get => _customCurrencyDecimals;
        set => setValue(ref _customCurrencyDecimals, value, nameof(CustomCurrencyDecimals), nameof(EstimatedCostUser));
    }
    int _customCurrencyDecimals = 2;

    public string Convert2CustomCurrency(double number, int? decimalPlacesOverride = null)
    {
        if (UseCustomCurrency)
        {
            // With UseCustomCurrency set, the number uses N formatting with the override or
            // CustomCurrencyDecimals, wrapped in the before and after text. For example, 1234.5
            // with "R " before, "/m" after and 2 decimals gives "R 1,234.50/m" under en-US.
            var usedDecimals = decimalPlacesOverride ?? CustomCurrencyDecimals;
            var format = "{0:N" + usedDecimals + "}";
            return CustomCurrencyBefore + string.Format(format, number) + CustomCurrencyAfter;
        }

        // Without a custom currency, the current culture's own currency format is used. For
        // example, 1234.5 gives "$1,234.50" under en-US.
        return string.Format("{0:C}", number);
    }

    public double? OverrideGridSize
    {
        get => _overrideGridSize;
        set => setValue(ref _overrideGridSize, value);
    }

    string _language;
    
    /// <summary>
    /// The first read of Language has a side effect: it selects the current culture through the
    /// setter and switches the global culture settings to the supported match.
    /// </summary>
    public string Language {
        get {
            if(_language == null) {
                Language = CultureInfo.CurrentCulture.Name;
            }
            return _language;
        }
        set {
            // The stored name is the culture that actually became current, not the requested one.
            // Requesting "de-AT", for example, stores "de-DE". Input without a hyphen leaves the
            // culture unchanged and stores the existing current name.
            if (value != _language) {
                SelectCulture(value);
                setValue(ref _language, CultureInfo.CurrentCulture.Name);
            }
        }
    } 

    /// <summary>
    /// The version fields are runtime-only and never persisted.
    /// </summary>
    [XmlIgnore]
    public string LatestVersion { get; internal set; }

    [XmlIgnore]
    public bool IsLatestVersion { get; set; } = false;

    public bool SkipJDConnectionPage
    {
        get => _skipJDConnectionPage;
        set => setValue(ref _skipJDConnectionPage, value);
    }
    bool _skipJDConnectionPage;

    public bool EnableAsApplied
    {
        get => _enableAsApplied;
        set => setValue(ref _enableAsApplied, value);
    }

    public bool EnablePassCount
    {
        get => _enablePassCount;
        set => setValue(ref _enablePassCount, value);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    bool _isTelemetryEnabled = true;

    public bool IsTelemetryEnabled
    {
        get => _isTelemetryEnabled;
        set
        {
            setValue(ref _isTelemetryEnabled, value);
            // Also switches the global Telemetry flag on every assignment, including while the
            // file is being deserialized.
            Telemetry.IsEnabled = value;
        }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    bool _isDiagnosticGpsLogging = true;

    public bool IsDiagnosticGpsLogging
    {
        get => _isDiagnosticGpsLogging;
        set => setValue(ref _isDiagnosticGpsLogging, value);
    }

    public Quality TerrainModelQuality
    {
        get => _terrainModelQuality;
        set => setValue(ref _terrainModelQuality, value);
    }
    Quality _terrainModelQuality = Quality.Medium;

    public bool AutoloadSatelliteImagery
    {
        get => _autoloadSatelliteImagery;
        set => setValue(ref _autoloadSatelliteImagery, value);
    }
    bool _autoloadSatelliteImagery = true;

    public UpdateRate MapUpdateRate
    {
        get => _mapUpdateRate;
        set => setValue(ref _mapUpdateRate, value);
    }
    UpdateRate _mapUpdateRate = UpdateRate.Normal;

    public double ZeroCutFillRange
    {
        get => _zeroCutFillRange;
        set
        {
            // Zero is replaced with 0.01, so the zero band never collapses to nothing. Negative
            // values are not changed.
            if (value == 0)
            {
                value = 0.01;
            }

            setValue(ref _zeroCutFillRange, value);
        }
    }
    /// <summary>
    /// Also serves as the field initializer below, so a fresh instance starts at 0.02.
    /// </summary>
    public static readonly double DefaultZeroCutFillRange = 0.02;
    double _zeroCutFillRange = DefaultZeroCutFillRange;

    public bool SendiGradeCommsSetupCommands
    {
        get => _sendiGradeCommsSetupCommands;
        set => setValue(ref _sendiGradeCommsSetupCommands, value);
    }
    bool _sendiGradeCommsSetupCommands = true;

    public bool UseScreenKeyboard
    {
        get => _useScreenKeyboard;
        set => setValue(ref _useScreenKeyboard, value);
    }
    bool _useScreenKeyboard;

    public bool UseCalculator
    {
        get => _useCalculator;
        set => setValue(ref _useCalculator, value);
    }
    bool _useCalculator = true;

    public double[] UserCalculatorValues
    {
        get => _userCalculatorValues;
        set => setValue(ref _userCalculatorValues, value);
    }
    double[] _userCalculatorValues = new double[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };

    /// <summary>
    /// The instance property forwards to static state, so all instances share one button size.
    /// </summary>
    public bool ButtonSizeBig { get => ButtonSizeBigStatic; set => ButtonSizeBigStatic = value; }

    static bool _buttonSizeBigStatic = true;

    public static bool ButtonSizeBigStatic
    {
        get => _buttonSizeBigStatic;
        set
        {
            // The hub is triggered only when setStaticValue reports a change, and it is passed the
            // inverse of the new value.
            if (setStaticValue(ref _buttonSizeBigStatic, value))
            {
                Singleton.CommunicationsHub.TriggerButtonSizeUpdated(!value, null);
            }
        }
    }

    bool _enableAsApplied = true;

    bool _enablePassCount = true;

    #region OverrideGridSize
    double? _overrideGridSize;
    #endregion

    /// <summary>
    /// SelectCulture compares against this list exactly. When there is no exact match, the first
    /// entry with the same language prefix wins, so the order of entries matters.
    /// </summary>
    public readonly static string[] SUPPORTED_CULTURES_TEXT = [
        "af-ZA",
        "en-US",
        "de-DE",
        "it-IT",
        "fr-FR",
        "es-ES",
        "pt-PT",
        "nl-NL",
        "ru-RU",
        "th-TH",
        "ko-KR",
        "uz-Cyrl-UZ",
        "vi-VN"];

    public void SelectCulture(String culture)
    {
        // A name without a hyphen is rejected and recorded in telemetry, and the culture stays as
        // it was.
        if (!culture.Contains("-"))
        {
            Telemetry.Error("Tried to use invalid culture", ("culture", culture));
            return;
        }

        // Takes the lowercase language part, so "uz-Cyrl-UZ" gives "uz" and "pt-BR" gives "pt".
        var subCulture = culture.ToLower().Split('-')[0];
        if (!(SUPPORTED_CULTURES_TEXT.Contains(culture)))
        {
            // An unlisted culture maps to the first supported entry with the same language, so
            // "pt-BR" becomes "pt-PT". With no such entry, for example "ja-JP", it falls back to
            // "en-US".
            culture = SUPPORTED_CULTURES_TEXT.FirstOrDefault(c => c.StartsWith(subCulture)) ?? "en-US";
        }

        var cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures);

        // The chosen name must also exist among the system's specific cultures. Otherwise "en-US"
        // is used.
        if (!cultures.Any(info => info.Name == culture))
        {
            culture = $"en-US";
        }

        var cultureInfo = cultures.Single(info => info.Name == culture);

        // The NGettext localizer is updated only when one has been set up, so translations follow
        // the new culture.
        if (Translation.Localizer != null)
        {
            Translation.Localizer.CultureTracker.CurrentCulture = cultureInfo;
        }

        var selectedCulture = cultureInfo;
        // Sets the UI and formatting culture for the current thread and the defaults for threads
        // created later, so number and currency formatting elsewhere follow the selection.
        global::System.Threading.Thread.CurrentThread.CurrentUICulture = selectedCulture;
        CultureInfo.CurrentCulture = selectedCulture;
        CultureInfo.DefaultThreadCurrentCulture = selectedCulture;
        CultureInfo.DefaultThreadCurrentUICulture = selectedCulture;
    }


    public static LorvaLioSettings Load(String settingsDirectory, params String[] settingsFilenames)
    {
        LorvaLioSettings applicationSettings = null;

        // The settings directory is created up front, so a later Save into it does not fail for a
        // missing folder.
        if (!Directory.Exists(settingsDirectory))
        {
            Directory.CreateDirectory(settingsDirectory);
        }
        String settingsFile = null;
        try
        {
            // Filenames are tried in order. Only the first one that exists is read, and the loop
            // stops there even if deserialization returns null.
            foreach (var filename in settingsFilenames)
            {
                settingsFile = Path.Combine(settingsDirectory, filename);
                if (File.Exists(settingsFile))
                {
                    // Each read is retried on any exception with a random delay argument between
                    // 30 and 149 and a count argument of 5. If the final attempt still fails, the
                    // exception reaches the catch below.
                    RunWith.RetryOn<Exception>(() =>
                    {
                        applicationSettings = readLorvaLioSettings(settingsFile);
                    }, new Random().Next(30, 150), 5u);
                    break;
                }
            }
        }
        catch (Exception entireException)
        {
            // On failure the file's raw content is sent to telemetry before the user-facing error
            // is built.
            Telemetry.TrackException(entireException);
            if (String.IsNullOrEmpty(settingsFile))
            {
                Telemetry.Error("Settings filename did not exist?");
            }
            else
            {
                var content = File.ReadAllText(settingsFile);
                Telemetry.Info("Settings File Content", ("File", content));
            }
            string message = _("Error reading settings: It seems your settings file is corrupt or unreadable.");
            message += "\n\n" + entireException.Message + "\n\n";
            message += _("To get you going we need to reset the settings to their defaults. You will need to re-enter any changes you have made. Sorry :-(");
            // The caller gets a MessageBoxException carrying the translated explanation and the
            // original error text, rather than a settings object.
            throw new MessageBoxException(message);
        }

        // When no listed file exists, a fresh default instance is returned.
        return applicationSettings ?? new LorvaLioSettings();
    }

    public static LorvaLioSettings readLorvaLioSettings(String settingsFile)
    {
        // Uses the plain serializer without overrides, so a MaxChangeFromAsApplied element in an
        // older file is still read and spread to the cut and fill limits.
        var xmlSerializer = new XmlSerializer(typeof(LorvaLioSettings));
        using (var reader = new StreamReader(settingsFile))
        {
            return xmlSerializer.Deserialize(reader) as LorvaLioSettings;
        }
    }

    public void Save(String settingsFile)
    {
        try
        {
            // The override marks MaxChangeFromAsApplied as ignored only for writing. Its getter
            // always reads 0 after a set, so the real limits are carried by the cut and fill
            // elements.
            XmlElementAttribute pulsersElement = new XmlElementAttribute
            {
                ElementName = nameof(MaxChangeFromAsApplied)
            };

            XmlAttributes attrs = new XmlAttributes
            {
                XmlIgnore = true
            };
            attrs.XmlElements.Add(pulsersElement);

            var _attrOverrides = new XmlAttributeOverrides();
            _attrOverrides.Add(typeof(LorvaLioSettings), nameof(MaxChangeFromAsApplied), attrs);


            // The StreamWriter truncates and rewrites the whole file on every save.
            var xmlSerializer = new XmlSerializer(typeof(LorvaLioSettings), _attrOverrides);
            using (TextWriter writer = new StreamWriter(settingsFile))
            {
                xmlSerializer.Serialize(writer, this);
            }

            // After writing, the file is made accessible to all authenticated users of the
            // machine.
            FileHelpers.Permissions.GrantAccess(settingsFile, WellKnownSidType.AuthenticatedUserSid);
        }
        catch (IOException e)
        {
            // Only IO and access errors are caught and shown as a non-blocking message. Any other
            // exception propagates to the caller.
            MessageBoxHelper.ShowNonblocking(_("Error saving settings : ") + Environment.NewLine + e.Message, string.Empty, MessageBoxButton.OK, MessageBoxImage.None);
        }
        catch (UnauthorizedAccessException e)
        {
            MessageBoxHelper.ShowNonblocking(_("Error saving settings : ") + Environment.NewLine + e.Message, string.Empty, MessageBoxButton.OK, MessageBoxImage.None);
        }
    }

    public void SaveSingleElement(String settingsFile, String name, String value, String parentName = null)
    {
        try
        {
            // Does nothing when the file is missing or the value is null or empty, so a value can
            // never be blanked this way.
            if (!File.Exists(settingsFile) || value == null || value == "")
            {
                return;
            }

            // Booleans are lowercased, because XmlSerializer reads only the lowercase forms "true"
            // and "false".
            if (value.ToLower() == "true" || value.ToLower() == "false")
            {
                value = value.ToLower();
            }

            // In numeric values every comma is replaced with a dot, so "0,25" becomes "0.25".
            // Values that are not numbers are kept as they are.
            if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double _))
            {
                value = value.Replace(',', '.');
            }

            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(settingsFile);


            if (parentName == null)
            {
                // The name is evaluated as an XPath relative to the root element. A missing
                // element is appended at the end of the root and the event is recorded in
                // telemetry.
                XmlNode node = xDoc.DocumentElement.SelectSingleNode(name);
                if (node == null)
                {
                    XmlNode node2 = xDoc.CreateNode(XmlNodeType.Element, name, "");
                    xDoc.DocumentElement.AppendChild(node2);
                    node = xDoc.DocumentElement.SelectSingleNode(name);
                    Telemetry.TrackException(new Exception($"xDoc.DocumentElement.SelectSingleNode returned null for '{name}'"));
                }
                node.InnerText = value;
            }
            else
            {
                XmlNode parentNode;
                // With a parent name, the parent is found or created under the root first, and
                // then the element is found or created inside it.
                parentNode = xDoc.DocumentElement.SelectSingleNode(parentName);
                if (parentNode == null)
                {
                    parentNode = xDoc.CreateNode(XmlNodeType.Element, parentName, "");
                    xDoc.DocumentElement.AppendChild(parentNode);
                    parentNode = xDoc.DocumentElement.SelectSingleNode(parentName);
                    Telemetry.TrackException(new Exception($"xDoc.DocumentElement.SelectSingleNode returned null for '{parentName}'"));

                }

                XmlNode node = parentNode.SelectSingleNode(name);
                if (node == null)
                {
                    XmlNode node2 = xDoc.CreateNode(XmlNodeType.Element, name, "");
                    parentNode.AppendChild(node2);
                    node = parentNode.SelectSingleNode(name);
                    Telemetry.TrackException(new Exception($"xDoc.DocumentElement.SelectSingleNode returned null for '{parentName}','{name}"));
                }

                node.InnerText = value;
            }
            // Only this document is saved. The in-memory settings object is not changed.
            xDoc.Save(settingsFile);
        }
        catch (Exception e)
        {
            // After recording the error and showing a message, the exception is rethrown to the
            // caller.
            Telemetry.TrackException(e);
            MessageBoxHelper.ShowNonblocking(_("It seems like your setting file is broken.") + Environment.NewLine + _("We recommend you to go to setting page and save again."), string.Empty, MessageBoxButton.OK, MessageBoxImage.None);
            throw e;
        }
    }

    internal void ResetToDefaults()
    {
        // GetProperties with no arguments returns public instance and static properties. Any
        // property that cannot be both read and written is skipped.
        var properties = GetType().GetProperties();
        // Building the default instance runs the constructor again, including logger setup and the
        // unit write-backs.
        var defaultInstance = new LorvaLioSettings();

        foreach (var prop in properties)
        {
            if(!prop.CanWrite || !prop.CanRead)
            {
                continue;
            }

            // Each value goes through the normal setter, so the side effects still run. For
            // example, MaxChangeFromAsApplied reads 0 and is ignored, EstimatedCostUser receives
            // "off" and is ignored, and Language comes back as the current culture's name.
            prop.SetValue(this, prop.GetValue(defaultInstance));
        }
    }
}
