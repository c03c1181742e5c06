/*
 * Turns each GPS update into pass counts, as-applied data, logged points, target elevations and
 * cross-slope commands, and runs a periodic health check that raises or clears GPS warnings.
 * gpsChanged is the per-update entry point: it updates pass counts and as-applied data under a
 * lock, drops readings that are not good enough or have been superseded, and then, during the cut
 * step, either hands control to fancyAndDozerControlLogic or computes a look-ahead elevation and a
 * cross slope itself. Both paths write per-implement entries into TargetElevations, LimitsApplied
 * and DesiredCrossSlopes, which the output calls then send out. gpsLiveTimer_Tick re-evaluates
 * every warning on each tick and either fires a GPS-lost event or cancels the disconnect
 * countdown. That countdown and stopCountdownToStopGPS share TimeUntilGpsDisconnected as both the
 * remaining time and the cancel flag.
 */
using CommonLib;
using CommonLib.Comms;
using CommonLib.Comms.GPSModels;
using CommonLib.HelperCode;
using MapLib;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace WelveRix.Models
{
    public partial class AppModel : NotifyPropertyChanged
    {

        private GPSErrorOrWarningMessage _gpsCurrentErrorsOrWarning = null;
        private bool _allowRecordGpsStart;
        private bool _allowRecordGpsPause;
        private bool _allowRecordGpsStop;
        private string _graderDiagnostics;


        private GPSManager _gPSManager;

        /// <summary>
        /// The getter reads only Implement1's entry and falls back to 0 when it is missing. The
        /// setter writes one value to all three implements, so setting 2.5 leaves Implement1,
        /// Implement2 and Implement3 each at 2.5.
        /// </summary>
        public double CrossSlope { get => DesiredCrossSlopes.ContainsKey(Implement.Implement1) ? DesiredCrossSlopes[Implement.Implement1] : 0;
            set 
            {
                // NaN or infinite values are reported to telemetry and dropped, so the dictionary
                // keeps its previous finite values.
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    Telemetry.TrackException(new InvalidOperationException($"Somehow had NaNs or infinity set as the primary cross slope. Value: {value}"));
                    return;
                }

                // Upsert is used instead of the indexer because an implement's key may not be in
                // the dictionary yet.
                DesiredCrossSlopes.Upsert(Implement.Implement1, value);
                DesiredCrossSlopes.Upsert(Implement.Implement2, value);
                DesiredCrossSlopes.Upsert(Implement.Implement3, value);
                onPropertyChanged(nameof(CrossSlope));
            } }

        private LorvaLioProjectVariablesV2 _projectVariables;

        private LorvaLioProjects _projectFiles;
        private bool _hasWarnedAboutDistance;
        private bool _keepAllData;
        private bool _hasInitalisediGradeConfig;
        private bool? _languageTranslationFilesExists;
        private bool _setFitsToAutoFlag;
        private Point3DAndHeading? _utmPointPreviousPassCount = null;

        /// <summary>
        /// Handles one GPS update for one implement. The order of the steps matters: pass counting
        /// runs even on a poor fix, while everything that drives the machine runs only after the
        /// fix check and the staleness check have passed.
        /// </summary>
        internal void gpsChanged(GPSManager manager, GPSState implement)
        {
            // An unpopulated state has no usable position, so it is ignored before any shared
            // state is touched.
            if (!implement.IsPopulated)
            {
                return;
            }

            // When RTK is not required, any populated reading counts as good enough. When it is
            // required, the fix quality itself must pass.
            bool isGpsOk = !GpsRtkRequired || implement.IsFixQualityOk();
            // In the pass-counter junction receiver configuration, Implement2 is a pull-behind.
            // This decides whether Implement2 counts passes and which source supplies the logged
            // points.
            bool implement2IsPullBehind = ApplicationSettings.Implement.ImplementConfiguration == ImplementConfiguration.Two_Passcounter_Junction_Receiver;

            // Pass counting and as-applied updates can be reached from updates for several
            // implements, so they are serialised on a shared lock object.
            lock (_gpsChangedLockObject)
            {
                //Implement #1 and #2 both have passcounting.
                if (implement.Id == CommonLib.Comms.GPSModels.Implement.Implement1 || (implement.Id == CommonLib.Comms.GPSModels.Implement.Implement2 && implement2IsPullBehind))
                {
                    // Runs regardless of isGpsOk, so pass counts keep advancing on a poor fix.
                    applyPassCount(implement);
                }

                if (isGpsOk)
                {
                    applyAsAppliedData(implement);
                }
            }

            if (!isGpsOk)
            {
                //We really shouldn't do anything about control until the gps says its ok
                return;
            }

            // Compares the manager's current state for this implement with the one passed in by
            // hash code, so that control logic acts only on the latest reading.
            if (manager.GetGPS(implement.Id).GetHashCode() != implement.GetHashCode())
            {
                return; //Someone has updated the state before our event handler got called
            }

            // The UTM zone is copied from the GPS configuration on every good update, so later
            // UTM-based lookups use the configured zone.
            ProjectVariables.SetUtmZone(GPSManager.GPSConfig.UtmZone, GPSManager.GPSConfig.UtmNS);
            // Tractor GPS drives collection only when the setting is on, the wizard is in the
            // data-collection step, the receiver type is custom NMEA and the tractor stream
            // actually has data. All four conditions must hold.
            bool controllingWithTractor = ApplicationSettings.Implement.TryUseTractorGPSInCollection && ProjectVariables.Temp.CurrentWizardStep == LorvaLioWizardSteps.CollectData
                                          && GPSManager.GPSConfig.GPSType == CommonLib.Comms.GpsType.CustomNmea && manager.TractorGPS.HasData;

            // Exactly one of tractor, blade 1 or blade 2 (the pass counter) can be the source of
            // logged points, because these two flags are both false whenever the tractor is used
            // and otherwise differ on the pull-behind flag.
            bool blade1GPSEnabled = !controllingWithTractor && !implement2IsPullBehind;
            bool blade2GPSEnabled = !controllingWithTractor && implement2IsPullBehind;

            //Only log a 3d point for display and the WebView when Blade #1 uses GPS or when the tractor gps is being used
            if (ProjectVariables.Temp.IsLogging)
            {
                // A point is logged only when the update comes from whichever source is currently
                // selected, so each position is recorded once rather than once per receiver.
                if ((controllingWithTractor && implement.Id == CommonLib.Comms.GPSModels.Implement.Tractor) || (blade1GPSEnabled && implement.Id == CommonLib.Comms.GPSModels.Implement.Implement1) || (blade2GPSEnabled && implement.Id == CommonLib.Comms.GPSModels.Implement.PassCounter))
                {
                    // Logging is marshalled onto the UI thread because the logged points feed
                    // display.
                    DispatcherHelper.RunOnUI(() =>
                    {
                        logElevationPoint(implement);
                    });
                }
            }

            // On a road header, tractor readings are thinned out by declutterGpsPoints before they
            // are added to the tractor queue.
            if (ApplicationSettings.Implement.TypeOfEquipment == EquipmentType.RoadHeader && implement.Id == CommonLib.Comms.GPSModels.Implement.Tractor && implement.HasData)
            {
                declutterGpsPoints(implement, manager.TractorQueue.Add);
            }

            GPSStateWithBladeYaw gpsWithBlade = implement as GPSStateWithBladeYaw;
            // The grader path needs both the blade-yaw state type and the motor-grader equipment
            // setting. A blade-yaw state on any other machine is treated like a plain implement.
            bool isGrader = gpsWithBlade != null && ApplicationSettings.Implement.TypeOfEquipment == EquipmentType.MotorGrader;
            if (isGrader)
            {
                Point3D diagnosticsOrientedOffset = gpsWithBlade.GetOrientedOffset();
                // The offsets are scaled by 100 and shown signed with one decimal. For example, an
                // X offset of 0.123 becomes +12.3 and a pitch of -1.5 becomes -01.5.
                GraderDiagnostics = string.Format("ΔX={0:+00.0;-00.0}  ΔY={1:+00.0;-00.0}  ΔZ={2:+00.0;-00.0}\nP°={3:+00.0;-00.0}  R°={4:+00.0;-00.0}  Y°={5:+00.0;-00.0}",
                                                  100 * diagnosticsOrientedOffset.X,
                                                  100 * diagnosticsOrientedOffset.Y,
                                                  100 * diagnosticsOrientedOffset.Z,
                                                  implement.Pitch, implement.Roll, gpsWithBlade.GraderYawDegrees);
            }

            //We calculate heights at the next point.
            bool isPerformCut = ProjectVariables.Temp.CurrentWizardStep == LorvaLioWizardSteps.PerformCut
                                && implement.Id != CommonLib.Comms.GPSModels.Implement.Tractor
                                && implement.Id != CommonLib.Comms.GPSModels.Implement.PassCounter;

            // With a surface-only positioner, the combined elevation and cross-slope routine is
            // bypassed even when slopes could be controlled.
            bool positionerRequiresSurface = ApplicationSettings.Implement.BladePositioner == BladePositionAlgorithm.SurfaceOnly;
            // Slopes are controllable when cross-slope commands are output and either cross-slope
            // control is engaged or the positioner is cross-slope only. Road headers are always
            // excluded.
            bool machineCanControlSlopes = 
                this.ApplicationSettings.Implement.OutputCrossSlopeCommands
                && (IsCrossSlopeControlEngaged || this.ApplicationSettings.Implement.BladePositioner == BladePositionAlgorithm.CrossSlopeOnly)
                && !(ApplicationSettings.Implement.TypeOfEquipment == EquipmentType.RoadHeader);
            // Only one of the two control paths runs per update. The early return skips the
            // cross-slope section below, because fancyAndDozerControlLogic already sets and
            // outputs cross slope itself.
            if (isPerformCut && !positionerRequiresSurface && machineCanControlSlopes)
            {
                //Highest priority blade control algorithm available, otherwise we will end up controlling the dozer twice. Actual slope will be calculated on a per-implement basis.
                fancyAndDozerControlLogic(implement);
                return;
            }
            else if (isPerformCut)
            {
                // The look-ahead point is the position projected forward by speed times
                // LookAheadTime. For a grader it is then replaced by the blade's real position.
                Point lookAheadPosition = implement.GetLookAheadLocation(ApplicationSettings.Implement.LookAheadTime);
                if (isGrader)
                {
                    lookAheadPosition = gpsWithBlade.GetRealPosition().ToPoint();
                }

                (Limits appliedLimits, double? lookAheadElevation) = this.getDesiredElevation(lookAheadPosition);
                if (isGrader)
                {
                    lookAheadElevation = gpsWithBlade.GetCommandZ(lookAheadElevation);
                }

                // When no design elevation is found, the current raw height is stored instead.
                // This means the target equals where the implement already is, and the dictionary
                // always holds a number for this implement.
                TargetElevations[implement.Id] = lookAheadElevation ?? implement.UtmPositionRaw.Z;
                LimitsApplied[implement.Id] = appliedLimits;

                // Targets are always kept up to date, but they are only sent while machine control
                // is active.
                if (ProjectVariables.Temp.MachineControlIsActive)
                {
                    OutputElevations(TargetElevations, implement.LocalTimeOfReading);
                }

                //Dozermode specific code
                if (implement.Id == Implement.Implement1)
                {
                    //Dozermode specific code
                    if (this.ApplicationSettings.Implement.DozerModeIsActive)
                    {
                        // The turning radius is computed here and stored as PreviousTurnRadius at
                        // the end, so the next update can compare against it.
                        double turningRadius = calculateCurrentTurningRadius(implement.UtmPositionZeroCalibrated.ToPoint());

                        // Below 0.2 speed the machine is treated as stopped. The direction and
                        // heading it had are saved so that the direction can be restored or
                        // inferred when it moves again.
                        if (implement.Speed < 0.2 && TravelDirection != TravelDirections.NotMoving) //Not moving, become unparked
                        {
                            PreviousTravelDirection = TravelDirection;
                            PreviousTravelHeading = implement.Heading;
                            TravelDirection = TravelDirections.NotMoving;
                        }
                        else if (implement.Speed >= 0.2) //Moving, become parked
                        {
                            // PreviousTravelHeading starts as NaN. Seeding it with the current
                            // heading makes the first comparison show no change.
                            if (double.IsNaN(PreviousTravelHeading))
                            {
                                PreviousTravelHeading = implement.Heading;
                            }

                            if (TravelDirection == TravelDirections.NotMoving) //Not already parked
                            {
                                // After a stop, a heading change of more than 135 degrees means
                                // the machine is moving the other way. For example, stopping at
                                // heading 10 while going Forward and moving off at heading 190 (a
                                // 180-degree change) gives Reverse.
                                if (Math.Abs(AngleCalcs.DifferenceBetweenAngles(PreviousTravelHeading, implement.Heading)) > 135)
                                {
                                    if (PreviousTravelDirection == TravelDirections.Forward)
                                    {
                                        TravelDirection = TravelDirections.Reverse;
                                    }
                                    else if (PreviousTravelDirection == TravelDirections.Reverse)
                                    {
                                        TravelDirection = TravelDirections.Forward;
                                    }
                                    else
                                    {
                                        // A large turn after a stop with no known Forward or
                                        // Reverse direction gives Unsure.
                                        TravelDirection = TravelDirections.Unsure;
                                    }
                                }
                                else
                                {
                                    // A small heading change while stopped keeps the direction the
                                    // machine had before it stopped.
                                    TravelDirection = PreviousTravelDirection;
                                }
                            }
                            else if (TravelDirection == TravelDirections.Forward || TravelDirection == TravelDirections.Reverse)
                            {
                                // While moving, a heading change of more than 135 degrees within
                                // one update also flips Forward and Reverse. Unsure is left
                                // unchanged by this branch.
                                if (Math.Abs(AngleCalcs.DifferenceBetweenAngles(PreviousTravelHeading, implement.Heading)) > 135)
                                {
                                    if (TravelDirection == TravelDirections.Forward)
                                    {
                                        TravelDirection = TravelDirections.Reverse;
                                    }
                                    else if (TravelDirection == TravelDirections.Reverse)
                                    {
                                        TravelDirection = TravelDirections.Forward;
                                    }
                                    else
                                    {
                                        TravelDirection = TravelDirections.Unsure;
                                    }
                                }
                            }

                            // Each moving update becomes the reference point for the next
                            // comparison.
                            PreviousTravelDirection = TravelDirection;
                            PreviousTravelHeading = implement.Heading;
                        }

                        implement.TravelDirection = TravelDirection;
                        PreviousTurnRadius = turningRadius;
                    }
                    else
                    {
                        // Without dozer mode, Implement1 is always treated as going forward.
                        implement.TravelDirection = TravelDirections.Forward;
                    }
                }
            }

            //CrossSlope calcs
            if (ProjectVariables.Temp.CurrentWizardStep == LorvaLioWizardSteps.PerformCut)
            {
                //Calculate Crossslope
                var surface = ProjectVariables.CurrentRaster(SurfaceLayerTypesV2.Targets);
                // The tractor has no blade, so it gets no cross-slope entry.
                if (implement.Id != Implement.Tractor)
                {
                    // A desired cross slope is derived from the design surface only when
                    // cross-slope control is engaged or commands are not output. Otherwise the
                    // existing entry is kept.
                    if (IsCrossSlopeControlEngaged || !ApplicationSettings.Implement.OutputCrossSlopeCommands)
                    {
                        var heading = implement.Heading;

                        var offsetproj = new Vector();
                        // With a zero or negative look-ahead time, the offset stays zero and the
                        // slope is sampled at the current position.
                        if (ApplicationSettings.Implement.LookAheadTime > 0)
                        {
                            // For example, at a SpeedMS of 2 and a LookAheadTime of 0.5, the
                            // sample point is moved 1 unit along the heading.
                            var distance = (implement.SpeedMS * ApplicationSettings.Implement.LookAheadTime);
                            offsetproj = new Vector(0, distance).Rotate(heading);
                        }

                        var utmPosition = implement.UtmPositionZeroCalibrated.ToPoint() + offsetproj;
                        double width = implement.Id == Implement.Implement1 ? ApplicationSettings.Implement.Implement1Width : (implement.Id == Implement.Implement2 ? ApplicationSettings.Implement.Implement2Width : ApplicationSettings.Implement.Implement3Width);
                        if (isGrader)
                        {
                            width = gpsWithBlade.GetEffectiveWidth();
                        }

                        // The two sample points lie half the blade width to either side of the
                        // (projected) position, perpendicular to the heading.
                        var left = utmPosition + new Vector(-1 * width / 2, 0).Rotate(heading);
                        var right = utmPosition + new Vector(width / 2, 0).Rotate(heading);

                        var leftV = RasterMorphs.GetRasterValueClosestQuad(surface, left.X, left.Y);
                        var rightV = RasterMorphs.GetRasterValueClosestQuad(surface, right.X, right.Y);

                        double cs = 0;
                        // If either sample falls on the surface's null value, or the width is
                        // zero, the slope stays 0. This also avoids dividing by zero.
                        if (leftV != surface.NullValue && rightV != surface.NullValue && width != 0)
                        {
                            // Gives percent slope. For example, a left value of 100.10, a right
                            // value of 100.00 and a width of 4 give 100 * 0.10 / 4 = 2.5.
                            cs = 100 * (leftV - rightV) / width;
                        }

                        if (isGrader)
                        {
                            //Tolerances were given in "Blade Pitch" so we account for that here after normalizing to blade width
                            cs = gpsWithBlade.GetCommandCrossSlopePercentage(cs);
                        }
                        DesiredCrossSlopes[implement.Id] = cs;
                    }
                }

                // The CrossSlope property reads only Implement1, so only its updates raise the
                // change notification.
                if (implement.Id == Implement.Implement1)
                {
                    onPropertyChanged(nameof(CrossSlope));
                }

                if (isPerformCut && ApplicationSettings.Implement.OutputCrossSlopeCommands)
                {
                    bool outside;
                    // The inside/outside test always uses Implement1's position, whichever
                    // implement triggered this update.
                    getCurrentRasterValue(surface, surface.EdgesKdTree, GPSManager.Implement1.UtmPositionZeroCalibrated.ToPoint(), out outside);

                    // Cross-slope commands go out only when Implement1 is over the surface and
                    // machine control is active.
                    if (!outside && ProjectVariables.Temp.MachineControlIsActive)
                    {
                        OutputCrossSlopeCommand(DesiredCrossSlopes);
                    }
                }
            }
        }


        /// <summary>
        /// Set on each timer tick to whether Implement1's altitude is finite and its fix passes.
        /// The tick then reads it to enable recording and to choose between firing GPS lost and
        /// cancelling the countdown.
        /// </summary>
        private bool _lastGpsPositionWasOk;

        /// <summary>
        /// Combined control path: it finds the design elevation and cross slope at the look-ahead
        /// point in one lookup, stores and outputs them, and then updates dozer travel direction
        /// like the look-ahead path in gpsChanged.
        /// </summary>
        private void fancyAndDozerControlLogic(GPSState implement)
        {
            // Repeats the cut-step and implement checks, so a call for the tractor, the pass
            // counter or outside the cut step does nothing.
            if (ProjectVariables.Temp.CurrentWizardStep != LorvaLioWizardSteps.PerformCut || implement.Id == Implement.Tractor || implement.Id == Implement.PassCounter)
            {
                return;
            }

            var lookAheadDistance = implement.SpeedMS * ApplicationSettings.Implement.LookAheadTime;
            // The look-ahead vector is flat (Z stays 0), so only the horizontal position moves
            // forward along the heading.
            var lookaheadVector = new Vector3D(0, lookAheadDistance, 0).RotateIn2d(implement.Heading);
            var bladeWidth = implement.Id == Implement.Implement1 ? ApplicationSettings.Implement.Implement1Width : (implement.Id == Implement.Implement2 ? ApplicationSettings.Implement.Implement2Width : ApplicationSettings.Implement.Implement3Width);

            Point3D position = implement.UtmPositionZeroCalibrated;

            GPSStateWithBladeYaw gpsWithBlade = implement as GPSStateWithBladeYaw;
            bool isGrader = gpsWithBlade != null && ApplicationSettings.Implement.TypeOfEquipment == EquipmentType.MotorGrader;
            if (isGrader)
            {
                bladeWidth = gpsWithBlade.GetEffectiveWidth();
                position = gpsWithBlade.GetRealPosition();
            }

            (Limits appliedLimits, double? lookAheadElevation, double? crossSlope) = this.getDesiredElevationWithCrossSlope(position + lookaheadVector, implement.Heading, bladeWidth);
            if (isGrader)
            {
                // For a grader, the commanded height accounts for the cross slope, and the slope
                // is then converted into the blade's command form. A missing slope is treated as 0
                // in both steps.
                lookAheadElevation = gpsWithBlade.GetCommandZ(lookAheadElevation, crossSlope ?? 0);
                crossSlope = gpsWithBlade.GetCommandCrossSlopePercentage(crossSlope ?? 0);
            }

            // As on the other path, a missing elevation falls back to the raw current height.
            TargetElevations[implement.Id] = lookAheadElevation ?? implement.UtmPositionRaw.Z;
            LimitsApplied[implement.Id] = appliedLimits;

            if (ProjectVariables.Temp.MachineControlIsActive)
            {
                OutputElevations(TargetElevations, implement.LocalTimeOfReading);
            }

            // When cross-slope commands are output but control is not engaged, the stored desired
            // slope for this implement is left unchanged.
            if (this.IsCrossSlopeControlEngaged || !ApplicationSettings.Implement.OutputCrossSlopeCommands)
            {
                DesiredCrossSlopes[implement.Id] = (crossSlope ?? 0);
                if (implement.Id == Implement.Implement1)
                {
                    onPropertyChanged(nameof(CrossSlope));
                }
            }

            // Unlike the other path, this sends cross-slope commands without checking whether
            // Implement1 is inside the surface.
            if (ProjectVariables.Temp.MachineControlIsActive && ApplicationSettings.Implement.OutputCrossSlopeCommands)
            {
                OutputCrossSlopeCommand(DesiredCrossSlopes);
            }

            if (implement.Id == Implement.Implement1)
            {
                //Dozermode specific code
                if (this.ApplicationSettings.Implement.DozerModeIsActive)
                {
                    // The travel-direction logic below matches the dozer-mode block in gpsChanged.
                    // It uses a 0.2 speed threshold and a 135-degree heading flip.
                    double turningRadius = calculateCurrentTurningRadius(implement.UtmPositionZeroCalibrated.ToPoint());

                    //Convert GPS Direction Of Travel into Travel Direction/Parked/Unparked
                    //Parked/UnParked based on speed
                    if (implement.Speed < 0.2 && TravelDirection != TravelDirections.NotMoving) //Not moving, become unparked
                    {
                        PreviousTravelDirection = TravelDirection;
                        PreviousTravelHeading = implement.Heading;
                        TravelDirection = TravelDirections.NotMoving;
                    }
                    else if (implement.Speed >= 0.2) //Moving, become parked
                    {
                        if (double.IsNaN(PreviousTravelHeading))
                        {
                            PreviousTravelHeading = implement.Heading;
                        }

                        if (TravelDirection == TravelDirections.NotMoving) //Not already parked
                        {
                            if (Math.Abs(AngleCalcs.DifferenceBetweenAngles(PreviousTravelHeading, implement.Heading)) > 135)
                            {
                                if (PreviousTravelDirection == TravelDirections.Forward)
                                {
                                    TravelDirection = TravelDirections.Reverse;
                                }
                                else if (PreviousTravelDirection == TravelDirections.Reverse)
                                {
                                    TravelDirection = TravelDirections.Forward;
                                }
                                else
                                {
                                    TravelDirection = TravelDirections.Unsure;
                                }
                            }
                            else
                            {
                                TravelDirection = PreviousTravelDirection;
                            }
                        }
                        else if (TravelDirection == TravelDirections.Forward || TravelDirection == TravelDirections.Reverse)
                        {
                            if (Math.Abs(AngleCalcs.DifferenceBetweenAngles(PreviousTravelHeading, implement.Heading)) > 135)
                            {
                                if (TravelDirection == TravelDirections.Forward)
                                {
                                    TravelDirection = TravelDirections.Reverse;
                                }
                                else if (TravelDirection == TravelDirections.Reverse)
                                {
                                    TravelDirection = TravelDirections.Forward;
                                }
                                else
                                {
                                    TravelDirection = TravelDirections.Unsure;
                                }
                            }
                        }

                        PreviousTravelDirection = TravelDirection;
                        PreviousTravelHeading = implement.Heading;
                    }

                    implement.TravelDirection = TravelDirection;
                    PreviousTurnRadius = turningRadius;
                }
                else
                {
                    implement.TravelDirection = TravelDirections.Forward;
                }
            }
        }



        /// <summary>
        /// Sends the current targets while the machine sits still in the cut step without active
        /// control. It returns true only when something was sent.
        /// </summary>
        public bool OutputNMEAStringIfNotMovingOrControlling()
        {
            // A missing manager or implement gives a null implement and a speed of 0, and the null
            // implement then causes a false return below.
            var implement = this.GPSManager?.Implement1;
            var speed = (implement?.Speed ?? 0);
            // Checked first, so nothing is sent unless output permission is exactly Allowed.
            if (this.Permissions.CanOutputControlStrings != Permission.Allowed)
            {
                return false;
            }

            //if it's moving, not cutting or we're already controlling, don't send control messages
            if ((implement == null) ||
                (speed >= this.GPSManager.GPSConfig.MinControlSpeedEffective || ProjectVariables?.Temp?.CurrentWizardStep != LorvaLioWizardSteps.PerformCut ||
                ProjectVariables?.Temp?.MachineControlIsActive == true))
            {
                return false;
            }

            CommonLib.HelperCode.IO.DiagnosticsLogger.Log($"# Not moving ({speed:N2})km/h, not controlling");

            // Below the second minimum speed, the elevation and cross-slope targets are resent.
            // Between that speed and the control minimum, only a fixed string is written to the
            // NMEA port, if one is open.
            if (speed < GPSManager.Config.iGrade2MinControlSpeed)
            {
                OutputElevations(TargetElevations);
                OutputCrossSlopeCommand(DesiredCrossSlopes);
            }
            else
            {
                NmeaPort?.Write("$JD,VER\r\n");
            }

            return true;
        }

        /// <summary>
        /// Only the two RTK fix qualities pass. Every other fix quality fails.
        /// </summary>
        private static bool isFixQualityOk(FixQuality fix)
        {
            return fix == FixQuality.Rtk || fix == FixQuality.HRtk;
        }
        
        /// <summary>
        /// Runs periodically and re-evaluates every GPS warning from the current state on each
        /// tick, so a warning whose condition has gone away is passed false rather than left as it
        /// was.
        /// </summary>
        private void gpsLiveTimer_Tick(object sender, EventArgs e)
        {
            // Unlike gpsChanged, this tractor test does not require the tractor stream to have
            // data.
            bool controllingWithTractor = ProjectVariables.Temp.CurrentWizardStep == LorvaLioWizardSteps.CollectData
                && ApplicationSettings.Implement.TryUseTractorGPSInCollection && GPSManager.Config.GPSType == CommonLib.Comms.GpsType.CustomNmea;


            GPSState gps1 = GPSManager.Implement1;
            GPSState gps2 = GPSManager.Implement2;
            GPSState gps3 = GPSManager.Implement3;

            // The altitude check covers only Implement1, and it rejects NaN and infinity.
            bool isGpsOk = !double.IsNaN(gps1.AltitudeZeroCalibrated) && !double.IsInfinity(gps1.AltitudeZeroCalibrated);

            bool isGpsFixOk = !GpsRtkRequired || gps1.IsFixQualityOk();
            bool isMinSatisfactoryNumberSatsUp = gps1.NumberOfSatellites >= ApplicationSettings.GpsMinSatelliteCount;

            _lastGpsPositionWasOk = isGpsOk && isGpsFixOk;

            setGPSWarningOrError(GPSErrorsAndWarnings.NoGpsData, !gps1.HasData);
            setGPSWarningOrError(GPSErrorsAndWarnings.InvalidGpsAltitude, !isGpsOk);
            // The RTK warning is suppressed while the tractor is being used for collection.
            setGPSWarningOrError(GPSErrorsAndWarnings.GpsFixQualityNotRtk, !(controllingWithTractor || isGpsFixOk));

            setGPSWarningOrError(GPSErrorsAndWarnings.GpsFixQualityNotSBAS, (gps2.FixQuality == FixQuality.Rtk || gps2.FixQuality == FixQuality.HRtk) && !GpsRtkRequired);
            setGPSWarningOrError(GPSErrorsAndWarnings.GpsFixQualityNotSBAS, (gps2.FixQuality == FixQuality.Rtk || gps2.FixQuality == FixQuality.HRtk || gps3.FixQuality == FixQuality.Rtk || gps3.FixQuality == FixQuality.HRtk) && !GpsRtkRequired);

            // This warning applies when the tractor is the position source (during collection or
            // on a road header), RTK is required and the tractor's fix is not RTK.
            setGPSWarningOrError(GPSErrorsAndWarnings.GpsIdleTickerNoGPSRTKSignal, (controllingWithTractor || ApplicationSettings.Implement.TypeOfEquipment == EquipmentType.RoadHeader) && GpsRtkRequired && !isFixQualityOk(GPSManager.TractorGPS.FixQuality));
            setGPSWarningOrError(GPSErrorsAndWarnings.NotEnoughSatellites, !isMinSatisfactoryNumberSatsUp);
            setGPSWarningOrError(GPSErrorsAndWarnings.ExceedsMaximumVDOP, (gps1.VDOP > ApplicationSettings.GpsMaxVDOP));

            bool isImpl1UpToDate = (DateTime.Now - GPSManager.GetGPS(Implement.Implement1).LocalTimeOfReading).TotalSeconds <= ApplicationSettings.GpsIdleTimeout;
            setGPSWarningOrError(GPSErrorsAndWarnings.NotUpdatedUsingIdleTicker, !isImpl1UpToDate);

            // With a single implement, Implement2 is always counted as up to date.
            bool isImpl2UpToDate = ApplicationSettings.Implement.ImplementConfiguration == ImplementConfiguration.One || (DateTime.Now - GPSManager.Implement2.LocalTimeOfReading).TotalSeconds <= ApplicationSettings.GpsIdleTimeout;
            // True when a sensor is in use and its last update is older than the idle timeout.
            // This raises SpeedSensorNotUpdatedInTime.
            bool isSensorTimelyUpdated = ProjectVariables.IsUsingSensor && (DateTime.Now - GPSManager.SensorLastUpdate).TotalSeconds > ApplicationSettings.GpsIdleTimeout;
            setGPSWarningOrError(GPSErrorsAndWarnings.GpsIdleTickerImpl2NotUpdated, !isImpl2UpToDate && ApplicationSettings.Implement.ImplementConfiguration == ImplementConfiguration.Two_Passcounter_Junction_Receiver);
            setGPSWarningOrError(GPSErrorsAndWarnings.GpsIdleTickerGpsReceiverNotUpdated, !isImpl2UpToDate);
            setGPSWarningOrError(GPSErrorsAndWarnings.SpeedSensorNotUpdatedInTime, isSensorTimelyUpdated);

            setGPSWarningOrError(GPSErrorsAndWarnings.GpsNotRTKTimeout, GpsRtkRequired && GPSManager.Implement1.DifferentialTime > ApplicationSettings.GpsRtkTimeout);
            setGPSWarningOrError(GPSErrorsAndWarnings.GpsLessThanHalfTimeout, ((DateTime.Now - GPSManager.Implement1.LocalTimeOfReading).TotalSeconds > ApplicationSettings.GpsIdleTimeout / 2));
            setGPSWarningOrError(GPSErrorsAndWarnings.GpsLessThanHalfRTKTimeout, GpsRtkRequired && GPSManager.Implement1.DifferentialTime > ApplicationSettings.GpsRtkTimeout / 2);

            // Starting a recording becomes possible once the position is good, unless a start or
            // pause is already allowed.
            if (_lastGpsPositionWasOk && !AllowRecordGpsStart && !AllowRecordGpsPause)
            {
                AllowRecordGpsStart = true;
            }

            // Runs after the enable step so that, in the cut step without output permission, the
            // start option is always turned off.
            if (Instance.ProjectVariables.Temp.CurrentWizardStep == LorvaLioWizardSteps.PerformCut && Permissions.CanOutputControlStrings == Permission.Forbidden)
            {
                AllowRecordGpsStart = false;
            }

            // Each tick with a bad position fires GPS lost again. A good tick cancels any running
            // disconnect countdown.
            if (!_lastGpsPositionWasOk)
            {
                WelveRix.Singleton.CommunicationsHub.FireGpsLost();
            } 
            else
            {
                stopCountdownToStopGPS();
            }
        }

        /// <summary>
        /// While counting down, this holds the remaining time. Default (zero) means no countdown is
        /// running, and writing default stops a running loop.
        /// </summary>
        public TimeSpan TimeUntilGpsDisconnected { get; set; }
        /// <summary>
        /// Counts down 30 seconds while GPS stays lost, then turns off recording start and stops
        /// point logging. It is async void, so callers do not wait for the countdown to finish.
        /// </summary>
        private async void startCountdownToStopGPS()
        {
            // Only one countdown runs at a time, and none starts unless machine control is active.
            if (TimeUntilGpsDisconnected != default || !ProjectVariables.Temp.MachineControlIsActive)
            {
                //Nothing to do if we've already had a countdown
                return;
            }

            // The spoken warning is spoken at most once every 5 seconds, even if several
            // countdowns are started and cancelled in a row.
            if (DateTime.Now - _lastTimeWeSaidGPSLost > TimeSpan.FromSeconds(5))
            {
                _lastTimeWeSaidGPSLost = DateTime.Now;
                SpeechSynth.SayAsync(NGettext.Wpf.Translation._("GPS Lost"));
            }

            DateTime time = DateTime.UtcNow;
            //30 was chosen as balance of: we want to make sure this isn't false positivey, but we don't want it to take forever in case the user walks away while recording
            var endTime = time + TimeSpan.FromSeconds(30);
            var interval = TimeSpan.FromMilliseconds(100); // work around awaiting a 0 second delay

            // Set before the loop so that the default check on the first iteration does not end
            // the countdown immediately.
            TimeSpan durationUntilTime = endTime - time;
            TimeUntilGpsDisconnected = durationUntilTime;
            while (durationUntilTime > TimeSpan.Zero)
            {
                // stopCountdownToStopGPS sets the value to default. This check sees that at the
                // next step, within about one interval, and quits without stopping logging.
                if (TimeUntilGpsDisconnected == default)
                {
                    //it was applied again
                    return;
                }
                TimeUntilGpsDisconnected = durationUntilTime;

                // The last wait is shortened to the time remaining, so the loop ends close to the
                // 30-second mark instead of overrunning by up to 100 ms.
                if(durationUntilTime < interval)
                {
                    interval = durationUntilTime;
                }

                await Task.Delay(interval);
                // Remaining time is recomputed from the UTC clock rather than by subtracting
                // intervals, so slow delays do not stretch the countdown.
                durationUntilTime = endTime - DateTime.UtcNow;
            }

            // Reached only when the full 30 seconds pass without a cancel. Resetting to default
            // afterwards lets a later loss start a new countdown.
            AllowRecordGpsStart = false;
            GpsLogPointsStop();
            TimeUntilGpsDisconnected = default;
        }

        /// <summary>
        /// Cancels a running countdown by resetting TimeUntilGpsDisconnected. It speaks the
        /// reconnect message, at most once every 5 seconds, only when a countdown was actually
        /// running.
        /// </summary>
        private void stopCountdownToStopGPS()
        {
            if (TimeUntilGpsDisconnected != default)
            {
                TimeUntilGpsDisconnected = default;

                if (DateTime.Now - _lastTimeWeSaidGPSResumed > TimeSpan.FromSeconds(5))
                {
                    _lastTimeWeSaidGPSResumed = DateTime.Now;
                    SpeechSynth.SayAsync(NGettext.Wpf.Translation._("GPS Reconnected"));
                }
            }
        }
    }
}
