/*
 * Holds one machine's implement settings as observable properties, and most setters raise change
 * notification through setValue. Some setters also copy the new value into GPSManager.Config
 * whenever setValue returns true. Width setters clamp their input, and BladeControlFraction and
 * BladeControlDistance rewrite each other so the pair stays consistent with Implement1Width.
 * GetGraderBladeYaw turns a voltage into a blade angle using the stored grader calibration, and
 * SetGraderSettingsOn copies that calibration and geometry onto a GPSStateWithBladeYaw.
 * HasImplementProfileChanged compares this profile with another and returns translated label, old
 * value and new value rows.
 */
using CommonLib.Comms;
using CommonLib.Comms.GPSModels;
using CommonLib.HelperCode;
using Newtonsoft.Json;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;

#nullable enable
namespace WelveRix.Models
{
    public class ImplementProfile : NotifyPropertyChanged
    {
        /// <summary>
        /// Field initialisers run before this body, so every new instance starts with the defaults
        /// shown below, such as 0.3 s look-ahead and a 4 m dozer rotate distance, whichever caller
        /// creates it.
        /// </summary>
        public ImplementProfile()
        {
            // Ensure that the initaliser is invoked
        }

        /// <summary>
        /// Upper bound in meters applied by sanitiseImplementWidth to all three implement widths.
        /// </summary>
        public static readonly double _maximumImplementWidth = 50;

        /// <summary>
        /// Holds the magnitude only. Both 0.05 and -0.05 store 0.05, and the getter then returns
        /// -0.05.
        /// </summary>
        private double _maximumBladeClearance;

        /// <summary>
        /// The maximum allowable negative clearance between the blade and ground surface before panicking and moving away from the terrain!
        /// </summary>
        public double MaximumBladeClearance
        {
            get => -_maximumBladeClearance;//negative to maintain backward compaitility
            set => setValue(ref _maximumBladeClearance, Math.Abs(value));
        }

        private double _lookAheadTime = 0.3; // seconds
        public double LookAheadTime
        {
            get => _lookAheadTime;
            set
            {
                // A zero from the UI or a loaded file falls back to the 0.3 s default. Negative
                // values are not caught and are stored as given.
                if (value == 0) { value = 0.3; }
                setValue(ref _lookAheadTime, value);
            }
        }

        /// <summary>
        /// Lists the configurations that equipment other than Flat may use, and the TypeOfEquipment
        /// setter relies on it. It is not written to XML.
        /// </summary>
        [XmlIgnore]
        public ObservableCollection<ImplementConfiguration> NonBucketScraperConfigurations { get; set; } =
            [ImplementConfiguration.SingleMachine, ImplementConfiguration.SingleMachineOnPivotPoint];

        private double _notRippingAutoRaise;

        public double NotRippingAutoRaise
        {
            get => _notRippingAutoRaise;
            set => setValue(ref _notRippingAutoRaise, value);
        }

        private double _tractorGpsHeight;

        public double TractorGpsHeight
        {
            get => _tractorGpsHeight;
            set => setValue(ref _tractorGpsHeight, value);
        }


        private double _implement1GpsHeight;

        public double Implement1GpsHeight
        {
            get => _implement1GpsHeight;
            set => setValue(ref _implement1GpsHeight, value);
        }

        private ImplementConfiguration _implementType = ImplementConfiguration.SingleMachine;
        
        public ImplementConfiguration ImplementConfiguration
        {
            get => _implementType;
            set
            {
                // GPSManager.Config is only updated when setValue returns true, so assigning the
                // same value again does not touch it.
                if (setValue(ref _implementType, value))
                {
                    GPSManager.Config.ImplementConfiguration = value;//just in case our saving has turned out to be inconsistent!
                }
            }
        }

        private double _implement1Width;

        /// <summary>
        /// Clamps into 0 to _maximumImplementWidth. For example, 60 becomes 50, -2 becomes 0, and
        /// 3.5 stays 3.5.
        /// </summary>
        private double sanitiseImplementWidth(double value)
            => Math.Max(0, Math.Min(value, _maximumImplementWidth));

        /// <summary>
        /// Distance across blade width in meters
        /// </summary>
        public double Implement1Width
        {
            get => _implement1Width;
            set => setValue(ref _implement1Width, sanitiseImplementWidth(value));
        }

        private double _implement2Width;

        /// <summary>
        /// Distance across blade width in meters
        /// </summary>
        public double Implement2Width
        {
            get => _implement2Width;
            set => setValue(ref _implement2Width, sanitiseImplementWidth(value));
        }

        private double _implement3Width;

        /// <summary>
        /// Distance across blade width in meters
        /// </summary>
        public double Implement3Width
        {
            get => _implement3Width;
            set => setValue(ref _implement3Width, sanitiseImplementWidth(value));
        }

        private bool _tryUseTractorGPSInCollection;

        public bool TryUseTractorGPSInCollection
        {
            // With an IGrade receiver the getter always returns false. The stored flag is kept, so
            // it applies again once GPSType changes to something else.
            get => _tryUseTractorGPSInCollection && !(GPSType == GpsType.IGrade);//Since no cable for cabability!
            set => setValue(ref _tryUseTractorGPSInCollection, value);
        }

        private bool _outputCrossSlopeCommands;

        public bool OutputCrossSlopeCommands
        {
            get => _outputCrossSlopeCommands;
            set => setValue(ref _outputCrossSlopeCommands, value);
        }

        private double _crossSlopeNudgeIncrement=0.1;

        public double CrossSlopeNudgeIncrement
        {
            get => _crossSlopeNudgeIncrement;
            set => setValue(ref _crossSlopeNudgeIncrement, value);
        }

        private GpsType _GPSType;

        /// <summary>
        /// The XML element keeps the name IGradeVersion even though the property is GPSType, so
        /// changing this attribute changes the stored XML format.
        /// </summary>
        [XmlElement("IGradeVersion")]
        public GpsType GPSType
        {
            get => _GPSType;
            set
            {
                if (setValue(ref _GPSType, value))
                {
                    GPSManager.Config.GPSType = value;//just in case our saving has turned out to be inconsistent!
                }
            }
        }

        private EquipmentType _typeOfEquipment;

        public EquipmentType TypeOfEquipment
        {
            get => _typeOfEquipment;
            set
            {
                // The extra names are the two computed mode properties that depend on this value,
                // passed to setValue together with this property.
                if (setValue(ref _typeOfEquipment, value, nameof(DozerModeIsActive), nameof(GraderModeIsActive)))
                {
                    // Exactly one of the three GPSManager.Config mode flags becomes true for
                    // Grader, Dozer or Ripper, and all three become false for Flat or any other
                    // type.
                    GPSManager.Config.GraderModeIsActive = value == EquipmentType.Grader;
                    GPSManager.Config.DozerModeIsActive = value == EquipmentType.Dozer;
                    GPSManager.Config.RipperModeIsActive = value == EquipmentType.Ripper;
                    // Flat keeps any configuration. Every other type is forced back to
                    // SingleMachine unless it already uses one of the two configurations in
                    // NonBucketScraperConfigurations. That assignment goes through the
                    // ImplementConfiguration setter, so GPSManager.Config is updated as well.
                    if (value != EquipmentType.Flat)
                    {
                        if (!NonBucketScraperConfigurations.Contains(ImplementConfiguration))
                        {
                            ImplementConfiguration = ImplementConfiguration.SingleMachine;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts with Flat as the only choice. Neither serializer stores it, so each new instance
        /// begins with this list until it is replaced.
        /// </summary>
        private ObservableCollection<EquipmentType> _equipmentTypes = [EquipmentType.Flat];
        [XmlIgnore]
        [JsonIgnore]
        public ObservableCollection<EquipmentType> EquipmentTypes
        {
            get => _equipmentTypes;
            set => setValue(ref _equipmentTypes, value);
        }

        [XmlIgnore]
        [JsonIgnore]
        public bool DozerModeIsActive => TypeOfEquipment == EquipmentType.Dozer;

        private bool _dozerModeLiftInReverse = true;

        public bool DozerModeLiftInReverse
        {
            get => _dozerModeLiftInReverse;
            set => setValue(ref _dozerModeLiftInReverse, value);
        }

        private double _dozerModeLiftInReverseHeight = 0.2;

        public double DozerModeLiftInReverseHeight
        {
            get => _dozerModeLiftInReverseHeight;
            set => setValue(ref _dozerModeLiftInReverseHeight, value);
        }

        private double _dozerModeBladeToRotatePointDistance = 4;
        public double DozerModeBladeToRotatePointDistance
        {
            get => _dozerModeBladeToRotatePointDistance;
            set => setValue(ref _dozerModeBladeToRotatePointDistance, value);
        }

        /// <summary>
        /// The default is the first entry of BladeAlgorithmsOffered.
        /// </summary>
        private BladePositionAlgorithm _bladePositioning = BladePositionAlgorithm.PLowMk2_3;
        public BladePositionAlgorithm BladePositioner
        {
            get => _bladePositioning;
            set => setValue(ref _bladePositioning, value);
        }

        /// <summary>
        /// The offered list has a private setter and is not written to XML.
        /// </summary>
        [XmlIgnore]
        public List<BladePositionAlgorithm> BladeAlgorithmsOffered { get; private set; } = [
            BladePositionAlgorithm.PLowMk2_3,
            BladePositionAlgorithm.MostPassiveBastardMk2,
            BladePositionAlgorithm.BrodieMk2,
            BladePositionAlgorithm.BrodieMk1,
            BladePositionAlgorithm.Experimental2];

        /// <summary>
        /// BladeControlFraction and BladeControlDistance set each other through their setters. With
        /// width 4, a fraction of 0.8 gives a distance of 3.2, whose ratio clamps to 0.5 and sets
        /// the fraction to 0.5. That gives a distance of 2.0, whose ratio 0.5 matches the stored
        /// fraction.
        /// </summary>
        private double _bladeControlFraction;
        /// <summary>
        /// 0 = centre of the IMPLEMENT<br/>
        /// Positive = Front of blade<br/>
        /// Negative = Rear of blade
        /// </summary>
        public double BladeControlFraction
        {
            get => _bladeControlFraction;
            set
            {
                if (setValue(ref _bladeControlFraction, value))
                {
                    // Uses the current Implement1Width. A later width change does not recompute
                    // either the distance or the fraction.
                    BladeControlDistance = BladeControlFraction * Implement1Width;
                }
            }
        }

        /// <summary>
        /// Computed from TypeOfEquipment and has no backing field.
        /// </summary>
        public bool GraderModeIsActive => TypeOfEquipment == EquipmentType.Grader;


        private double _grader1GpsDistanceForwardGpsToPivot;

        public double Grader1GpsDistanceForwardGpsToPivot
        {
            get => _grader1GpsDistanceForwardGpsToPivot;
            set => setValue(ref _grader1GpsDistanceForwardGpsToPivot, value);
        }

        /// <summary>
        /// Default of 0.4 m from the grader pivot to the blade, copied as XPivotToBlade in
        /// SetGraderSettingsOn.
        /// </summary>
        private double _grader1GpsDistanceForwardPivotToBlade = 0.4;

        public double Grader1GpsDistanceForwardPivotToBlade
        {
            get => _grader1GpsDistanceForwardPivotToBlade;
            set => setValue(ref _grader1GpsDistanceForwardPivotToBlade, value);
        }

        private int _selectedVoltageReading = 1;

        public int SelectedVoltageReading
        {
            get => _selectedVoltageReading;
            // Anything below 1, including 0 and negatives, is stored as 1.
            set => setValue(ref _selectedVoltageReading, Math.Max(1, value));
        }

        private double _fullLeftGraderDegrees;

        public double FullLeftGraderDegrees
        {
            get => _fullLeftGraderDegrees;
            set => setValue(ref _fullLeftGraderDegrees, value);
        }

        private double _fullLeftGraderVoltage;

        public double FullLeftGraderVoltage
        {
            get => _fullLeftGraderVoltage;
            set => setValue(ref _fullLeftGraderVoltage, value);
        }

        private double _fullRightGraderDegrees;

        public double FullRightGraderDegrees
        {
            get => _fullRightGraderDegrees;
            set => setValue(ref _fullRightGraderDegrees, value);
        }

        private double _fullRightGraderVoltage;

        public double FullRightGraderVoltage
        {
            get => _fullRightGraderVoltage;
            set => setValue(ref _fullRightGraderVoltage, value);
        }

        /// <summary>
        /// Default of 2 m, passed to the implement as ZBladeToGps.
        /// </summary>
        private double _graderGps1Height = 2;
        public double GraderGps1Height
        {
            get => _graderGps1Height;
            set => setValue(ref _graderGps1Height, value);
        }

        private double _bladeControlDistance;

        /// <summary>
        /// Gets or sets the longitudinal distance from the antenna to the control point on the blade
        /// </summary>
        public double BladeControlDistance
        {
            get => _bladeControlDistance;
            set
            {
                // When Implement1Width is 0 or less the fraction is left as it was, which avoids
                // dividing by zero.
                if (setValue(ref _bladeControlDistance, value) && Implement1Width > 0)
                {
                    // The ratio is clamped to ±0.5, half the width on either side of the centre.
                    // For example, width 3 and distance 2.4 gives 0.8, which is stored as 0.5.
                    BladeControlFraction = Math.Min(0.5, Math.Max(-0.5, BladeControlDistance / Implement1Width));
                }
            }
        }

        /// <summary>
        /// The answer is clamped to the calibrated end angles outside the calibrated voltage range,
        /// and interpolated linearly inside it. This works whichever end has the lower voltage.
        /// </summary>
        public double GetGraderBladeYaw(double voltage)
        {
            // Step 1 find what the voltage is linear to - CCW or CW.
            bool CcwIsLowVoltage = FullLeftGraderVoltage <= FullRightGraderVoltage;

            // When both calibration voltages are equal, every voltage meets this test or the next
            // one, so the division below is never reached with a zero denominator.
            if (voltage <= Math.Min(FullLeftGraderVoltage, FullRightGraderVoltage))
            {
                return CcwIsLowVoltage ? FullLeftGraderDegrees : FullRightGraderDegrees;
            }
            else if (voltage >= Math.Max(FullLeftGraderVoltage, FullRightGraderVoltage))
            {
                return CcwIsLowVoltage ? FullRightGraderDegrees : FullLeftGraderDegrees;
            }
            // else we do a weighted mean of the 2 volatge - degree settings
            // where it is inbetween the full extremes.
            else
            {
                // With left 1 V at -30° and right 4 V at 30°, 2.5 V gives -30 + 60·1.5/3 = 0°.
                // With the voltages swapped, left 4 V and right 1 V, 3 V gives -30 + 60·(-1)/(-3)
                // = -10°.
                return FullLeftGraderDegrees + (FullRightGraderDegrees - FullLeftGraderDegrees) * (voltage - FullLeftGraderVoltage) / (FullRightGraderVoltage - FullLeftGraderVoltage);
            }
        }

        /// <summary>
        /// Writes grader calibration and geometry onto the given implement. GraderGps1Height
        /// becomes the blade-to-GPS height, and Implement1Width is used as the width.
        /// </summary>
        internal void SetGraderSettingsOn(GPSStateWithBladeYaw implement)
        {
            implement.SelectedVoltageReading = SelectedVoltageReading;
            implement.GraderFullLeftVoltage = FullLeftGraderVoltage;
            implement.GraderFullLeftDegrees = FullLeftGraderDegrees;
            implement.GraderFullRightVoltage = FullRightGraderVoltage;
            implement.GraderFullRightDegrees = FullRightGraderDegrees;
            implement.Sizes.ZBladeToGps = GraderGps1Height;
            implement.Sizes.XGpsToPivot = Grader1GpsDistanceForwardGpsToPivot;
            implement.Sizes.XPivotToBlade = Grader1GpsDistanceForwardPivotToBlade;
            implement.Sizes.Width = Implement1Width;
        }

        public ImplementProfile ShallowCopy()
        {
            // MemberwiseClone copies references, so the copy shares EquipmentTypes,
            // NonBucketScraperConfigurations and BladeAlgorithmsOffered with the original.
            return (ImplementProfile)MemberwiseClone();
        }

        /// <summary>
        /// Returns one row per differing setting: a translated label, then the old and new values
        /// as text. Lengths are converted to the chosen unit and given the supplied abbreviation.
        /// Only the settings tested below are compared, and the list is empty when none of them
        /// differ.
        /// </summary>
        public List<(string, string, string)> HasImplementProfileChanged(ImplementProfile newProfile, string lengthUnitAbreviation)
        {
            var ret = new List<(string, string, string)>();

            // Compares and shows the getter's negative values. These are converted but not
            // rounded, unlike the widths.
            if (MaximumBladeClearance != newProfile.MaximumBladeClearance)
                ret.Add((Translation._("Maximum blade clearance"), Units.Meters2ChosenLengthUnits(MaximumBladeClearance) + lengthUnitAbreviation, Units.Meters2ChosenLengthUnits(newProfile.MaximumBladeClearance) + lengthUnitAbreviation));

            if (LookAheadTime != newProfile.LookAheadTime)
                ret.Add((Translation._("Look ahead delay time"), LookAheadTime.ToString(), newProfile.LookAheadTime.ToString()));

            if (ImplementConfiguration != newProfile.ImplementConfiguration)
                ret.Add((Translation._("Receiver setup"), ImplementConfiguration.Description(), newProfile.ImplementConfiguration.Description()));

            if (Implement1Width != newProfile.Implement1Width)
            {
                var l = Translation._("Implement width");
                // Adds the "1st" prefix when either profile uses a configuration other than the
                // two single-machine ones, so the label matches the 2nd and 3rd width rows.
                if ((newProfile.ImplementConfiguration != ImplementConfiguration.SingleMachine && newProfile.ImplementConfiguration != ImplementConfiguration.SingleMachineOnPivotPoint) || (ImplementConfiguration != ImplementConfiguration.SingleMachine && ImplementConfiguration != ImplementConfiguration.SingleMachineOnPivotPoint))
                {
                    l = Translation._("1st") + " " + l;
                }
                ret.Add((l, Math.Round(Units.Meters2ChosenLengthUnits(Implement1Width), 2) + lengthUnitAbreviation, Math.Round(Units.Meters2ChosenLengthUnits(newProfile.Implement1Width), 2) + lengthUnitAbreviation));
            }
            bool is2ImplementMachineCurrently = ImplementConfiguration != ImplementConfiguration.SingleMachine && ImplementConfiguration != ImplementConfiguration.SingleMachineOnPivotPoint;
            bool is2ImplementMachineNewConfig = newProfile.ImplementConfiguration != ImplementConfiguration.SingleMachine && newProfile.ImplementConfiguration != ImplementConfiguration.SingleMachineOnPivotPoint;
            // Rows for the second and third widths appear only when at least one side has more
            // than one implement.
            if (is2ImplementMachineNewConfig || is2ImplementMachineCurrently)
            {
                if (Implement2Width != newProfile.Implement2Width)
                {
                    // A side whose configuration has a single implement shows "-". The row still
                    // depends on the stored widths differing, even when that side does not use
                    // them.
                    var v1 = is2ImplementMachineCurrently ? Math.Round(Units.Meters2ChosenLengthUnits(Implement2Width), 2) + lengthUnitAbreviation : "-";
                    var v2 = is2ImplementMachineNewConfig ? Math.Round(Units.Meters2ChosenLengthUnits(newProfile.Implement2Width), 2) + lengthUnitAbreviation : "-";
                    ret.Add((Translation._("2nd") + " " + Translation._("Implement width"), v1, v2));
                }

                // A third width applies only to TandemMachine. Any other multi-implement
                // configuration shows "-" for that side.
                bool is3ImplementMachineCurrently = ImplementConfiguration == ImplementConfiguration.TandemMachine;
                bool is3ImplementMachineNewConfig = newProfile.ImplementConfiguration == ImplementConfiguration.TandemMachine;
                if (is3ImplementMachineNewConfig || is3ImplementMachineCurrently)
                {
                    if (Implement3Width != newProfile.Implement3Width)
                    {
                        var v1 = is3ImplementMachineCurrently ? Math.Round(Units.Meters2ChosenLengthUnits(Implement3Width), 2) + lengthUnitAbreviation : "-";
                        var v2 = is3ImplementMachineNewConfig ? Math.Round(Units.Meters2ChosenLengthUnits(newProfile.Implement3Width), 2) + lengthUnitAbreviation : "-";
                        ret.Add((Translation._("3rd") + " " + Translation._("Implement width"), v1, v2));
                    }
                }
            }

            if (OutputCrossSlopeCommands != newProfile.OutputCrossSlopeCommands)
                ret.Add((Translation._("Output cross slope commands"), OutputCrossSlopeCommands.ToString(), newProfile.OutputCrossSlopeCommands.ToString()));

            if (CrossSlopeNudgeIncrement != newProfile.CrossSlopeNudgeIncrement)
            {
                ret.Add((Translation._("Cross slope nudge increment"), CrossSlopeNudgeIncrement.ToString(), newProfile.CrossSlopeNudgeIncrement.ToString()));
            }

            // Labelled "iGrade Version", matching the XML element name used for GPSType.
            if (GPSType != newProfile.GPSType)
                ret.Add((Translation._("iGrade Version"), GPSType.ToString(), newProfile.GPSType.ToString()));


            return ret;
        }
    }
}
