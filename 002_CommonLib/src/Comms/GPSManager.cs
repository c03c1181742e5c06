/*
 * Keeps live GPS state for a tractor and up to three implements from NMEA-style messages read on
 * one or two serial ports, and writes elevation, cross-slope and zero commands back to the main
 * port. Messages arrive in port_OnMessageReceived, which picks a GPSState through GetGPS and
 * updates its position (converted to UTM), speed, heading and fix data; ImplementUpdated is raised
 * when a state's hash changes. A handler on that event derives a combined parallel state from
 * Implement1 and Implement2. The shared GPSConfiguration holds offsets, UTM zone, controller type
 * and mode flags, and its PropertyChanging event shifts stored positions when offsets or zone
 * change. While the type is Auto, certain messages set it, and an auth challenge is answered with
 * Encode and SerializeAuthBlock.
 */
using CommonLib.Comms.GPSModels;
using CommonLib.Comms.NMEAMessages;
using CommonLib.HelperCode;
using CommonLib.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime;
using System.Timers;
using System.Windows.Media.Media3D;

namespace CommonLib.Comms
{
    /// <summary>
    /// Derives from NotifyPropertyChanged so that Port, SensorPort, UnknownData and
    /// UnknownDataCount changes are announced through onPropertyChanged and setValue.
    /// </summary>
    public class GPSManager : NotifyPropertyChanged
    {
        private int _unknownDataCount;
        /// <summary>
        /// Holds the keep-alive timer made by the two-port constructor so it stays referenced for
        /// the manager's lifetime; a System.Threading.Timer with no live reference can be garbage
        /// collected and stop firing. Null when built with one port.
        /// </summary>
        private readonly object _keepAlivetimer;
        public delegate void ImplementChangedEvent(GPSManager sender, GPSState gps);

        public event ImplementChangedEvent ImplementUpdated;

        /// <summary>
        /// Either the configuration passed to the constructor or the shared static Config; every
        /// handler and command below reads this instance.
        /// </summary>
        public GPSConfiguration GPSConfig;

        /// <summary>
        /// Shared default, so every manager built without a local configuration sees and reacts to
        /// the same settings.
        /// </summary>
        static public GPSConfiguration Config { get; } = new GPSConfiguration();

        /// <summary>
        /// Chosen by GetGPS for Tractor messages only while GPSType is iGrade2; otherwise Tractor
        /// messages update Implement1.
        /// </summary>
        public GPSState TractorGPS { get; } = new GPSState(Implement.Tractor);
        /// <summary>
        /// The only state that takes sensor readings and voltage-derived grader yaw, which the
        /// dispatcher writes to it directly whatever index the message carries.
        /// </summary>
        public GPSStateWithSensorData Implement1 { get; } = new GPSStateWithSensorData(Implement.Implement1);
        public GPSState Implement2 { get; } = new GPSState(Implement.Implement2);
        public GPSState Implement3 { get; } = new GPSState(Implement.Implement3);
        /// <summary>
        /// Filled by gPSManager_ImplementUpdated from the midpoint of Implement1 and Implement2
        /// when the configuration is Parallel.
        /// </summary>
        public GPSState ParallelImplement { get; } = new GPSState(Implement.Implement1And2Combined);

        /// <summary>
        /// Builds a new array on each read, in fixed order from tractor to parallel state; the
        /// XOffset handler and resetAllGpsLatLon walk it.
        /// </summary>
        public IEnumerable<GPSState> AllImplements { get => new[] { TractorGPS, Implement1, Implement2, Implement3, ParallelImplement }.Where(i => i != null); }

        public SurveyQueue TractorQueue { get; set; } = new SurveyQueue(0.4, 20, 150);
        /// <summary>
        /// Only grows in this class; each unhandled line adds one, while the kept lines are trimmed
        /// to ten.
        /// </summary>
        public int UnknownDataCount
        {
            get { return _unknownDataCount; }
            private set { setValue(ref _unknownDataCount, value); }
        }
        /// <summary>
        /// If no VTG message reached a state within this time, its speed and heading are derived
        /// from consecutive GGA positions instead.
        /// </summary>
        private TimeSpan _vtgDropoutThreshold = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Rolling buffer of the newest ten unhandled lines, oldest first.
        /// </summary>
        public List<string> UnknownData { get; } = new List<string>();
        public SerialPortReader Port { get; }
        public SerialPortReader SensorPort { get; }
        public DateTime SensorLastUpdate { get; set; }

        /// <summary>
        /// Wires the main port's message and unhandled-data events to this manager and keeps stored
        /// positions consistent with later configuration edits.
        /// </summary>
        public GPSManager(SerialPortReader port, GPSConfiguration localConfig = null)
        {
            GPSConfig = localConfig ?? Config;
            Port = port;
            onPropertyChanged(nameof(Port));
            Port.OnMessageReceived += port_OnMessageReceived;
            Port.OnUnhandledDataReceived += port_OnUnhandledDataReceived;

            // PropertyChanging fires before the new value is stored, so oldVal and newVal let each
            // calibrated position be shifted by the difference instead of rebuilt from raw data.
            GPSConfig.PropertyChanging += (string propertyName, object oldVal, object newVal) =>
            {
                // The X offset is applied to all five states, including tractor and parallel,
                // while Y and Z offsets below touch only the three implements.
                if (propertyName == nameof(GPSConfig.XOffset))
                {
                    foreach (var gps in AllImplements)
                    {
                        gps.ClearPositionCaches();
                        // Example: offset 1.5 changed to 2.0 moves a calibrated X of 1000.5 to
                        // 1001.0.
                        var newUtmX = gps.UtmPositionZeroCalibrated.X - (double)oldVal + (double)newVal;
                        gps.UtmPositionZeroCalibrated = new Point3D(newUtmX, gps.UtmPositionZeroCalibrated.Y, gps.UtmPositionZeroCalibrated.Z);
                        // Raised per state, so the parallel handler can recompute after each
                        // implement is shifted.
                        ImplementUpdated?.Invoke(this, gps);
                    }
                }
                else if (propertyName == nameof(GPSConfig.YOffset))
                {
                    // Only the three implements take the Y shift; tractor and parallel states keep
                    // their Y.
                    foreach (var gps in new[] { Implement1, Implement2, Implement3 }.Where(i => i != null))
                    {
                        gps.ClearPositionCaches();
                        var newUtmY = gps.UtmPositionZeroCalibrated.Y - (double)oldVal + (double)newVal;
                        gps.UtmPositionZeroCalibrated = new Point3D(gps.UtmPositionZeroCalibrated.X, newUtmY, gps.UtmPositionZeroCalibrated.Z);
                        ImplementUpdated?.Invoke(this, gps);
                    }
                }
                else if (propertyName == nameof(GPSConfig.ZOffset))
                {
                    // Same shift as for Y, applied to the Z coordinate of the three implements.
                    foreach (var gps in new[] { Implement1, Implement2, Implement3 }.Where(i => i != null))
                    {
                        gps.ClearPositionCaches();
                        var newUtmZ = gps.UtmPositionZeroCalibrated.Z - (double)oldVal + (double)newVal;
                        gps.UtmPositionZeroCalibrated = new Point3D(gps.UtmPositionZeroCalibrated.X, gps.UtmPositionZeroCalibrated.Y, newUtmZ);
                        ImplementUpdated?.Invoke(this, gps);
                    }
                }
                else if (propertyName == nameof(GPSConfig.UtmZone) || propertyName == nameof(GPSConfig.UtmNS))
                {
                    foreach (var gps in new[] { Implement1, Implement2, Implement3 }.Where(i => i != null))
                    {
                        // Reprojects stored latitude and longitude; the property being changed
                        // takes newVal because the configuration still holds the old value during
                        // PropertyChanging, while the other one comes from the configuration. The
                        // existing raw Z is kept.
                        gps.UtmPositionRaw = CoordsConvert.ConvertLlToUtm(gps.Latitude, gps.Longitude,
                            propertyName == nameof(GPSConfig.UtmZone) ? (int)newVal : GPSConfig.UtmZone,
                            propertyName == nameof(GPSConfig.UtmNS) ? (string)newVal : GPSConfig.UtmNS).To3D(gps.UtmPositionRaw.Z);
                        // Calibrated Z is rebuilt from AltitudeZeroCalibrated rather than raw Z.
                        // No ImplementUpdated is raised on this path.
                        gps.UtmPositionZeroCalibrated = new Point3D(gps.UtmPositionRaw.X + GPSConfig.XOffset, gps.UtmPositionRaw.Y + GPSConfig.YOffset, gps.AltitudeZeroCalibrated + GPSConfig.ZOffset);
                    }
                }
            };

            // Subscribed after construction so the parallel state is recomputed whenever any
            // handler raises ImplementUpdated.
            this.ImplementUpdated += gPSManager_ImplementUpdated;
        }

        /// <summary>
        /// Sensor port messages and unhandled lines go through the same handlers as the main port,
        /// so both sources feed one set of states.
        /// </summary>
        public GPSManager(SerialPortReader port, SerialPortReader sensorPort, GPSConfiguration localConfig = null) : this(port, localConfig)
        {
            SensorPort = sensorPort;
            onPropertyChanged(nameof(SensorPort));
            SensorPort.OnMessageReceived += port_OnMessageReceived;
            SensorPort.OnUnhandledDataReceived += port_OnUnhandledDataReceived;

            // Writes "$" to the sensor port every 500 ms, first after 500 ms, on a thread-pool
            // thread.
            var keepAliveTimer = new System.Threading.Timer(s => sensorPort.Write("$"), null, TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(500));
            _keepAlivetimer = keepAliveTimer;
        }

        private void port_OnUnhandledDataReceived(SerialPortReader sender, string e)
        {
            UnknownDataCount++;
            // With a second port open, each stored line is prefixed with its port name so the two
            // sources can be told apart.
            if (SensorPort?.IsOpen == true)
            {
                UnknownData.Add(sender.SelectedComPort + ":" + e);
            }
            else
            {
                UnknownData.Add(e);
            }
            // Drops from the front so only the ten newest lines remain.
            while (UnknownData.Count > 10)
            {
                UnknownData.RemoveAt(0);
            }
            onPropertyChanged(nameof(UnknownData));
        }

        /// <summary>
        /// Dispatches one parsed message by its concrete type; messages carrying an implement index
        /// first select the GPSState they update.
        /// </summary>
        private void port_OnMessageReceived(SerialPortReader sender, ISerialMessage e)
        {
            GPSState gps = null;

            // Messages without an implement index leave gps null, so only the cases that do not
            // use gps should see them.
            if (e is IHasImplementIndex read)
            {
                // Runs before GetGPS, so a type change made here already applies to the lookup.
                this.tryUpdateGPSType(read);
                gps = GetGPS(read.ImplementIndex);
                // Rewrites the message's index to the resolved state, e.g. Tractor becomes
                // Implement1 when the type is not iGrade2.
                read.ImplementIndex = gps.Id;
            }

            switch (e)
            {
                //message pair which contains positional information - gps time, heading and altitude
                case NmeaGGA gga:
                    // Snapshot of the hash before updating; the comparison below raises
                    // ImplementUpdated only when the hash has changed.
                    int hash = gps.GetHashCode();
                    updatePositionHeadingAndAltitude(gps, gga);
                    // A NaN differential age means no correction time was reported; the last
                    // correction is then set an hour before the GPS time.
                    if (!double.IsNaN(gga.DifferentialTime))
                    {
                        try
                        {
                            // Example: GPS time 12:00:10 with differential age 3 gives 12:00:07.
                            // If the result falls outside DateTime's range, AddSeconds throws and
                            // the earlier value is kept.
                            gps.LastSeenCorrection = gga.GpsTime.AddSeconds(-gga.DifferentialTime);
                        }
                        catch (ArgumentOutOfRangeException)
                        {

                        }
                    }
                    else
                    {
                        gps.LastSeenCorrection = gga.GpsTime.AddSeconds(-3600);
                    }
                    // Stored negated; a NaN age stays NaN.
                    gps.DifferentialTime = -gga.DifferentialTime;
                    gps.GpsTime = gga.GpsTime;
                    gps.LocalTimeOfReading = gga.LocalTimeOfReading;
                    gps.FixQuality = gga.FixQuality;
                    gps.NumberOfSatellites = gga.NumberOfSatellites;

                    if (gps.GetHashCode() != hash)
                    {
                        ImplementUpdated?.Invoke(this, gps);
                    }
                    break;

                case NmeaGSA gsa:
                    //message pair - GSA, GST time and VDOP, we will take VDOP
                    gps.VDOP = gsa.VDOP;
                    break;

                case NmeaVTG vtg:
                    // fromVtg forces the caches to clear and accepts the reading even if its time
                    // is older than the stored GPS time.
                    updateHeadingAndSpeed(gps, vtg.LocalTimeOfReading, vtg.GroundSpeed, true, vtg.Heading, true);
                    // Local clock time, compared in updatePositionHeadingAndAltitude against
                    // _vtgDropoutThreshold to pick VTG or position-derived speed.
                    gps.LastSeenVTG = DateTime.Now;
                    break;

                case NmeaJdVolts jdVolts:
                    // Always applied to Implement1, regardless of any index.
                    Implement1.SetGraderYawFromVoltage(jdVolts);
                    break;

                case NmeaAttitude att:
                    // Attitude data settles an Auto type as iGrade2.
                    if (GPSConfig.GPSType == GpsType.Auto)
                    {
                        GPSConfig.GPSType = GpsType.iGrade2;
                    }
                    gps.Yaw = att.Yaw;
                    gps.Roll = att.Roll;
                    gps.Pitch = att.Pitch;
                    break;

                case NmeaJdVersion jdVer:
                    if (jdVer.HardwareVersion != null)
                    {
                        // A failed parse leaves jdVersion at 0, which is still stored below.
                        _ = double.TryParse(jdVer.HardwareVersion, NumberStyles.Float, CultureInfo.InvariantCulture, out var jdVersion);
                        // A stored default of 0 means no version was recorded yet, so telemetry
                        // logs only the first report.
                        if (GPSConfig.ControllerHardwareVersion == default)
                        {
                            // Log when JD first reported a version.
                            Telemetry.Info("JD Ver", ("HW Ver", jdVer.HardwareVersion));
                        }
                        GPSConfig.ControllerHardwareVersion = jdVersion;
                    }
                    if (jdVer.SoftwareVersion != null)
                    {
                        if (GPSConfig.ControllerSoftwareVersion == null)
                        {
                            // Log when JD first reported a version.
                            Telemetry.Info("JD Ver", ("SW Ver", jdVer.SoftwareVersion));
                        }
                        GPSConfig.ControllerSoftwareVersion = jdVer.SoftwareVersion;
                    }

                    if (GPSConfig.GPSType == GpsType.Auto)
                    {
                        // Removing before adding keeps exactly one subscription, however many
                        // version messages arrive while the type is Auto.
                        sender.OnDataReceived -= port_OnDataReceivedDetectStarfire;
                        sender.OnDataReceived += port_OnDataReceivedDetectStarfire;
                    }
                    if (jdVer.Serial != null)
                    {
                        GPSConfig.ControllerSerial = jdVer.Serial;
                    }
                    break;

                case NmeaSolsteerVersion solVer:
                    GPSConfig.ControllerSerial = solVer.Serial;
                    Telemetry.Info("Received Solstear Version",
                                   ("Serial", solVer.Serial),
                                   ("Firmware", solVer.Firmware),
                                   ("TotalHours", solVer.TotalHours)
                    );
                    break;

                case NmeaSolsteerAuth1 s1:
                    // Answers a seed challenge: the seed goes through the six-pass Encode with the
                    // Sol salt, is written as 32 hex characters, and is sent with an NMEA checksum
                    // to the port that asked.
                    var s2 = SerializeAuthBlock(Encode(s1.SeedData, true));
                    string s3 = "$T3,RESP1," + s2;
                    sender.Write(s3 + "*" + SerialPortReader.GetNMEAChecksum(s3) + "\r\n");
                    Telemetry.Info("Received Solstear auth and responded");
                    break;

                case NmeaSolsteerAuth2 s4:
                    // A successful handshake sets T3RRA, which switches command prefixes to $T3
                    // and adds checksums to elevation and cross-slope commands.
                    if (s4.IsSuccess)
                    {
                        GPSConfig.GPSType = GpsType.T3RRA;
                    }
                    Telemetry.Info("Received Solstear auth2", ("Success", s4.IsSuccess)
                    );
                    break;

                case SensorReading sensorReading:
                    {
                        // Readings are dropped unless IsUsingSensor is true, which also requires
                        // SensorMode not to be Off.
                        if (GPSConfig.IsUsingSensor)
                        {
                            Implement1.AddSensorData(sensorReading);
                            SensorLastUpdate = sensorReading.LocalTimeOfReading;
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Keeps ParallelImplement in step with the two implements; it runs for every
        /// ImplementUpdated, including the one it raises itself.
        /// </summary>
        private void gPSManager_ImplementUpdated(GPSManager sender, GPSState gps)
        {
            // Outside the Parallel configuration the combined state is marked unpopulated so stale
            // values are not taken as current.
            if (GPSConfig.ImplementConfiguration != ImplementConfiguration.Parallel)
            {
                ParallelImplement.ResetIsPopulated();
                return;
            }

            // Recomputes only when Implement2 is updated and both implements have data, so an
            // Implement1 update alone waits for the next Implement2 one.
            if (gps.Id == Implement.Implement2 && Implement1.IsPopulated && Implement2.IsPopulated)
            {
                int hash = ParallelImplement.GetHashCode();
                // Midpoint of the two antennas, for both raw and calibrated UTM positions.
                ParallelImplement.UtmPositionRaw = ((Implement1.UtmPositionRaw.ToVector() + Implement2.UtmPositionRaw.ToVector()) / 2).ToPoint();
                ParallelImplement.UtmPositionZeroCalibrated = ((Implement1.UtmPositionZeroCalibrated.ToVector() + Implement2.UtmPositionZeroCalibrated.ToVector()) / 2).ToPoint();

                ParallelImplement.Longitude = (Implement1.Longitude + Implement2.Longitude) / 2.0;
                ParallelImplement.Latitude = (Implement1.Latitude + Implement2.Latitude) / 2.0;
                var x1 = Implement1.UtmPositionRaw.X;
                var y1 = Implement1.UtmPositionRaw.Y;
                var x2 = Implement2.UtmPositionRaw.X;
                var y2 = Implement2.UtmPositionRaw.Y;
                // Example: Implement1 at (0,0) and Implement2 at (2,0) give Atan2(0,2) = 0°;
                // Implement2 at (0,-2) gives Atan2(2,0) = 90°.
                ParallelImplement.Heading = AngleCalcs.NormalizeAngle0To360(Math.Atan2(y1 - y2, x2 - x1).ToDegrees());
                ParallelImplement.Speed = (Implement1.Speed + Implement2.Speed) / 2.0;
                // Vector3D.AngleBetween returns degrees, so a level baseline between the antennas
                // gives 90.
                ParallelImplement.Roll = Vector3D.AngleBetween(new Vector3D(0, 0, 1), Implement2.UtmPositionRaw- Implement1.UtmPositionRaw);
                ParallelImplement.Pitch = (Implement1.Pitch + Implement2.Pitch) / 2.0;
                ParallelImplement.Yaw = (Implement1.Yaw + Implement2.Yaw) / 2.0;
                // Times take the earlier of the two readings, so the combined state is never newer
                // than its older source.
                ParallelImplement.LocalTimeOfReading = new DateTime(Math.Min(Implement1.LocalTimeOfReading.Ticks, Implement2.LocalTimeOfReading.Ticks));
                ParallelImplement.LastSeenCorrection = new DateTime(Math.Min(Implement1.LastSeenCorrection.Ticks, Implement2.LastSeenCorrection.Ticks));
                ParallelImplement.GpsTime = new DateTime(Math.Min(Implement1.GpsTime.Ticks, Implement2.GpsTime.Ticks));
                ParallelImplement.VDOP = Math.Min(Implement1.VDOP, Implement2.VDOP);
                ParallelImplement.NumberOfSatellites = Math.Min(Implement1.NumberOfSatellites, Implement2.NumberOfSatellites);
                // Marks the combined state as derived rather than a real fix.
                ParallelImplement.FixQuality = FixQuality.Simulated;
                if (ParallelImplement.GetHashCode() != hash)
                {
                    // Re-raising with ParallelImplement runs this handler again, but its Id is not
                    // Implement2, so nothing is recomputed.
                    this.ImplementUpdated?.Invoke(this, ParallelImplement);
                }

            }
        }

        /// <summary>
        /// Subscribed only while the type is Auto after a version message; a raw line starting
        /// "StarFire " then sets ThirdParty.
        /// </summary>
        private void port_OnDataReceivedDetectStarfire(SerialPortReader sender, byte[] bytes, string line)
        {
            if (line.StartsWith("StarFire ") && GPSConfig.GPSType == GpsType.Auto)
            {
                GPSConfig.GPSType = GpsType.ThirdParty;
            }
        }

        /// <summary>
        /// Converts a position message into raw and calibrated UTM for one state and, when VTG is
        /// stale, derives speed and heading from the movement since the previous fix.
        /// </summary>
        private void updatePositionHeadingAndAltitude(GPSState implement, ICanUpdatePositionAndHeading read)
        {
            var newZone = CoordsConvert.GetUtmZone(read.LatitudeDD, read.LongitudeDD);
            // The zone is switched only on a jump of two or more zones or when no hemisphere is
            // set; the stored zone of -1 makes the first fix always switch. Example: stored 55,
            // new 56 keeps 55; new 53 switches.
            if (Math.Abs(GPSConfig.UtmZone - newZone) >= 2 || GPSConfig.UtmNS is null)
            {
                // The hemisphere is set inside a suppression scope and the zone after it, so the
                // zone change is announced with the hemisphere already updated.
                using (GPSConfig.SuppressPropertyChangeEvents())
                {
                    GPSConfig.UtmNS = CoordsConvert.GetUtmNS(read.LatitudeDD, 0);
                }
                GPSConfig.UtmZone = newZone;
            }

            Point3D newUtm = CoordsConvert.ConvertLlToUtm(read.LatitudeDD, read.LongitudeDD, GPSConfig.UtmZone, GPSConfig.UtmNS).To3D(read.Altitude);
            // Calibrated Z comes from the reported altitude plus ZOffset.
            Point3D newUtmZeroCalibrated = new Point3D(newUtm.X + GPSConfig.XOffset, newUtm.Y + GPSConfig.YOffset, read.Altitude + GPSConfig.ZOffset);

            // Uses the previous raw position and GPS time, so it must run before they are
            // overwritten below; a default position means no previous fix.
            if ((DateTime.Now - implement.LastSeenVTG) > _vtgDropoutThreshold && implement.UtmPositionRaw != default)
            {
                var d = implement.UtmPositionRaw - newUtm;
                // Example: 5 m moved over 1 s gives 5 × 3.6 = 18 km/h. Equal GPS times give
                // Infinity, or NaN when the position is unchanged.
                var speedKmh = (d.Length / read.GpsTime.Subtract(implement.GpsTime).TotalSeconds) * 3.6;
                var hasHeading = implement.EstimateHeadingByDistance(newUtm, out var newHeading);
                _ = updateHeadingAndSpeed(implement, read.GpsTime, speedKmh, hasHeading, newHeading);
            }
            else
            {
                // With fresh VTG data, or no previous fix, the position caches are cleared and
                // speed and heading are left to VTG.
                implement.ClearPositionCaches();
            }

            // Stored last; the caller sets GpsTime after this returns, so the next fix compares
            // against this one.
            implement.Latitude = read.LatitudeDD;
            implement.Longitude = read.LongitudeDD;
            implement.UtmPositionRaw = newUtm;
            implement.UtmPositionZeroCalibrated = newUtmZeroCalibrated;
        }

        /// <summary>
        /// Writes speed and heading to a state after sanity checks on speed and time order, and
        /// returns the heading it used.
        /// </summary>
        private double updateHeadingAndSpeed(GPSState gps, DateTime readGpsTime, double speedKMH, bool hasHeading, double newHeading = 0, bool fromVtg = false)
        {
            // Caches clear on VTG input, on time going backwards, or on a finite speed of 100 km/h
            // or more.
            if (fromVtg || readGpsTime < gps.GpsTime || speedKMH >= 100 && !double.IsInfinity(speedKMH))
            {
                //speedKMH < 100 sanity check from TDMJ firmware
                gps.ClearPositionCaches();
            }

            // Only speeds in [0, 100) are stored; NaN and Infinity fail the test and keep the
            // previous speed.
            if (speedKMH >= 0 && speedKMH < 100)
            {
                gps.Speed = speedKMH;
            }

            // Heading updates need positive speed that is under 100 or infinite (a zero-time
            // sample), and either VTG input or time not going backwards. Example: 18 km/h with a
            // later time updates; 0 km/h does not.
            if (speedKMH > 0 && (speedKMH < 100 || double.IsInfinity(speedKMH)) && (fromVtg || readGpsTime >= gps.GpsTime))//speedKMH < 100 sanity check from TDMJ firmware
            {
                if (hasHeading)
                {
                    // Dozer mode takes the new heading directly; other modes smooth it.
                    if (GPSConfig.DozerModeIsActive)
                    {
                        gps.Heading = newHeading;
                    }
                    else
                    {
                        newHeading = smoothHeading(gps.Heading, newHeading);
                        gps.Heading = newHeading;
                    }
                }
            }
            //Don't clear heading and speed - AllGSA could override ours and make it drop out

            return newHeading;
        }

        /// <summary>
        /// While the type is Auto, any message indexed to Implement1 settles it as iGrade2.
        /// </summary>
        private void tryUpdateGPSType(IHasImplementIndex read)
        {
            if (GPSConfig.GPSType == GpsType.Auto && read.ImplementIndex == Implement.Implement1)
            {
                //if we see iGrade's yaw sentence, set our gps type to iGrade2
                GPSConfig.GPSType = GpsType.iGrade2;
            }
        }

        /// <summary>
        /// Low-pass filter: alpha is 0.4, so the result moves 40% of the difference from
        /// DifferenceBetweenAngles. Example: old 10 with a difference of 20 gives 18.
        /// </summary>
        internal static double smoothHeading(double oldHeading, double newHeading)
        {
            const double rc = 0.6;
            const double alpha = 1 - rc;
            //weighted average of our current heading based on the update from NMEA, bounded by 0-360 (fold current into 0->360 first)
            //if current = 0, then orig + 120/-240 = 120, 240 - correct (raw heading)
            //if current = 5, then orig + 120/-240 = 125, 245 - correct (raw heading)
            //if current = 355, then orig + 120/-240 = 475, 115, but FoldAngle0To360 is modular math -> 115 - correct (raw heading)
            //if current = 355, raw new = 5, orig + 120/-240 = 475, 115, normalized is 115 -> -240 difference -> 355/240 weighted = 119.6, 355/120 weighted = 235.6 -> averaged = 357.4
            //need to fold the difference between angles first

            newHeading = AngleCalcs.DifferenceBetweenAngles(oldHeading, newHeading) * alpha + oldHeading;
            // Brings the sum back into 0–360, e.g. 358 + 0.4 × 10 = 362 becomes 2.
            newHeading = AngleCalcs.NormalizeAngle0To360(newHeading);

            return newHeading;
        }

        /// <summary>
        /// Sends one write: the ELEV line twice, APPLYOFFSET three times, then ZERO_OFFSET three
        /// times, each ending in CRLF.
        /// </summary>
        public void SendZeroCommands()
        {
            //For now - our datasheet says that we can zero "all" connected devices, I suppose that would be a reasonable thing to do
            //I would rather not send it all blindly, so I am going to only zero connected devices
            string zeroCommand = "$JD,ELEV";
            // Implements without data are skipped, so later values move forward in the list.
            foreach(var gps in new[] { Implement1, Implement2, Implement3})
            {
                if (gps.HasData)
                {
                    zeroCommand += "," + gps.UtmPositionRaw.Z.ToString(CultureInfo.InvariantCulture);
                }
            }

           Port.Write(zeroCommand + "\r\n"+
                zeroCommand + "\r\n" +
                "$JD,APPLYOFFSET,0,1,mm,0,2,mm\r\n" +
                "$JD,APPLYOFFSET,0,1,mm,0,2,mm\r\n" +
                "$JD,APPLYOFFSET,0,1,mm,0,2,mm\r\n" +
                "$JD,ZERO_OFFSET\r\n" +
                "$JD,ZERO_OFFSET\r\n" +
                "$JD,ZERO_OFFSET\r\n");
        }

        /// <summary>
        /// Chooses how many targets to send from the implement configuration; a missing entry
        /// becomes NaN, and Parallel or other configurations send nothing.
        /// </summary>
        public void SendElevationCommand(IDictionary<Implement, double> desiredElevations)
        {
            switch (GPSConfig.ImplementConfiguration)
            {
                case ImplementConfiguration.Single:
                    SendElevationCommand(desiredElevations.ValueOrNull(Implement.Implement1) ?? double.NaN);
                    break;

                case ImplementConfiguration.Inline2:
                case ImplementConfiguration.CutAndFill:
                    SendElevationCommand(desiredElevations.ValueOrNull(Implement.Implement1) ?? double.NaN,
                                         desiredElevations.ValueOrNull(Implement.Implement2) ?? double.NaN);
                    break;

                case ImplementConfiguration.Inline3:
                    SendElevationCommand(desiredElevations.ValueOrNull(Implement.Implement1) ?? double.NaN,
                                         desiredElevations.ValueOrNull(Implement.Implement2) ?? double.NaN,
                                         desiredElevations.ValueOrNull(Implement.Implement3) ?? double.NaN);
                    break;
            }
        }

        /// <summary>
        /// The first NaN ends the list, so later targets are dropped. Example: (12.34567, NaN, 3)
        /// sends "$JD,ELEV,12.3457". If the first is NaN nothing is written; a null second target
        /// counts as NaN.
        /// </summary>
        public void SendElevationCommand(double implement1TargetElev, double? implement2TargetElev = double.NaN, double implement3TargetElev = double.NaN)
        {
            string elevCommand = GPSConfig.GPSType == GpsType.T3RRA ? "$T3,ELEV" : "$JD,ELEV";

            foreach (var desElev in new[] { implement1TargetElev, implement2TargetElev, implement3TargetElev })
            {
                var trueDesElev = desElev ?? double.NaN;
                if (double.IsNaN(trueDesElev))
                {
                    break;
                }
                // Rounds to four decimals away from zero and formats with the invariant culture,
                // so the decimal mark is always a point.
                elevCommand += "," + Math.Round(trueDesElev, 4, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);//can never assume that these are seperated by commas in every culture
            }

            if (elevCommand.EndsWith("ELEV"))
            {
                return;
            }

            if (GPSConfig.GPSType == GpsType.T3RRA)
            {
                elevCommand += "*" + SerialPortReader.GetNMEAChecksum(elevCommand);
            }
            elevCommand += "\r\n";
            this.Port?.Write(elevCommand);
        }

        /// <summary>
        /// Builds one cross-slope command with a value per allowed implement, converted from
        /// percent to degrees and negated in dozer reverse.
        /// </summary>
        public void SendCrossSlopeCommand(IDictionary<Implement, double> desiredCrossSlopes)
        {
            const string SOLSTEER_CMD_TYPE = "$T3,ROLL";

            string command = GPSConfig.GPSType == GpsType.T3RRA ? SOLSTEER_CMD_TYPE : "$JD,CROSS";

            foreach (var implementId in new[] { Implement.Implement1, Implement.Implement2, Implement.Implement3 })
            {
                // Single and Parallel send Implement1 only, Inline2 sends Implement1 and 2;
                // Inline3 and any configuration not listed here send all three.
                switch (GPSConfig.ImplementConfiguration)
                {
                    case ImplementConfiguration.Single:
                    case ImplementConfiguration.Parallel:
                        if (implementId != Implement.Implement1)
                        {
                            continue;
                        }
                        break;

                    case ImplementConfiguration.Inline2:
                        if (implementId == Implement.Implement3)
                        {
                            continue;
                        }
                        break;

                    case ImplementConfiguration.Inline3:
                        //all are allowed
                        break;
                }
                var gps = GetGPS(implementId);

                double desCS = desiredCrossSlopes.ValueOrNull(implementId) ?? double.NaN;
                // A missing or NaN target stops the list, so later implements are not sent.
                if (double.IsNaN(desCS))
                {
                    break;
                }

                // In dozer mode, travelling in reverse flips the slope's sign.
                if (GPSConfig.DozerModeIsActive && gps.TravelDirection == TravelDirections.Reverse)
                {
                    desCS = -desCS;
                }

                // Non-T3RRA controllers receive 0.0001 in place of a zero slope.
                if (desCS == 0 && GPSConfig.GPSType != GpsType.T3RRA)
                {
                    command = command + ",0.0001";
                }
                else
                {
                    var tDesCS = desCS.Percent2Deg();
                    command = command + "," + Math.Round(tDesCS, 4, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);//can never assume that these are seperated by commas in every culture
                }
            }
            // Nothing was appended, so no command is written.
            if (command.EndsWith("CROSS") || command.EndsWith(SOLSTEER_CMD_TYPE))
            {
                return;
            }
            if (GPSConfig.GPSType == GpsType.T3RRA)
            {
                command += "*" + SerialPortReader.GetNMEAChecksum(command);
            }
            command += "\r\n";
            this.Port?.Write(command);
        }

        /// <summary>
        /// Clears the populated flag on every state that has one.
        /// </summary>
        public void resetAllGpsLatLon()
        {
            foreach(var gps in AllImplements)
            {
                if(gps != null && gps.IsPopulated)
                {
                    gps.ResetIsPopulated();
                }
            }
        }

        /// <summary>
        /// Maps a message's implement index to the state it updates; any value not listed throws
        /// IndexOutOfRangeException.
        /// </summary>
        public GPSState GetGPS(Implement implementIndex)
        {
            switch (implementIndex)
            {
                case Implement.Tractor:
                    // Without iGrade2, tractor data goes into Implement1.
                    return GPSConfig.GPSType == GpsType.iGrade2 ? TractorGPS : Implement1;

                case Implement.Implement1:
                    return Implement1;

                case Implement.Implement2:
                    return Implement2;

                case Implement.Implement3:
                    return Implement3;

                case Implement.Implement1And2Combined:
                    return ParallelImplement;

                default: throw new IndexOutOfRangeException("Unknown GPS implement "+implementIndex);
            }
        }

        #region Authentication Crypto
        /// <summary>
        /// Salt tables picked by the useSolSalt argument; indices are reduced modulo
        /// AUTH_ARGS_LENGTH, so each must hold at least eight entries.
        /// </summary>
        private static readonly UInt16[] SALT_T3RRA = new ushort[] { 0, 0, 0, 0, 0, 0, 0, 0 };
        private static readonly UInt16[] SALT_SOL   = new ushort[] { 0, 0, 0, 0, 0, 0, 0, 0 };

        /// <summary>
        /// Block length in 16-bit words for Encode and SerializeAuthBlock.
        /// </summary>
        internal const ushort AUTH_ARGS_LENGTH = 8;

        /// <summary>
        /// Mixes an eight-word block over a caller-chosen number of passes, working on a copy while
        /// reading the original words throughout; throws ArgumentException unless exactly eight
        /// words are given.
        /// </summary>
        public static UInt16[] Encode(UInt16[] arg, Int32 passes, Boolean useSolSalt)
        {
            if (arg == null || arg.Length != AUTH_ARGS_LENGTH)
            {
                throw new ArgumentException(
                   String.Format("We must encode exactly {0} Int16s", AUTH_ARGS_LENGTH), "arg");
            }

            // Computes x·y + z in int and adds the high half to the low half before truncating.
            // Example: t = 0x12345 becomes 0x12346, then 0x2346.
            UInt16 uMulAdd(int x, int y, int z) {
                int t = (x * y) + z;
                return (UInt16)(t + (t >> 16));
            };

            // For T3RRA use SALT_T3RRA
            UInt16[] salt = useSolSalt ? SALT_SOL : SALT_T3RRA;

            // Duplicate the original array so we're not encoding in place.
            UInt16[] res = new UInt16[AUTH_ARGS_LENGTH];
            // Copying leaves arg unchanged, since later steps keep reading its original words.
            Array.Copy(arg, res, AUTH_ARGS_LENGTH);

            for (Int32 i = 0; i < passes; i++)
            {
                // Pass i starts at index (i + 5) mod 8: pass 0 touches indices 5–7, pass 3 all
                // eight.
                for (Int32 j = (i + 5) % AUTH_ARGS_LENGTH; j < AUTH_ARGS_LENGTH; j++)
                {
                    res[j] = uMulAdd(res[j] + salt[j], salt[(i + 3) % AUTH_ARGS_LENGTH], salt[(i + 1) % AUTH_ARGS_LENGTH]);

                    // Runs i + 2 times per index and also rewrites two other slots chosen by
                    // modular offsets, so the order of writes matters.
                    for (Int32 uiLength = 0; uiLength < i + 2; ++uiLength)
                    {
                        res[j] = uMulAdd(res[j],
                                         arg[(i + 3) % AUTH_ARGS_LENGTH] + salt[uiLength % AUTH_ARGS_LENGTH],
                                         salt[(i + 2) % AUTH_ARGS_LENGTH]);
                        res[j] = (UInt16)(res[j] + res[(i + 2) % AUTH_ARGS_LENGTH]);
                        res[(j + uiLength + 1) % AUTH_ARGS_LENGTH] = uMulAdd(res[(j + uiLength + 2) % AUTH_ARGS_LENGTH],
                                                                             res[j],
                                                                             salt[(uiLength - j + AUTH_ARGS_LENGTH) % AUTH_ARGS_LENGTH]);
                        res[(uiLength - j + AUTH_ARGS_LENGTH) % AUTH_ARGS_LENGTH] = uMulAdd(
                            res[(uiLength - j + AUTH_ARGS_LENGTH) % AUTH_ARGS_LENGTH],
                            res[j],
                            salt[(i + uiLength + 1) % AUTH_ARGS_LENGTH]);
                    }
                    // UInt16 addition wraps modulo 65536.
                    res[j] += (UInt16)(arg[j] + arg[(j + i + 1) % AUTH_ARGS_LENGTH] + salt[i % AUTH_ARGS_LENGTH]);
                }
            }
            return res;
        }

        /// <summary>
        /// Fixed six-pass form used by the auth handler; here uMulAdd's third argument is a salt
        /// index rather than a value.
        /// </summary>
        public static UInt16[] Encode(UInt16[] arg, Boolean useSolSalt)
        {
            if (arg == null || arg.Length != AUTH_ARGS_LENGTH)
            {
                throw new ArgumentException(
                   String.Format("We must encode exactly {0} Int16s", AUTH_ARGS_LENGTH), "arg");
            }

            // For T3RRA use SALT_T3RRA
            UInt16[] salt = useSolSalt ? SALT_SOL : SALT_T3RRA;

            // iCoeff is reduced modulo 8; callers pass values of at least 1 (uiLength − index + 8
            // with index at most 7), so the index is never negative.
            UInt16 uMulAdd(int x, int y, int iCoeff)
            {
                int t = (x * y) + salt[iCoeff % AUTH_ARGS_LENGTH];
                return (UInt16)(t + (t >> 16));
            };


            // Duplicate the original array so we're not encoding in place.
            UInt16[] res = new UInt16[AUTH_ARGS_LENGTH];
            Array.Copy(arg, res, AUTH_ARGS_LENGTH);


            // Six passes; pass 0 starts at index 5, pass 3 at index 0, and pass 5 at index 2.
            for (Int32 numEncodingPasses = 0; numEncodingPasses < 6; ++numEncodingPasses)
            {
                for (Int32 cryptoArgIndex = (numEncodingPasses + 5) % AUTH_ARGS_LENGTH; cryptoArgIndex < AUTH_ARGS_LENGTH; ++cryptoArgIndex)
                {
                    res[cryptoArgIndex] = uMulAdd(res[cryptoArgIndex] + salt[cryptoArgIndex],       //x
                                                  salt[(numEncodingPasses + 3) % AUTH_ARGS_LENGTH], //y
                                                  numEncodingPasses + 1);                           //Coeff of our salt

                    // Inner loop runs numEncodingPasses + 2 times, reading and writing
                    // neighbouring words by modular offsets.
                    for (Int32 uiLength = 0; uiLength < numEncodingPasses + 2; ++uiLength)
                    {
                        res[cryptoArgIndex] = uMulAdd(
                            res[cryptoArgIndex],
                            arg[(numEncodingPasses + 3) % AUTH_ARGS_LENGTH] + salt[uiLength % AUTH_ARGS_LENGTH],
                            numEncodingPasses + 2);
                        res[cryptoArgIndex] = (UInt16)(res[cryptoArgIndex] + res[(numEncodingPasses + 2) % AUTH_ARGS_LENGTH]);
                        res[(cryptoArgIndex + uiLength + 1) % AUTH_ARGS_LENGTH] = uMulAdd(
                            res[(cryptoArgIndex + uiLength + 2) % AUTH_ARGS_LENGTH],
                            res[cryptoArgIndex],
                            uiLength - cryptoArgIndex + 8);
                        res[(uiLength - cryptoArgIndex + 8) % AUTH_ARGS_LENGTH] = uMulAdd(
                            res[(uiLength - cryptoArgIndex + 8) % AUTH_ARGS_LENGTH],
                            res[cryptoArgIndex],
                            uiLength + numEncodingPasses + 1);
                    }

                    res[cryptoArgIndex] += (UInt16)(arg[cryptoArgIndex] + arg[(cryptoArgIndex + numEncodingPasses + 1) % AUTH_ARGS_LENGTH] + salt[numEncodingPasses % AUTH_ARGS_LENGTH]);
                }
            }
            return res;
        }

        /// <summary>
        /// Marshall an array of UInt16 into a string of eight concatenated four-digit hex values.
        /// </summary>
        public static String SerializeAuthBlock(UInt16[] args)
        {
            // X4 gives uppercase, zero-padded hex, e.g. 175 becomes "00AF"; eight words give 32
            // characters, and fewer than eight throw.
            return String.Format("{0:X4}{1:X4}{2:X4}{3:X4}{4:X4}{5:X4}{6:X4}{7:X4}",
                args[0], args[1], args[2], args[3],
                args[4], args[5], args[6], args[7]);
        }
        #endregion // Authentication Crypto

        #region Config Class
        /// <summary>
        /// Shared settings; its setters go through setValue, and the manager's constructor reacts
        /// to its PropertyChanging events for offsets and UTM zone.
        /// </summary>
        public class GPSConfiguration : NotifyPropertyChanged, IHasUtmZoneUtmNS
        {
            public const double LOW_SPEED_CUTOFF = 0.2;

            [Obsolete("Backer property, do not use")]
            public ImplementConfiguration isInline = ImplementConfiguration.Single;

            [Obsolete("Backer property, do not use")]
            private GpsType _GPSType;


            [Obsolete("Backer property, do not use")]
            private double _xOffset;

            [Obsolete("Backer property, do not use")]
            private double _yOffset;

            [Obsolete("Backer property, do not use")]
            private double _zOffset;    //calibrated to static depth at module start - different in JD mode based on settings

            /// <summary>
            /// -1 marks no zone chosen yet; the first position fix then always picks one.
            /// </summary>
            [Obsolete("Backer property, do not use")]
            private int _utmZone = -1; //stored in JD mode


            [Obsolete("Backer property, do not use")]
            private string _utmNS; //stored in JD mode

            public GpsType GPSType
            {
                get => this._GPSType;
                set => this.setValue(ref this._GPSType, value);
            }

            public string ControllerSerial
            {
                get => this._iGradeSerial;
                set => this.setValue(ref this._iGradeSerial, value);
            }

            public string ControllerSoftwareVersion
            {
                get => this._iGradeSoftwareVersion;
                set => this.setValue(ref this._iGradeSoftwareVersion, value);
            }

            public double ControllerHardwareVersion
            {
                get => this._iGradeHardwareVersion;
                set => this.setValue(ref this._iGradeHardwareVersion, value);
            }

            public ImplementConfiguration ImplementConfiguration
            {
                get => this._implementConfiguration;
                set => setValue(ref this._implementConfiguration, value);
            }

            public double XOffset
            {
                get => this._xOffset;
                set => this.setValue(ref this._xOffset, value);
            }

            public double YOffset
            {
                get => this._yOffset;
                set => this.setValue(ref this._yOffset, value);
            }

            public double ZOffset
            {
                get => this._zOffset;
                // NaN is stored as 0, so Z offset sums never become NaN.
                set => this.setValue(ref this._zOffset, double.IsNaN(value) ? 0 : value);
            }

            public int UtmZone
            {
                get => this._utmZone;
                set => this.setValue(ref this._utmZone, value);
            }

            public string UtmNS
            {
                get => this._utmNS;
                set => this.setValue(ref this._utmNS, value);
            }

            public bool DozerModeIsActive
            {
                get => this._dozerModeIsActive;
                set => this.setValue(ref this._dozerModeIsActive, value);
            }

            public bool GraderModeIsActive
            {
                get => this._graderModeIsActive;
                set => this.setValue(ref this._graderModeIsActive, value);
            }

            public bool RipperModeIsActive
            {
                get => this._ripperModeIsActive;
                set => this.setValue(ref this._ripperModeIsActive, value);
            }

            public bool IsUsingSensor
            {
                // Reads false whenever SensorMode is Off, whatever was last stored.
                get => this.SensorMode == SensorLoggingMode.Off ? false : this._isUsingSensor;
                set => this.setValue(ref this._isUsingSensor, value);
            }

            public SensorLoggingMode SensorMode
            {
                get => this._sensorMode;
                // Passes IsUsingSensor's name to setValue, since that property's value depends on
                // SensorMode.
                set => this.setValue(ref this._sensorMode, value, nameof(this.IsUsingSensor));
            }

            /// <summary>
            /// Don't supply implement commands when we are below this speed
            /// </summary>
            public readonly double iGrade1MinControlSpeed = 0.8; //kmh

            public readonly double iGrade2MinControlSpeed = 0.1; //kmh

            /// <summary>
            /// 0.1 km/h under iGrade2, otherwise 0.8 km/h.
            /// </summary>
            public double MinControlSpeedEffective => this.GPSType == GpsType.iGrade2 ? this.iGrade2MinControlSpeed : this.iGrade1MinControlSpeed;

            [Obsolete("Backer property, do not use")]
            private ImplementConfiguration _implementConfiguration;

            [Obsolete("Backer property, do not use")]
            private string _iGradeSerial;

            [Obsolete("Backer property, do not use")]
            private string _iGradeSoftwareVersion;

            [Obsolete("Backer property, do not use")]
            private double _iGradeHardwareVersion;

            [Obsolete("Backer property, do not use")]
            private bool _dozerModeIsActive;

            [Obsolete("Backer property, do not use")]
            private bool _graderModeIsActive;

            [Obsolete("Backer property, do not use")]
            private bool _isUsingSensor;

            private SensorLoggingMode _sensorMode;

            private bool _ripperModeIsActive;
        }
        #endregion // Config Class
    }
}
