/*
 * Part of AppModel that swaps the loaded project, runs the start, pause and stop cycle of GPS
 * recording, keeps the active GPS warnings, and sends elevation and cross-slope commands, with a
 * turning-radius estimate from spaced GPS points. The start, pause and stop methods share the
 * three AllowRecordGps flags and the logging flags in ProjectVariables.Temp. Together these encode
 * whether recording is stopped, running or paused, and GpsLogPointsStart reads them to tell a
 * resume from a fresh start. Setting ProjectVariables moves every event subscription from the old
 * project to the new one and syncs the last grower, farm and field into ApplicationSettings.
 */
using CommonLib.Comms;
using CommonLib.Comms.GPSModels;
using GPSModels = CommonLib.Comms.GPSModels;
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using WelveRix.Helpers;
using MapLib;
using NGettext.Wpf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Xml.Serialization;
using static NGettext.Wpf.Translation;
using AgGateway.ADAPT.ApplicationDataModel.ADM;

using AgProduction = AgGateway.ADAPT.ApplicationDataModel.Production;
using AgLogistics = AgGateway.ADAPT.ApplicationDataModel.Logistics;
using AgGateway.ADAPT.ApplicationDataModel;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using AgGateway.ADAPT.ApplicationDataModel.Equipment;
using static AgGateway.ADAPT.ApplicationDataModel.LoggedData.DeviceElementUseState;
using AgGateway.ADAPT.ApplicationDataModel.Products;

namespace WelveRix.Models
{
	public partial class AppModel : NotifyPropertyChanged
	{
		/// <summary>
		/// Expression-bodied, so each read builds the label again instead of keeping the value from
		/// the first access.
		/// </summary>
		public static string WHOLE_FIELD => _("Whole Field");
		public static string MOST_RECENT_DESIGN => _("Most Recent Design");
		public static string ALL_REGIONS => _("All Regions");
		public static string REGION_STATS => _("Per Region Details");

		public Permissions Permissions { get; }

		public LorvaLioProjectVariablesV2 ProjectVariables
		{
			// Lazily creates an empty project, so this getter never returns null.
			get
			{
				if (_projectVariables == null)
				{
					_projectVariables = new LorvaLioProjectVariablesV2();
				}

				return _projectVariables;
			}
			set
			{
				// A null project is replaced by an empty one after a nonblocking message and a
				// telemetry error, so _projectVariables stays non-null after any set.
				if (value == null)
				{
					MessageBoxHelper.ShowNonblocking(_("Your loaded project was corrupt or deficient in some way. An empty project has been created."));
					value = new LorvaLioProjectVariablesV2();
					CommonLib.Telemetry.Error("Null ProjectVariables");
				}


				// The old instance is kept so its handlers can be removed; otherwise a replaced
				// project would keep raising events into this model.
				var old = _projectVariables;
				// Everything below runs only when setValue returns true, so assigning the same
				// instance again does not subscribe its handlers twice.
				if (setValue(ref _projectVariables, value))
				{
					if (old != null)
					{
						old.PropertyChanged -= projectVariables_PropertyChanged;
						old.SurfaceRasterStoresHistory.OnChanged -= onSurfaceRasterStoresHistoryChanged;
						old.Temp.BestFitParameters.PropertyChanged -= bestFitParameters_PropertyChanged;
						old.Temp.SmoothParameters.PropertyChanged -= smoothingParams_PropertyChanged;
						// SlopeVariables may be null, so its handler is detached only when it
						// exists.
						if (old.Temp.SlopeVariables != null)
						{
							old.Temp.SlopeVariables.PropertyChanged -= onMultiFitSlopeDirectionChanged;
						}
					}

					_projectVariables.PropertyChanged += projectVariables_PropertyChanged;

					// The implement profile saved with the incoming project is reapplied to the
					// current implement settings.
					var prevProfile = ProjectVariables.ImplementProfileActiveWhenProjectSaved;
					setImplementProfile(ApplicationSettings.Implement, prevProfile);


					// Projects are matched by filename, so a project whose filename is already in
					// the list is not added again; the Add itself runs through
					// DispatcherHelper.RunOnUI.
					if (!ProjectVariablesList.Any(p => p.Temp.ProjectFilename == value.Temp.ProjectFilename))
					{
						DispatcherHelper.RunOnUI(() => ProjectVariablesList.Add(value));
					}

					_projectVariables.SurfaceRasterStoresHistory.OnChanged += onSurfaceRasterStoresHistoryChanged;

					// OrderBy is stable and gives the new project key 1, so it moves to the end
					// and the others keep their order; for list [A, B, C] with B incoming the
					// names come out A, C, B. Projects without a filename are dropped.
					AutosaveState.ProjectFilenames = ProjectVariablesList.OrderBy(s => s == value ? 1 : 0).Select(p => p.Temp.ProjectFilename).Where(p => p != null).ToList();

					// A blank grower or farm takes the last-used one from settings, and the values
					// are then written back below, so settings always follow the current project.
					if (string.IsNullOrWhiteSpace(_projectVariables.SelectedGrower))
					{
						_projectVariables.SelectedGrower = ApplicationSettings.LastGrower;
					}
					if (string.IsNullOrWhiteSpace(_projectVariables.SelectedFarm))
					{
						_projectVariables.SelectedFarm = ApplicationSettings.LastFarm;
					}

					WelveRix.Singleton.CommunicationsHub.FireRegionsChangedEvent(this);

					ApplicationSettings.LastGrower = _projectVariables.SelectedGrower;
					ApplicationSettings.LastFarm = _projectVariables.SelectedFarm;
					ApplicationSettings.LastField = _projectVariables.SelectedField;

					// Logs each activity added to the new project's log, skipping the loop when a
					// change brings no new items.
					value.ActivityLog.CollectionChanged += (a, b) =>
					{
						if (b.NewItems != null)
							foreach (LogActivity item in b.NewItems.Cast<LogActivity>())
							{
								DiagnosticsLogger.Log($"DIAG Activity: {item?.Title} at {item?.TimeOfRecording}");
							}
					};

					// The parameter objects belong to the new project instance, so their handlers
					// have to be attached again here.
					ProjectVariables.Temp.BestFitParameters.PropertyChanged += bestFitParameters_PropertyChanged;
					ProjectVariables.Temp.SmoothParameters.PropertyChanged += smoothingParams_PropertyChanged;

					if (ProjectVariables.Temp.SlopeVariables != null)
					{
						//Must re-subscribe to the PropertyChanged of the new SlopeVariables instance since the event is a class-instance property.
						ProjectVariables.Temp.SlopeVariables.PropertyChanged += onMultiFitSlopeDirectionChanged;
					}
				}
			}
		}

		/// <summary>
		/// Copies UTM zone and hemisphere changes into the GPS configuration; all other property
		/// names are ignored.
		/// </summary>
		private void projectVariables_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(_projectVariables.UtmZone):
					GPSManager.Config.UtmZone = ProjectVariables.UtmZone;
					break;
				case nameof(_projectVariables.UtmNS):
					GPSManager.Config.UtmNS = ProjectVariables.UtmNS;
					break;
			}
		}

		public void GpsLogPointsStart()
		{
			// The benchmark hint shows only in survey work, with no zero set, control output
			// enabled, nothing collected yet, and no earlier alert for this project.
			if (ProjectVariables.Temp.CurrentWizardStep == LorvaLioWizardSteps.SurveyWork &&
				!ProjectVariables.IsZeroSet &&
				Permissions.CanOutputControlStrings == Permission.Enabled)
			{
				if (ProjectVariables.ElevationPointsBeingCollected?.Any()!=true && 
					ProjectVariables.DrainsBeingCollected?.Any()!=true &&
					ProjectVariables.PointLabels?.Any() != true &&
                    Instance.ProjectVariables.Temp.HasAlertedSetBenchmark != true)
				{
					var result = MessageBoxHelper.Show(_("We recommend setting a benchmark before surveying") + "\n\n"
							 + _("1. Drive to known location.") + "\n"
							 + _("2. Add a marker.") + "\n",
							 _("Caution"), MessageBoxButton.OKCancel);
					// Marked before the answer is checked, so the hint appears once whether the
					// user accepts or cancels.
					Instance.ProjectVariables.Temp.HasAlertedSetBenchmark = true;

                    if (result != MessageBoxResult.OK)
					{
						return;
					}
				}
			}

			// Ports are opened before the boundary prompt, so cancelling that prompt returns with
			// ports open but with the record flags unchanged.
			OpenSerialPorts();

			GPSManager.Implement1.SensorData.Clear(); // clear error list when we start survey again

			// The boundary warning is skipped once the project already has boundaries.
			if (ProjectVariables.Temp.CurrentWizardStep == LorvaLioWizardSteps.SurveyWork &&
				ProjectVariables.Temp.CollectionMode == RawDataModes.Boundaries &&
				!ProjectVariables.CurrentBoundaries.Any())
			{
				var result = MessageBoxHelper.Show(_("It is not a requirement to record a Boundary survey. \nBoundaries limit the size and edge of the field.\nCollect them if you:\n1. Care about exact surface sizing.\n2. Are using it to export.\n\nUpon completion, we recommend using the 'Scale the Boundary' tool to expand the boundary to cover the full field."),
					_("Are you sure you need boundaries?"), MessageBoxButton.OKCancel);

				if (result != MessageBoxResult.OK)
				{
					return;
				}
			}

			// Builds a usage tag such as "EXE Start_SurveyWork_Boundaries"; the mode suffix is
			// added only in survey work.
			var usageData = "EXE Start_" + ProjectVariables.Temp.CurrentWizardStep;
			if (ProjectVariables.Temp.CurrentWizardStep == LorvaLioWizardSteps.SurveyWork)
			{
				usageData += "_" + ProjectVariables.Temp.CollectionMode;
			}
			DiagnosticsLogger.Log(usageData);

			// True exactly in the paused state that GpsLogPointsPause leaves when the last fix was
			// good: Start allowed, Pause not, Stop allowed. After a stop Stop is false, so the
			// next start counts as fresh.
			bool isResetingPause = AllowRecordGpsStart && !AllowRecordGpsPause && AllowRecordGpsStop;

			// While recording, only Pause and Stop are offered and the collection mode is locked.
			AllowRecordGpsStart = false;
			AllowRecordGpsPause = true;
			AllowRecordGpsStop = true;
			ProjectVariables.Temp.AllowCollectionModeChange = false;
			// Machine-control verification only needs its active flag; the survey setup below does
			// not apply.
			if (ProjectVariables.Temp.CurrentWizardStep == LorvaLioWizardSteps.VerificationMachineControl)
			{
				ProjectVariables.Temp.MachineControlIsActive = true;
				return;
			}
			else if (ProjectVariables.Temp.CurrentWizardStep == LorvaLioWizardSteps.SurveyWork)
			{
				// A placeholder is added only on a fresh start, so resuming after a pause keeps
				// extending the same line. It is added only when the last entry already has a
				// name, so an existing unnamed entry is reused, and a null or empty list gets
				// none.
				if (!isResetingPause && ProjectVariables.Temp.CollectionMode != RawDataModes.None)
				{
					// Add a new empty drain\boundary as a 'placeholder'
					if (ProjectVariables.Temp.CollectionMode == RawDataModes.DrainPaths &&
						(ProjectVariables.DrainsBeingCollected?.Any() ?? false) &&
						!string.IsNullOrEmpty(ProjectVariables.DrainsBeingCollected[ProjectVariables.DrainsBeingCollected.Count - 1].Name))
					{
						ProjectVariables.DrainsBeingCollected.Add(new DrainLine
						{
							Name = _("Currently Being Collected")
						});
					}
					else if (ProjectVariables.Temp.CollectionMode == RawDataModes.Boundaries &&
						   (ProjectVariables.BoundariesBeingCollected?.Any() ?? false) &&
						   !string.IsNullOrEmpty(ProjectVariables.BoundariesBeingCollected[ProjectVariables.BoundariesBeingCollected.Count - 1].Name))
					{
						ProjectVariables.BoundariesBeingCollected.Add(new BoundaryLine
						{
							Name = _("Currently Being Collected")
						});
					}
				}

				// At most one logging flag becomes true, matching CollectionMode; mode None leaves
				// all three false.
				ProjectVariables.Temp.ElevationLoggingIsActive = ProjectVariables.Temp.CollectionMode == RawDataModes.Elevations;
				ProjectVariables.Temp.DrainsLoggingIsActive = ProjectVariables.Temp.CollectionMode == RawDataModes.DrainPaths;
				ProjectVariables.Temp.BoundaryLoggingIsActive = ProjectVariables.Temp.CollectionMode == RawDataModes.Boundaries;
			}
		}

		/// <summary>
		/// Moves to the paused state: Start is re-enabled only if the last GPS position was good,
		/// Stop stays available and the mode stays locked. Limits, previous as-applied points and
		/// the elevation log point are reset so resuming starts clean.
		/// </summary>
		public void GpsLogPointsPause()
		{
			var usageData = "EXE Pause_" + ProjectVariables.Temp.CurrentWizardStep;
			if (ProjectVariables.Temp.CurrentWizardStep == LorvaLioWizardSteps.SurveyWork)
			{
				usageData += "_" + ProjectVariables.Temp.CollectionMode;
			}
			DiagnosticsLogger.Log(usageData);

			AllowRecordGpsStart = _lastGpsPositionWasOk;
			AllowRecordGpsPause = false;
			AllowRecordGpsStop = true;
			ProjectVariables.Temp.AllowCollectionModeChange = false;
			LimitsApplied.Clear();
			_previousAsAppliedPoints.Clear();
			resetLogElevationPoint(); // make sure we start fresh here when logging (don't reused last log point or use log parameters from last time

			if (ProjectVariables.Temp.CurrentWizardStep == LorvaLioWizardSteps.SurveyWork)
			{
				ProjectVariables.Temp.ElevationLoggingIsActive = false;
				ProjectVariables.Temp.DrainsLoggingIsActive = false;
				ProjectVariables.Temp.BoundaryLoggingIsActive = false;
			}
			else if (ProjectVariables.Temp.CurrentWizardStep == LorvaLioWizardSteps.VerificationMachineControl)
			{
				ProjectVariables.Temp.MachineControlIsActive = false;
			}

		}

		/// <summary>
		/// Ends recording, unlocks the collection mode and, in survey work, returns the drain or
		/// boundary just finished. It returns null when that line was discarded as too short, and
		/// in every other step or mode.
		/// </summary>
		public object GpsLogPointsStop()
		{
			var usageData = "EXE Stop_" + ProjectVariables.Temp.CurrentWizardStep;
			if (ProjectVariables.Temp.CurrentWizardStep == LorvaLioWizardSteps.SurveyWork)
			{
				usageData += "_" + ProjectVariables.Temp.CollectionMode;
			}
			DiagnosticsLogger.Log(usageData);

			_previousAsAppliedPoints.Clear();

			AllowRecordGpsStart = _lastGpsPositionWasOk;
			AllowRecordGpsPause = false;
			AllowRecordGpsStop = false;
			ProjectVariables.Temp.AllowCollectionModeChange = true;
			LimitsApplied.Clear();
			resetLogElevationPoint(); // make sure we start fresh here when logging (don't reused last log point or use log parameters from last time

			if (ProjectVariables.Temp.CurrentWizardStep == LorvaLioWizardSteps.SurveyWork)
			{
				ProjectVariables.Temp.ElevationLoggingIsActive = false;
				ProjectVariables.Temp.DrainsLoggingIsActive = false;
				ProjectVariables.Temp.BoundaryLoggingIsActive = false;

				//Clean up if collecting a drain-path with only one drain-point.
				if (ProjectVariables.Temp.CollectionMode == RawDataModes.DrainPaths &&
					(ProjectVariables.DrainsBeingCollected?.Any() ?? false))
				{
					// Taken before cleanup; if cleanup removes anything the method returns null,
					// so a removed line is never returned.
					var recentlyFinishedDrain = ProjectVariables.DrainsBeingCollected[ProjectVariables.DrainsBeingCollected.Count - 1];

					//Considering that the last DrainLine might be the placeholder for collecting the next drain-path, we remove any DrainLine with fewer than two points.
					var invalidDrains = false;
					// Iterates over a copy because drains are removed from the list inside the
					// loop. Skip(1).Any() is false for fewer than two points; a drain with null
					// RealPoints gives null, not false, and is kept.
					foreach (var drainLine in ProjectVariables.DrainsBeingCollected.ToList())
					{
						if (drainLine.RealPoints?.Skip(1).Any() == false)
						{
							ProjectVariables.DrainsBeingCollected.Remove(drainLine);
							ProjectVariables.Drains = ProjectVariables.DrainsBeingCollected;
							invalidDrains = true;
						}
					}
					// Any removal, including an earlier drain or an empty placeholder, makes the
					// method redraw, warn and return null even if the last drain had enough
					// points.
					if (invalidDrains)
					{
						WelveRix.Singleton.CommunicationsHub.RequestAllRawPointsRedraw(this, RawDataModes.DrainPaths);
						MessageBoxHelper.ShowNonblocking(_("The drain needs to have at least two drain-points."), _("Whoops!"));
						return null;
					}

					return recentlyFinishedDrain;
				}
				else if(ProjectVariables.Temp.CollectionMode == RawDataModes.Boundaries &&
						ProjectVariables.BoundariesBeingCollected != null &&
						ProjectVariables.BoundariesBeingCollected.Any())
				{
					var recentlyFinishedBoundary = ProjectVariables.BoundariesBeingCollected[ProjectVariables.BoundariesBeingCollected.Count - 1];
					// Skip(2).Any() is false for fewer than three points; only the last boundary
					// is checked, and null Points keeps it.
					if (recentlyFinishedBoundary.Points?.Skip(2).Any() == false)
					{
						ProjectVariables.BoundariesBeingCollected.Remove(recentlyFinishedBoundary);
						WelveRix.Singleton.CommunicationsHub.RequestAllRawPointsRedraw(this, RawDataModes.Boundaries);
						MessageBoxHelper.ShowNonblocking(_("The boundary needs to have at least three boundary-points."), _("Whoops!"));
						return null;
					}
					return recentlyFinishedBoundary;
				}
			}
			else if (ProjectVariables.Temp.CurrentWizardStep == LorvaLioWizardSteps.VerificationMachineControl)
			{
				ProjectVariables.Temp.MachineControlIsActive = false;
			}
			return null;
		}

		public bool GpsControlsVisible
		{
			get { return _gpsControlsVisible; }
			set { setValue(ref _gpsControlsVisible, value); }
		}

		/// <summary>
		/// Sorted by the warning key, so the first entry decides which message is shown as current.
		/// </summary>
		public SortedList<GPSErrorsAndWarnings, GPSErrorOrWarningMessage> GPSErrorsAndWarningsList
		{
			get { return _gpsErrorsAndWarningsList; }
			set { setValue(ref _gpsErrorsAndWarningsList, value); }
		}

		public GPSErrorOrWarningMessage GpsCurrentErrorOrWarning
		{
			get { return _gpsCurrentErrorsOrWarning; }
			set { setValue(ref _gpsCurrentErrorsOrWarning, value); }
		}

		/// <summary>
		/// Adds or removes one warning under a lock on the list. Adding always refreshes the stored
		/// message, but change is reported only when the key is new or a removal found it, since
		/// SortedList raises no change events.
		/// </summary>
		private void setGPSWarningOrError(GPSErrorsAndWarnings errorOrWarning, bool isTriggered)
		{
			lock (GPSErrorsAndWarningsList)
			{
				bool changed;
				if (isTriggered)
				{
					changed = !GPSErrorsAndWarningsList.ContainsKey(errorOrWarning);
					GPSErrorsAndWarningsList[errorOrWarning] = GPSErrorsAndWarningsDisplay.Messages[errorOrWarning];
				}
				else
				{
					changed = GPSErrorsAndWarningsList.Remove(errorOrWarning);
				}

				if (changed)
				{
					onPropertyChanged(nameof(GPSErrorsAndWarningsList));
				}

				// Picks the first warning in key order; on an empty list FirstOrDefault yields a
				// default pair, so the current value is the type's default.
				GpsCurrentErrorOrWarning = GPSErrorsAndWarningsList.FirstOrDefault().Value;
			}
		}

		/// <summary>
		/// With Pause and Stop below, these flags hold the recording state: stopped offers only
		/// Start (if the fix is good), running offers Pause and Stop, paused offers Start and Stop.
		/// </summary>
		public bool AllowRecordGpsStart
		{
			get { return _allowRecordGpsStart; }
			set { setValue(ref _allowRecordGpsStart, value); }
		}

		public bool AllowRecordGpsPause
		{
			get { return _allowRecordGpsPause; }
			set { setValue(ref _allowRecordGpsPause, value); }
		}

		public bool AllowRecordGpsStop
		{
			get { return _allowRecordGpsStop; }
			set { setValue(ref _allowRecordGpsStop, value); }
		}


		public string GraderDiagnostics
		{
			get { return _graderDiagnostics; }
			set { setValue(ref _graderDiagnostics, value); }
		}

		/// <summary>
		/// Does nothing without control-output permission. Elevations are corrected and sent in
		/// implement order, and the loop stops at the first implement that is missing or NaN.
		/// </summary>
		public void OutputElevations(IDictionary<GPSModels.Implement, double> desiredElevations, DateTime? receiveTime = null)
		{
			if (Permissions.CanOutputControlStrings != Permission.Enabled)
				return;

			//Our Grade and Lighting device expect elevation commands for all three implements. The max implement-index for our devices is two and there will be a forth arrow implement-index.
			//In order to prevent our grade devices from mistaking an elevation command intended for the fourth arrow for an innvalid implement-index, we must not submit partail elevation commands.
			//I.e. either don't submit a command for all three implements, or don't submit at all.
			GPSModels.Implement[] allAddressableImplements = { GPSModels.Implement.Implement1, GPSModels.Implement.Implement2, GPSModels.Implement.Implement3 };
			var correctedElevations = new Dictionary<GPSModels.Implement, double>();
			foreach (var implement in allAddressableImplements)
			{
				// Given values for Implement1 and Implement3 but none for Implement2, only
				// Implement1 is sent; if Implement1 is missing, an empty dictionary is sent.
				var targetElevation = desiredElevations.ValueOrNull(implement) ?? double.NaN;
				if (double.IsNaN(targetElevation))
				{
					break;
				}
				correctedElevations.Add(implement, GetTargetElevationRaw(targetElevation));
			}

			GPSManager.SendElevationCommand(correctedElevations);

			if (receiveTime.HasValue)
			{
				// LagSeconds is a running average that weights the old value and the new delay
				// equally: from 0.2 s with a 400 ms delay it becomes 0.1 + 0.2 = 0.3 s.
				LagSeconds = LagSeconds * 0.5 + DateTime.Now.Subtract(receiveTime.Value).TotalMilliseconds * 0.5 / 1000;
			}
		}

		/// <summary>
		/// Adds to the design elevation the GPS zero offset (only when zero is set and the
		/// equipment is not DozerKino), the vertical nudge, and the reverse lift height. For
		/// example 100.0 + 0.5 + 0.02 + 0 gives 100.52.
		/// </summary>
		public double GetTargetElevationRaw(double targetElevation)
		{
			var basictamationOffset = ProjectVariables.IsZeroSet && ApplicationSettings.Implement.TypeOfEquipment != EquipmentType.DozerKino ? ProjectVariables.GPSZeroOffset : 0;
			var verticalNudge = ProjectVariables.VerticalNudge;

			double backingOffset = 0;
			// Parsed as (TravelDirection == Backward) == true; the lift applies only in dozer
			// mode, when going backward, with lift-in-reverse enabled.
			if (ApplicationSettings.Implement.DozerModeIsActive && TravelDirection == TravelDirections.Backward == true)
			{
				if (ApplicationSettings.Implement.DozerModeLiftInReverse)
				{
					backingOffset = ApplicationSettings.Implement.DozerModeLiftInReverseHeight;
				}
			}

			return targetElevation + basictamationOffset + verticalNudge + backingOffset;
		}

		/// <summary>
		/// Needs both control-output permission and cross-slope output enabled for the implement;
		/// the slopes are passed on without change.
		/// </summary>
		public void OutputCrossSlopeCommand(IDictionary<GPSModels.Implement, double> desiredCrossSlopes)
		{
			if (Permissions.CanOutputControlStrings != Permission.Enabled)
				return;

			if (ApplicationSettings.Implement.OutputCrossSlopeCommands == false)
				return;
			GPSManager.SendCrossSlopeCommand(desiredCrossSlopes);
		}

		/// <summary>
		/// Fits a circle through three GPS points, each at least
		/// _distanceBetweenTurningRadiusPoints from the one before, and keeps the radius between
		/// updates.
		/// </summary>
		private double calculateCurrentTurningRadius(Point newPoint)
		{
			//Uninitialized values must total 3, totally empty or only 1 or 2 of them.
			if (double.IsNaN(_currentTurningRadius))
			{
				//Only 1 empty will trigger the first fill of the points, and then exit without getting to the calculation.
				if (_turningCirclePoint1.HasNaN())
				{
					_turningCirclePoint1 = newPoint;
					// With fewer than two points no circle exists, so double.MaxValue is returned.
					return double.MaxValue;
				}
				//Only 1 empty will trigger the second fill of the points if sufficeintly different in position, and then exit without getting to the calculation.
				if (_turningCirclePoint2.HasNaN())
				{
					if (GeoCalcs.Distance(_turningCirclePoint1, newPoint) >= _distanceBetweenTurningRadiusPoints)
					{
						_turningCirclePoint2 = newPoint;
					}
					return double.MaxValue;
				}
				//Only 1 empty will trigger the third fill of the points if sufficeintly different in position, and then exit after performing the first calculation.
				if (_turningCirclePoint3.HasNaN())
				{
					if (GeoCalcs.Distance(_turningCirclePoint2, newPoint) >= _distanceBetweenTurningRadiusPoints)
					{
						_turningCirclePoint3 = newPoint;
						_currentTurningRadius = AngleCalcs.CircleRadius(_turningCirclePoint1, _turningCirclePoint2, _turningCirclePoint3);
					}
					// Until a third spaced point arrives this is still NaN, so callers can get NaN
					// here.
					return _currentTurningRadius;
				}
				//No empty will get here only if an uinitialized value was incapable previously of setting the values
				//The caller is willing to wait a complete overhaul of the inital points before allow another calculation.
			}
			// Reached once a radius exists, or when the radius is NaN while all three points are
			// already set. A point far enough from the newest one slides the window by one and the
			// radius is computed again; closer points return the cached radius.
			if (GeoCalcs.Distance(_turningCirclePoint3, newPoint) >= _distanceBetweenTurningRadiusPoints)
			{
				_turningCirclePoint1 = _turningCirclePoint2;
				_turningCirclePoint2 = _turningCirclePoint3;
				_turningCirclePoint3 = newPoint;

				_currentTurningRadius = AngleCalcs.CircleRadius(_turningCirclePoint1, _turningCirclePoint2, _turningCirclePoint3);
			}
			return _currentTurningRadius;
		}

#pragma warning disable IDE0051 // Remove unused private members
        private void debugWriteTurningCirclePoints()
		{
			var debugMessage1 = AngleCalcs.CircleRadius(_turningCirclePoint1, _turningCirclePoint2, _turningCirclePoint3).ToString("F2");
		}
#pragma warning restore IDE0051 // Remove unused private members
	}
}
