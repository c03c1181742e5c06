/*
 * Holds the application model's shared state, settings access, autosave and the check run when
 * leaving point collection. The constructor wires the timers: the GPS status check, the autosave
 * tick, a one-second NMEA output timer when a WPF dispatcher exists, and a handler for the hub's
 * GPS-lost event. ApplicationSettings loads lazily from SettingsPath using the V2 and V1 file
 * names, and falls back to defaults. Each autosave tick compares the time since the last save with
 * the chosen frequency, then saves changed projects on a worker thread while the timer is stopped.
 * CheckIfChangesToCollectedPointsShouldBePersisted asks about elevation points, drains and
 * boundaries in that order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;
using CommonLib.Comms;
using CommonLib.Comms.GPSModels;
using CommonLib.HelperCode;
using WelveRix.Singleton;
using CommonWindows;
using MapLib;
using NGettext.Wpf;
using static WelveRix.Singleton.CommunicationsHub;
using System.Windows.Media.Media3D;
using CommonLib.HelperCode.IO;

// ReSharper disable once CheckNamespace
namespace WelveRix.Models
{
	public partial class AppModel : NotifyPropertyChanged
	{
		private Point _turningCirclePoint1 = new Point(double.NaN, double.NaN);
		private Point _turningCirclePoint2 = new Point(double.NaN, double.NaN);
		private Point _turningCirclePoint3 = new Point(double.NaN, double.NaN);
		private readonly object _gpsChangedLockObject = new object();
		/// <summary>
		/// Ticks go to gpsLiveTimer_Tick, which is hooked up in the constructor; nothing here
		/// starts the timer.
		/// </summary>
		private readonly DispatcherTimer _gpsStatusCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5) };
		private DateTime _lastTimeWeSaidGPSLost = DateTime.UtcNow;
		private DateTime _lastTimeWeSaidGPSResumed = DateTime.UtcNow;
		private bool _gpsControlsVisible = true;
		/// <summary>
		/// The comparer orders keys by their underlying enum integer. For example, values 1 and 3
		/// give 1 - 3 = -2, so 1 sorts first. SortedList.Add throws on a duplicate key.
		/// </summary>
		private SortedList<GPSErrorsAndWarnings, GPSErrorOrWarningMessage> _gpsErrorsAndWarningsList =
			new SortedList<GPSErrorsAndWarnings, GPSErrorOrWarningMessage>(Comparer<GPSErrorsAndWarnings>.Create((a, b) => (int)a - (int)b));

		private double _currentTurningRadius = double.NaN;
		private readonly double _distanceBetweenTurningRadiusPoints = 2;
		public readonly float STANDARDPOINTRADIUS = 4;
		private DateTime _timeOfLastAutoSave = DateTime.MinValue;
		/// <summary>
		/// Ticks run autosaveProjectAsync at Background priority. The tick handler itself stops and
		/// restarts this timer around each save.
		/// </summary>
		private readonly DispatcherTimer _autoSaveTimer = new DispatcherTimer(DispatcherPriority.Background);
		/// <summary>
		/// Assigned only in the constructor, and only when Application.Current has a dispatcher;
		/// otherwise it stays null.
		/// </summary>
		private readonly DispatcherTimer _outputNmeaStringIfNotMovingTimer;
		private readonly Dictionary<Implement, Point3DAndHeading> _previousAsAppliedPoints = new Dictionary<Implement, Point3DAndHeading>();
		private bool _surfacingInProgress;
		private TravelDirections _travelDirection = TravelDirections.NoDirection;
		private TravelDirections _previousTravelDirection = TravelDirections.NoDirection;
		private double _previousTravelHeading = double.NaN;
		private double _previousTurnRadius = double.MaxValue;

		public ObservableDictionary<Implement, double> TargetElevations { get; } = new ObservableDictionary<Implement, double>();
		public ObservableDictionary<Implement, Limits> LimitsApplied { get; } = new ObservableDictionary<Implement, Limits>();
		public ObservableDictionary<Implement, double> DesiredCrossSlopes { get; } = new ObservableDictionary<Implement, double>();
		/// <summary>
		/// Static, so it is shared by every AppModel. Autosave walks a snapshot of it.
		/// </summary>
		[XmlIgnore]
		public static readonly ObservableCollection<LorvaLioProjectVariablesV2> ProjectVariablesList =
			new ObservableCollection<LorvaLioProjectVariablesV2>();

		public string BoundaryLayerName = "boundaryLayer";
		public string SelectedElevationPointsLayerName = "selectedElevationLayer";
		public string DrainPathsLayerName = "drainsLayer";


		[XmlIgnore]
		private LorvaLioSettings _applicationSettings;
		private DisplayThemes _displayTheme;
		private double _distanceFromGuideline;
		private double _distanceRateFromGuideline;
		private GuideLine _selectedGuideLine;
		private bool _isRightSideOfGuideline;
		private bool _isCrossSlopeControlEngaged;
		private string _screenshotPath = string.Empty;

		/// <summary>
		/// Pre-seeded with one empty list for each of the five listed Implement keys, so indexing
		/// by these keys never misses.
		/// </summary>
		readonly Dictionary<Implement, List<Point3D>> _queuedPoints =
			new Dictionary<Implement, List<Point3D>>
			{
				{ Implement.Tractor, new List<Point3D>() },
				{ Implement.Implement1, new List<Point3D>() },
				{ Implement.Implement2, new List<Point3D>() },
				{ Implement.Implement3, new List<Point3D>() },
				{ Implement.PassCounter, new List<Point3D>() }
			};

		/// <summary>
		/// Same five keys as _queuedPoints; each starts at new Point(), which is (0,0).
		/// </summary>
		readonly Dictionary<Implement, Point> _lastPointInPreviousBucket =
			new Dictionary<Implement, Point>
			{
				{ Implement.Tractor, new Point() },
				{ Implement.Implement1, new Point() },
				{ Implement.Implement2, new Point() },
				{ Implement.Implement3, new Point() },
				{ Implement.PassCounter, new Point() }
			};

		readonly DictionaryQueue<Point<int>, double?> _trailingPoints = new DictionaryQueue<Point<int>, double?>(18);
		private bool _gpsRtkRequired = true;
		private double _lagSeconds = 0;


		/// <summary>
		/// Does nothing without control-string permission or when either profile is null.
		/// HasImplementProfileChanged returns one three-string row per differing setting. When any
		/// rows come back, a modal comparison dialog lets the user keep the current settings or
		/// apply the loaded project's profile.
		/// </summary>
		private void setImplementProfile(ImplementProfile implementFromSettings, ImplementProfile implementFromLoadedProject)
		{
			if (Permissions.CanOutputControlStrings != Permission.Allowed)
				return;
			if (implementFromSettings == null || implementFromLoadedProject == null)
				return;

			string resultMessage = string.Empty;

			var columnList = new List<(string, string, string)>();

			if (implementFromLoadedProject != null)
				columnList = implementFromLoadedProject.HasImplementProfileChanged(implementFromSettings, Units.CurrentLengthUnitAbbreviation());

			if (columnList.Count > 0)
			{
				resultMessage = Translation._("The project's implementation settings are different than what you have now.\nWould you like to restore the old settings?");

				// Dispatcher.Invoke blocks the caller until the dialog closes, so this can run
				// from a non-UI thread.
				Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
				{
					var popup = new WindowListBoxWithButton(resultMessage, Translation._("Alert"), columnList, MessageBoxButton.YesNo, 
						result => {
							// No is labelled "Use old settings", so only No copies the loaded
							// project's profile into the settings. Yes leaves them untouched.
							if (result == MessageBoxResult.No)
								setImplementProfileValues(implementFromLoadedProject);
						})
					{
						Owner = Window.GetWindow(Application.Current.MainWindow),
						NoText = Translation._("Use old settings"),
						Column2Heading = Translation._("Old settings"),
						YesText = Translation._("Keep current"),
						Column3Heading = Translation._("Current")
					};

					popup.ShowDialog();

				}));
			}
		}

		//sets values to implement section
		private void setImplementProfileValues(ImplementProfile chosenProfile)
		{
			// Copies each profile field into ApplicationSettings.Implement, then records the
			// profile as the one active when the project is saved.
			var settings = ApplicationSettings;

			settings.Implement.MaximumBladeClearance = chosenProfile.MaximumBladeClearance;
			settings.Implement.LookAheadTime = chosenProfile.LookAheadTime;
			settings.Implement.ImplementConfiguration = chosenProfile.ImplementConfiguration;
			settings.Implement.Implement1Width = chosenProfile.Implement1Width;

			// A zero first width turns off as-applied and pass-count tracking. Loading a profile
			// with a nonzero width does not turn them back on.
			if (settings.Implement.Implement1Width == 0)
			{
				settings.EnableAsApplied = false;
				settings.EnablePassCount = false;
			}

			settings.Implement.Implement2Width = chosenProfile.Implement2Width;
			settings.Implement.Implement3Width = chosenProfile.Implement3Width;
			settings.Implement.BladePositioner = chosenProfile.BladePositioner;
			settings.Implement.BladeControlFraction = chosenProfile.BladeControlFraction;
			settings.Implement.OutputCrossSlopeCommands = chosenProfile.OutputCrossSlopeCommands;
			settings.Implement.CrossSlopeNudgeIncrement = chosenProfile.CrossSlopeNudgeIncrement;
			settings.Implement.GPSType = chosenProfile.GPSType;

			ProjectVariables.ImplementProfileActiveWhenProjectSaved = chosenProfile;
		}

		/// <summary>
		/// Returns false only for the two as-applied layers when EnableAsApplied is off, or for
		/// PassCount when EnablePassCount is off. Every other type is shown. Example: PassCount
		/// with EnablePassCount false gives false || false, so false.
		/// </summary>
		public static bool ShouldShowModel(SurfaceLayerTypesV2 type, LorvaLioSettings settings)
		{
			return (settings.EnableAsApplied || !(new[] { SurfaceLayerTypesV2.FinalAsApplied, SurfaceLayerTypesV2.ProcessedAsApplied }.Contains(type)))
				   && (settings.EnablePassCount || !(type == SurfaceLayerTypesV2.PassCount));
		}

		void onSurfaceRasterStoresHistoryChanged(ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast> current, UndoRedoHistoryEventArg arg)
		{
		}

		private async void autosaveProjectAsync(object sender, EventArgs e)
		{
			// Seconds required between saves. Off uses int.MaxValue, which also blocks the save
			// branch below. An unlisted value falls to the High default of 120.
			int surfaceFrequency = 120;

			switch (ApplicationSettings.AutobackupSaveFrequency)
			{
				case Intensities.Off:
					surfaceFrequency = int.MaxValue;
					break;
				case Intensities.Low:
					surfaceFrequency = 1200;
					break;
				case Intensities.Medium:
					surfaceFrequency = 300;
					break;
				case Intensities.High:
				default:
					surfaceFrequency = 120;
					break;
			}

			// _timeOfLastAutoSave starts at DateTime.MinValue, so the first enabled tick always
			// passes. Example: Medium (300) with 250 s elapsed skips; with 310 s it saves.
			if ((DateTime.Now.Subtract(_timeOfLastAutoSave)).TotalSeconds >= surfaceFrequency)
			{
				if (surfaceFrequency < int.MaxValue)
				{
					await Task.Run(() =>
					{
						try
						{
							//set this here to prevent more than one member
							//of backup chain from being created
							_autoSaveTimer.Stop();

							// This early return still runs the finally block, so the save time
							// resets and the timer restarts without saving.
							if (_surfacingInProgress)
								return;

							// ToList takes a snapshot, so changes to the static list during the
							// save do not break the loop. Only projects with unsaved temp changes
							// are written, and they go to their autosave file name.
							foreach (var projVar in ProjectVariablesList.ToList())
							{
								if(projVar != null)
								if (projVar.Temp.HasChangedSinceLastTempSave)
								{
									// The flag is set on the current ProjectVariables, not on each
									// saved project. It is cleared in finally whatever the
									// outcome.
									ProjectVariables.Temp.IsAutoSaving = true;
									projVar.Save(projVar.Temp.ProjectFilenameAutoSave, true);
								}
							}
						}
						finally
						{
							ProjectVariables.Temp.IsAutoSaving = false;
							_timeOfLastAutoSave = DateTime.Now;
							_autoSaveTimer.Start();
						}
					});
				}
			}
		}
		public AutosaveState AutosaveState { get; }
		public LorvaLioSettings ApplicationSettings
		{
			get
			{
				// Loads once and caches the result. Only MessageBoxException is caught and shown;
				// other exceptions propagate. A null or failed load is replaced by default
				// settings, so the getter does not return null.
				if (_applicationSettings == null)
				{
					try
					{
						_applicationSettings = LorvaLioSettings.Load(SettingsPath, SettingsFileV2, SettingsFileV1);
					}
					catch (MessageBoxException e) { MessageBoxHelper.Show(e); }

					_applicationSettings = _applicationSettings ?? new LorvaLioSettings();
				}

				return _applicationSettings;
			}
		}

		/// <summary>
		/// The V1 name is an instance property and the V2 name is static; both are passed to
		/// LorvaLioSettings.Load.
		/// </summary>
		public string SettingsFileV1 => GlobalProperties.ApplicationName.Description() + " 2015 Saved Settings.xml";

		public static string SettingsFileV2 => GlobalProperties.ApplicationName.Description() + " V2 Saved Settings.xml";

		public string ScreenshotPath
		{
			get
			{
				// An empty path defaults to a Screenshot folder under GlobalSettingsPath.
				if (_screenshotPath.Length == 0)
					_screenshotPath = Path.Combine(GlobalProperties.GlobalSettingsPath, "Screenshot");

				// Runs on every get, so a path assigned through the setter is also created on
				// first read.
				Directory.CreateDirectory(_screenshotPath);
				return _screenshotPath;
			}
			set => _screenshotPath = value;
		}

		static string _settingsPath;
		public static string SettingsPath
		{
			get
			{
				// A default path is created on disk when it is first built. A path assigned
				// through the setter is returned as is, without creating it.
				if (string.IsNullOrWhiteSpace(_settingsPath))
				{
					_settingsPath = Path.Combine(GlobalProperties.GlobalSettingsPath, "Settings");
					Directory.CreateDirectory(_settingsPath);
				}

				return _settingsPath;
			}
			set => _settingsPath = value;
		}

		public string LastSeenProjectDirectory { get; set; }

		public BusyStatus BusyIndicationStatus { get; } = new BusyStatus();
		public double LagSeconds
		{
			set => setValue(ref _lagSeconds, value, nameof(LagSeconds));
			get => _lagSeconds;
		}
		public static void ResetSettings()
		{
			// Removes only the V2 file; the V1 file and the cached _applicationSettings stay.
			// File.Delete does not throw when the file is absent.
			File.Delete(Path.Combine(SettingsPath, SettingsFileV2));
		}

		public static AppModel SetInstance(AppModel value = null)
		{
			// Without an argument a fresh AppModel is built and becomes Instance.
			var val = value ?? new AppModel();
			Instance = val;
			return val;
		}

		public static string AppVersion => InstalledProgramsHelper.GetVersionForDisplay(null, null);

		public DisplayThemes DisplayTheme
		{
			get => _displayTheme;
			set
			{
				// The night-vision event fires after every assignment, whether or not the theme
				// changed.
				setValue(ref _displayTheme, value);
				CommunicationsHub.FireOnNightVisionChangedEvent();
			}
		}

		public double DistanceFromGuideline
		{
			get => _distanceFromGuideline;
			set => setValue(ref _distanceFromGuideline, value);
		}

		public double DistanceRateFromGuideline
		{
			get => _distanceRateFromGuideline;
			set => setValue(ref _distanceRateFromGuideline, value);
		}
		
		public GuideLine SelectedGuideLine
		{
			get => _selectedGuideLine;
			set => setValue(ref _selectedGuideLine, value);
		}

		public bool IsRightSideOfGuideline
		{
			get => _isRightSideOfGuideline;
			set => setValue(ref _isRightSideOfGuideline, value);
		}

		public bool IsCrossSlopeControlEngaged
		{
			get => _isCrossSlopeControlEngaged;
			set => setValue(ref _isCrossSlopeControlEngaged, value);
		}

		public TravelDirections TravelDirection
		{
			get => _travelDirection;
			set => setValue(ref _travelDirection, value);
		}
		public TravelDirections PreviousTravelDirection
		{
			get => _previousTravelDirection;
			set => setValue(ref _previousTravelDirection, value);
		}

		public double PreviousTravelHeading
		{
			get => _previousTravelHeading;
			set => setValue(ref _previousTravelHeading, value);
		}

		public double PreviousTurnRadius
		{
			get => _previousTurnRadius;
			set => setValue(ref _previousTurnRadius, value);
		}

		#region Constructor
		/// <summary>
		/// Initializes a new instance of the AppModel class.
		/// </summary>
		public AppModel()
		{
			// Permissions is created before anything else in the constructor.
			this.Permissions = new Permissions();

			AutosaveState = AutosaveState.Load();

			_gpsStatusCheckTimer.Tick += gpsLiveTimer_Tick;
			_autoSaveTimer.Tick += autosaveProjectAsync;

			if (Application.Current?.Dispatcher != null)
			{
				// Every second at Input priority it tries to output an NMEA string. The timer is
				// created and started only when the application dispatcher is available.
				_outputNmeaStringIfNotMovingTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Input, (s,e) => 
				{
					OutputNMEAStringIfNotMovingOrControlling();
				},Application.Current.Dispatcher);

				_outputNmeaStringIfNotMovingTimer.Start();
			}
			// OnGpsLost is reached through the static CommunicationsHub, so each constructed
			// AppModel adds another handler.
			CommunicationsHub.OnGpsLost += () => 
			{
				startCountdownToStopGPS();
			};

			// The parameter cache is stored as JSON next to the settings files, under
			// SettingsPath.
			CacheUtil.CacheFileLocation = Path.Combine(SettingsPath,GlobalProperties.ApplicationName.Description() + " Parameter Cache.json");
		}
		#endregion

		#region Public Functions

		/// <summary>
		/// Runs the parameterless constructor first, then stores the given GPS manager.
		/// </summary>
		public AppModel(GPSManager manager) : this() { GPSManager = manager; }

		void smoothingParams_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Toggling directional smoothing reapplies the rotation angle as the slope direction.
			// Enabling max-slope smoothing forces the design surface on, but disabling it leaves
			// that flag as it is.
			switch (e.PropertyName)
			{
				case nameof(SmoothingParameters.UseDirectionalSmoothing):
					slopeDirectionUpdated(ProjectVariables.Temp.SmoothParameters.DirectionRotationDegrees);
					break;
				case nameof(SmoothingParameters.UseMaxSlopeSmooth):
					if (ProjectVariables.Temp.SmoothParameters.UseMaxSlopeSmooth)
						ProjectVariables.Temp.UseDesignSurface = true;
					break;
			}

			// Every property change is forwarded to the hub, including those not handled above.
			CommunicationsHub.FireOnSmoothingParameterChangedEvent(sender, e);
		}

		void bestFitParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// A change to the primary or secondary method triggers the same bestFitMethodChanged
			// call. Every change is then forwarded to the hub.
			switch (e.PropertyName)
			{
				case nameof(PlaneOfBestFitParameters.SlopeDirection):
					slopeDirectionUpdated(ProjectVariables.Temp.BestFitParameters.SlopeDirection);
					break;
				case nameof(PlaneOfBestFitParameters.PrimaryBestFitMethod):
					bestFitMethodChanged();
					break;
				case nameof(PlaneOfBestFitParameters.SecondaryBestFitMethod):
					bestFitMethodChanged();
					break;
			}

			CommunicationsHub.FireOnBestFitParameterChangedEvent(sender, e);
		}

		void onMultiFitSlopeDirectionChanged(object sender, EventArgs args)
		{
			// Re-raises the event as a SlopeDirection property change on the multi-fit channel.
			CommunicationsHub.FireOnMultiFitParameterChangedEvent(sender, new PropertyChangedEventArgs(nameof(PlaneOfBestFitParameters.SlopeDirection)));
		}

		public void ResetAppliedOffSets()
		{
			// Handles a null ProjectVariables by skipping both the temp offset and the regions.
			if (ProjectVariables != null)
				ProjectVariables.Temp.AppliedOffSet = 0;

			foreach (var polyRegion in ProjectVariables?.PolyRegions ?? Enumerable.Empty<PolyRegion>())
				polyRegion.AppliedOffSet = 0;
		}

		public MessageBoxResult CheckIfChangesToCollectedPointsShouldBePersisted()
		{
			MessageBoxResult result = MessageBoxResult.No;

			//check if current step is elevation or drain point collection
			if (ProjectVariables.Temp.CurrentWizardStep != LorvaLioWizardSteps.CollectElevationPoints
				&& ProjectVariables.Temp.CurrentWizardStep != LorvaLioWizardSteps.CollectDrains)
				return result;

			if (ProjectVariables.ElevationPointsBeingCollectedHasChanged)
			{
				var newPoints = ProjectVariables.ElevationPointsBeingCollected
				                ?? Enumerable.Empty<XYZPoint>();

				var oldPoints = ProjectVariables.ElevationList
				                ?? Enumerable.Empty<XYZPoint>();

				var messageText = Translation._("Keep changes to elevation points?");

				if (ProjectVariables.HasDesignRaster)
					messageText += " " + Translation._("The existing design will be cleared.");

				result = MessageBoxHelper.Show(messageText,
					string.Empty,
					MessageBoxButton.YesNoCancel,
					MessageBoxImage.Question);

				// Yes commits the collected points. No, once confirmed, resets the collected list
				// to copies of the committed points. Declining the confirmation turns the answer
				// into Cancel.
				if (result == MessageBoxResult.Yes)
					ProjectVariables.ElevationList = new ObservableCollection<XYZPoint>(newPoints.ToList());
				else if (result == MessageBoxResult.No)
				{
					if (getConfirm())
						ProjectVariables.ElevationPointsBeingCollected = new ObservableCollection<XYZPoint>(
							oldPoints.Select(e =>
							new XYZPoint(e.X, e.Y, e.Z)) ?? Enumerable.Empty<XYZPoint>());
					else
						result = MessageBoxResult.Cancel;
				}
			}

			if (ProjectVariables.DrainsBeingCollectedHasChanged)
			{
				// A change that only renames drains is committed without prompting.
				if (ProjectVariables.DrainsBeingCollectedHasChangedNameOnly)
				{
					ProjectVariables.Drains = DrainLine.CloneList(ProjectVariables.DrainsBeingCollected);
				}
				else
				{
					var messageText = Translation._("Keep changes to drain paths?");

					if (ProjectVariables.HasDesignRaster)
						messageText += " " + Translation._("The existing design will be cleared.");

					result = MessageBoxHelper.Show(messageText,
						string.Empty,
						MessageBoxButton.YesNoCancel,
						MessageBoxImage.Question);

					if (result == MessageBoxResult.Yes)
					{
						ProjectVariables.Drains = DrainLine.CloneList(ProjectVariables.DrainsBeingCollected);
					}
					else if (result == MessageBoxResult.No)
					{
						if (getConfirm())
						{
							ProjectVariables.DrainsBeingCollected = DrainLine.CloneList(ProjectVariables.Drains);

							CommunicationsHub.ReqestDrainsRedraw();
						}
						else
							result = MessageBoxResult.Cancel;
					}
				}
			}

			if (ProjectVariables.BoundariesBeingCollectedHasChanged)
			{
				result = MessageBoxHelper.Show(
					Translation._("Keep changes to boundaries?"),
					string.Empty,
					MessageBoxButton.YesNoCancel,
					MessageBoxImage.Question);

				if (result == MessageBoxResult.Yes)
				{
					//this is here to fix a rare bug and it could be removed
					if (ProjectVariables.BoundariesBeingCollected.Count > 0
					    && ProjectVariables.BoundariesBeingCollected.Last().Points.Count > 0
					    && ProjectVariables.BoundariesBeingCollected.Last().Points.First()
					    != ProjectVariables.BoundariesBeingCollected.Last().Points.Last())
					{
						ProjectVariables.BoundariesBeingCollected.Last().Points.Add(ProjectVariables.BoundariesBeingCollected.Last().Points.First());
					}

					ProjectVariables.Boundaries = BoundaryLine.CloneList(ProjectVariables.BoundariesBeingCollected);
				}
				else if (result == MessageBoxResult.No)
				{
					if (getConfirm())
						ProjectVariables.BoundariesBeingCollected = BoundaryLine.CloneList(ProjectVariables.Boundaries);
					else
						result = MessageBoxResult.Cancel;
				}
			}

			if (result != MessageBoxResult.Cancel)
			{
				// Any answer except Cancel stops GPS logging. The low-accuracy flag is also
				// cleared when no committed elevations or drains remain.
				GpsLogPointsStop();

				//if none are picked and there were previously points
				if (!((ProjectVariables.ElevationList.Any()
				       || ProjectVariables.Drains.Any())))
					ProjectVariables.HasLowAccuracyElevations = false;
			}

			if (result == MessageBoxResult.Cancel)
				DiagnosticsLogger.Log("INFO: User discarded collected data");

			return result;
		}

		bool getConfirm()
		{
			// Returns true only when the user answers Yes.
			return MessageBoxHelper.Show(Translation._("Are you sure?")
			                             + Environment.NewLine
			                             + Translation._("Any changes will be lost."),
				Translation._("Alert"),
				MessageBoxButton.YesNo,
				MessageBoxImage.Question) == MessageBoxResult.Yes;
		}
    }
	#endregion
}
