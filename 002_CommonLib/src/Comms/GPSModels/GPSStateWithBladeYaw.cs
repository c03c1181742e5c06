/*
 * Models a grader-type machine whose blade yaws relative to the GPS-carrying body, extending
 * GPSState with a blade yaw angle read from a voltage sensor and with GraderDimensions geometry.
 * SetGraderYawFromVoltage picks one reading from an NmeaJdVolts message, and
 * RefreshGraderYawDegrees maps it linearly between two calibration points to an angle, stored in
 * radians. The geometry methods then combine that yaw with the inherited Pitch, Roll and Heading.
 * They give the blade offset and position, effective width and cross slope, and the Z and roll
 * values to command so the blade meets a target.
 */
using System;
using System.Windows.Media.Media3D;
using CommonLib.Comms;
using CommonLib.Comms.NMEAMessages;
using CommonLib.HelperCode;

namespace CommonLib.Comms.GPSModels
{
    // for now stuff the common grader/tracked bits here
    public class GPSStateWithBladeYaw : GPSState
    {
        public GPSStateWithBladeYaw(Implement implementIndex) : base(implementIndex)
        {
        }

        public GraderDimensions Sizes { get; set; } = new GraderDimensions();
        /// <summary>
        /// Builds a state directly from a known pose. The yaw is set in degrees here without
        /// touching GraderYawVoltage, so a later RefreshGraderYawDegrees call replaces it with the
        /// angle derived from that voltage.
        /// </summary>
        internal GPSStateWithBladeYaw(Point3D zeroCalibratedPosition, double heading, double bladeYawDegrees, double pitchDegrees, double rollDegrees, GraderDimensions dimensions)
            : this(Implement.Implement1)
        {
            this.UtmPositionZeroCalibrated = zeroCalibratedPosition;
            this.Heading = heading;
            this.GraderYawDegrees = bladeYawDegrees;
            this.Pitch = pitchDegrees;
            this.Roll = rollDegrees;
            this.Sizes = dimensions;
        }

        public double GraderYawVoltage { get; private set; }

        public double GraderYawDegrees
        {
            // Only radians are stored, and degrees are converted on each read and write; for
            // example, setting 90 stores about 1.5708.
            get => GraderYawRadians * (180 / Math.PI);
            private set => this.GraderYawRadians = value * (Math.PI / 180);
        }
        public double GraderYawRadians { get; private set; }

        /// <summary>
        /// Two calibration points that map a sensor voltage to a blade angle. While all four are
        /// zero, every voltage falls into the first clamp branch and yields zero degrees.
        /// </summary>
        public double GraderFullLeftDegrees = 0, GraderFullLeftVoltage = 0, GraderFullRightDegrees = 0, GraderFullRightVoltage = 0;
        /// <summary>
        /// Chooses which voltage of an NmeaJdVolts message drives the yaw. GetVoltageReading
        /// accepts 1 to 3 and throws for any other value.
        /// </summary>
        public int SelectedVoltageReading = 1;
        public void RefreshGraderYawDegrees()
        {
            // Readings outside the calibrated range clamp to the nearer end, and readings inside
            // it are interpolated, whichever side has the lower voltage. Example: left 1 V at -30°
            // and right 4 V at 30°, so a 2.5 V reading gives -30 + 60 × 1.5 / 3 = 0°, and a 0.5 V
            // reading clamps to -30°. When both voltages are equal, every reading hits one of the
            // clamps, so the interpolation never divides by zero.
            bool leftIsLower = GraderFullLeftVoltage <= GraderFullRightVoltage;
            if (GraderYawVoltage <= Math.Min(this.GraderFullLeftVoltage, this.GraderFullRightVoltage))
                this.GraderYawDegrees = leftIsLower ? this.GraderFullLeftDegrees : this.GraderFullRightDegrees;
            else if (GraderYawVoltage >= Math.Max(this.GraderFullLeftVoltage, this.GraderFullRightVoltage))
                this.GraderYawDegrees = leftIsLower ? this.GraderFullRightDegrees : this.GraderFullLeftDegrees;
            else
            {
                this.GraderYawDegrees = this.GraderFullLeftDegrees
                    + ((this.GraderFullRightDegrees - this.GraderFullLeftDegrees) * (this.GraderYawVoltage - this.GraderFullLeftVoltage)
                        / (this.GraderFullRightVoltage - this.GraderFullLeftVoltage));
            }
        }

        public void SetGraderYawFromVoltage(NmeaJdVolts voltageReadingsMessage)
        {
            // The voltage is stored first because RefreshGraderYawDegrees reads it from the
            // property.
            this.GraderYawVoltage = voltageReadingsMessage.GetVoltageReading(this.SelectedVoltageReading);
            this.RefreshGraderYawDegrees();
        }

        public class GraderDimensions
        {
            /// <summary>
            /// Lengths are in the same units as the positions, and these defaults apply until a
            /// caller supplies real sizes.
            /// </summary>
            public double XPivotToBlade { get; set; } = 0.3;
            // blade and gps have same x, y

            public double ZBladeToGps { get; set; } = 1;
            public double Width { get; set; } = 4;

            public GraderDimensions()
            {

            }
            public GraderDimensions(double xGpsToPivot, double xPivotToBlade, double zBladeToGps, double width)
                :this()
            {
                XGpsToPivot = xGpsToPivot;
                XPivotToBlade = xPivotToBlade;
                ZBladeToGps = zBladeToGps;
                Width = width;
            }
            public double XGpsToPivot { get; set; }
        }

        public double GetHorizontalShift()
        {
            // At zero roll this reduces to L·sin(yaw); for example, 0.3 × sin 90° = 0.3. Roll adds
            // a term that moves the GPS-to-blade height Zgb sideways.
            double r = this.Roll * (Math.PI / 180), y = this.GraderYawRadians,
                L = this.Sizes.XPivotToBlade, Zgb = this.Sizes.ZBladeToGps, p = this.Pitch * (Math.PI / 180);
            return Math.Sin(r) * (L * Math.Cos(y) * Math.Sin(p) - Zgb) + L * Math.Sin(y) * Math.Cos(r);
        }

        public double GetEffectiveWidth()
        {
            double p = this.Pitch * (Math.PI / 180);
            double r = this.Roll * (Math.PI / 180);
            // This is the blade span projected through roll, yaw and pitch. Clamping its magnitude
            // to at least 0.05 keeps the width at 5% of Width or more; for example, 4 × 0.05 = 0.2
            // when the blade is yawed 90° on level ground.
            var multiple = Math.Cos(r) * Math.Cos(this.GraderYawRadians) - Math.Sin(r) * Math.Sin(this.GraderYawRadians) * Math.Sin(p);
            return this.Sizes.Width * Math.Max(0.05, Math.Abs(multiple));
        }

        public double GetEffectiveCrossSlope()
        {
            double p = Pitch * (Math.PI / 180), r = Roll * (Math.PI / 180), y = GraderYawRadians;
            double tanr = Math.Sin(p) * Math.Sin(y);
            // At zero yaw this reduces to -tan(roll), a ratio rather than a percentage; for
            // example, a roll of 5.71° gives about -0.1.
            double opencast = (Math.Sin(r) * Math.Cos(y) + Math.Cos(r) * tanr)
                              / (Math.Sin(r) * tanr - Math.Cos(r) * Math.Cos(y));
            return opencast;
        }

        public Point3D GetRealPosition(double bladeDistance = 0d)
        {
            // Pose places the body-frame offset from GetOrientedOffset relative to the
            // zero-calibrated GPS position, using Heading.
            Pose pose = new Pose(UtmPositionZeroCalibrated, Heading);
            return pose.Offset(GetOrientedOffset(bladeDistance));
        }

        
        public Point3D GetOrientedOffset(double bladeDistance = 0d)
        {
            double Zgb = Sizes.ZBladeToGps, Lg = Sizes.XGpsToPivot, p = Pitch * (Math.PI / 180), r = Roll * (Math.PI / 180), y = GraderYawRadians;
            double L = Sizes.XPivotToBlade;
            // bladeDistance is measured along the blade. With pitch, roll and yaw all zero, the
            // result is (Lg + L, bladeDistance, 0), because the Zgb terms of the Z component
            // cancel.
            double x = bladeDistance, dy = L * Math.Sin(y) + x * Math.Cos(y),
                dx = L * Math.Cos(y) - x * Math.Sin(y),
                dzb = dx * Math.Sin(p);

            return new Point3D(Zgb * Math.Sin(p) + (Lg + dx) * Math.Cos(p),
                (dzb - Zgb) * Math.Sin(r) + dy * Math.Cos(r),
                Math.Cos(r) * (Lg * Math.Sin(p) - Zgb * Math.Cos(p) + dzb) + Zgb - dy * Math.Sin(r));
        }

        /// <summary>
        /// Caculate required gps Z for a blade command to TC that has a tilt corrected crossslope percentage.
        /// </summary>
        /// <param name="z"></param>
        /// <param name="desiredCrossPercentage"></param>
        /// <returns></returns>
        public double GetCommandZ(double z, double? desiredCrossPercentage = null)
        {
            // A supplied cross slope replaces the measured roll with atan(percent / 100); for
            // example, 10% gives about 5.71°.
            double Zgb = Sizes.ZBladeToGps, Lg = Sizes.XGpsToPivot, p = Pitch * (Math.PI / 180),
                   r = desiredCrossPercentage.HasValue ? Math.Atan(0.01 * desiredCrossPercentage.Value) : Roll * (Math.PI / 180), y = GraderYawRadians;
            double L = Sizes.XPivotToBlade;
            double dy = L * Math.Sin(y),
                dx = L * Math.Cos(y),
                dzb = dx * Math.Sin(p);
            // Takes the Z expression of GetOrientedOffset at zero blade distance, with its sign
            // reversed, away from z. With pitch, roll and yaw all zero it returns z unchanged.
            return z - Zgb + dy * Math.Sin(r) - Math.Cos(r) * (Lg * Math.Sin(p) - Zgb * Math.Cos(p) + dzb);
        }

        public double? GetCommandZ(double? desiredElevation, double? desiredCrossPercentage = null) => desiredElevation is double d ? GetCommandZ(d, desiredCrossPercentage) : null;

        /// <summary>
        /// Passes a negated fraction, so at zero yaw the result is atan(0.01 × percent); for
        /// example, 10% gives about 5.71°.
        /// </summary>
        public double GetCommandCrossSlopeDegrees(double crossSlopePercentage) => (180 / Math.PI) * GetCommandRollRadians(-0.01 * crossSlopePercentage);
        // negative, since roll is to the left for left slope percentage

        public double? GetCommandCrossSlopeDegrees(double? desiredCrossSlopePercentage) => desiredCrossSlopePercentage is double d ? GetCommandCrossSlopeDegrees(d) : null;

        public double GetCommandCrossSlopePercentage(double crossSlopePercentage)
        {
            double y = GraderYawRadians;
            double tanr = Math.Sin(Pitch * (Math.PI / 180)) * Math.Sin(y);
            // At zero yaw, tanr is 0 and the input is returned unchanged. Pitch combined with a
            // nonzero yaw adds the slope the blade gains from pitching.
            return (crossSlopePercentage * Math.Cos(y) + 100 * tanr) / (-0.01 * crossSlopePercentage * tanr + Math.Cos(y));
        }

        public double? GetCommandCrossSlopePercentage(double? desiredCrossSlopePercentage) => desiredCrossSlopePercentage is double d ? GetCommandCrossSlopePercentage(d) : null;

        public double GetCommandRollRadians(double c)
        {
            // c is the cross slope in percent terms (pos = down right / neg = down left)
            double y = GraderYawRadians, tanr = Math.Sin(Pitch * (Math.PI / 180)) * Math.Sin(y);
            // At zero yaw this is atan(-c), so the sign flip in GetCommandCrossSlopeDegrees turns
            // a positive percentage into a positive angle.
            return Math.Atan((c * Math.Cos(y) + tanr) / (c * tanr - Math.Cos(y)));
        }
    }
}
