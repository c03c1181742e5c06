using CommonLib.HelperCode;
using System;
using System.ComponentModel;
using System.Xml.Serialization;


namespace CommonLib.Comms
{
	public enum FixQuality : int
	{
		Unknown = -1,
		// Produced by NMEA stream.
		[Description("No fix")]
		NoFix = 0,
		[Description("GPS Only")]
		GpsFix = 1,
		[Description("DGPS")]
		DifferentialGpsFix = 2,
		[Description("Pulse-per-sec")]
		PulsePerSecond = 3,
		[Description("RTK")]
		FixedRealTimeKinematic = 4,
		[Description("Float-RTK")]
		FloatRealTimeKinematic = 5,
		// Produced by external estimators.
		Estimated = 6,
		[Description("Manual")]
		ManualInput = 7,
		Simulated = 8,
		// Other names callers use: RTK fixed integer, and TerraStar-C (reported as float RTK).
		Rtk = FixedRealTimeKinematic, HRtk = FixedRealTimeKinematic, RTK_Fixed_Integer = FixedRealTimeKinematic, Terra_Star_C = FloatRealTimeKinematic,
	}

	public enum GPSErrorsAndWarnings : uint
	{
		NoGPSSeen = 9,
		InactivePrimaryGPS = 10,
		GLL2MessagesWithoutGPGGA2 = 19,
		InactiveSecondaryGPSWhenConfiguredWithParelellReceivers = 29,
		InactiveSecondaryGPS = 30,
		InactiveSensor = 35,
		InactiveRTK = 40,
		BadTractorGPSFix = 49,
		BadGPSFix = 50,
		BadSecondaryGPSFix = 51,
		InvalidAltidude = 70,
		InvalidSecondaryAltidude = 71,
		InvalidAltAltidude = 72,
		InvalidZone = 90,
		OldRTK = 1010,
		OldGPS = 1020,
		VDOPHigh = 1030,
		SateliteFix = 1040,
		// Other names callers use, one for each of the above.
		NoGpsData = NoGPSSeen, NotUpdatedUsingIdleTicker = InactivePrimaryGPS, NoImplement2CalibrationValue = GLL2MessagesWithoutGPGGA2,
		GpsIdleTickerImpl2NotUpdated = InactiveSecondaryGPSWhenConfiguredWithParelellReceivers, GpsIdleTickerGpsReceiverNotUpdated = InactiveSecondaryGPS,
		SpeedSensorNotUpdatedInTime = InactiveSensor, GpsNotRTKTimeout = InactiveRTK, GpsIdleTickerNoGPSRTKSignal = BadTractorGPSFix,
		GpsFixQualityNotRtk = BadGPSFix, GpsFixQualityNotSBAS = BadSecondaryGPSFix, InvalidGpsAltitude = InvalidAltidude,
		GpsLessThanHalfRTKTimeout = OldRTK, GpsLessThanHalfTimeout = OldGPS, ExceedsMaximumVDOP = VDOPHigh, NotEnoughSatellites = SateliteFix,
	}

    public enum GSAFixMode
    {
        Nofix = 1,
        Fix2D,
        Fix3D
    }

    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum GpsType : uint
    {
        [Description("Auto-Detect")]Auto=0,
        [Description("Non-iGrade")] ThirdParty = 10,
        [XmlEnum(Name ="IGrade1")][Description("iGrade UCC1")] iGrade1 = 100,
        [XmlEnum(Name ="IGrade2")][Description("iGrade UCC2")] iGrade2 = 200,
        [XmlEnum(Name ="T3RRA")][Description("T3RRA Controller")] T3RRA = 300,
        GPS = ThirdParty, IGrade = iGrade1, CustomNmea = iGrade2
    }

	public interface ICanUpdatePositionAndHeading
	{
		double LatitudeDD { get; }
		double LongitudeDD { get; }
		double Altitude { get; }
		DateTime GpsTime { get; }
	}

    

    public interface IHasImplementIndex
    {
        GPSModels.Implement ImplementIndex { get; set; }
    }

    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum ImplementConfiguration : uint
    {
        [Description("Single")] Single = 1,
        [Description("Dual implements"), XmlEnum("Inline")] Inline2 = 20,
        [Description("Two receivers on one implement")] Parallel = 21,
        [Description("Cut and fill implements")] CutAndFill = 22,
        [Description("Triple implements")]Inline3 = 30,
        One = Single, SingleBlade = Single, SingleMachine = Single, TwoBlade = Inline2, Concatenated = Parallel, SingleMachineOnPivotPoint = Parallel,
        Two_Passcounter_Junction_Receiver = CutAndFill, Notched = Inline3, TandemMachine = Inline3
    }



    public enum VTGFixMode
    {
        Nofix = 1,
        Fix2D,
        Fix3D
    }
	
	public enum iGradeStatus : int
    {
        Disabled=1,
        ReadyToEnable=10,
        Active=20,
        Enabled=30
    }


}

namespace CommonLib.Comms.GPSModels
{
    public enum Implement
    {
        /// <summary>
        /// This is for the serial input granted to iGrade
        /// </summary>
    	iGrade = -1,
        /// <summary>
        /// Tractor is not only the tractor, but also the attachments such as the hitch, that won't move independently of the prime mover. It is the GPS receiver with antenna closest to the tractor.
        /// </summary>
        Tractor=0,
        /// <summary>
        /// Is the first implement after the tractor or antenna
        /// </summary>
        Implement1=1,
        /// <summary>
        /// Implement index 2 being the second implement after the tractor or 2nd antenna
        /// </summary>
        Implement2=2,
        Implement3 =3,
        /// <summary>
        /// A receiver that only counts passes (the pull-behind's in the junction-receiver setup); no message of this layer carries it yet
        /// </summary>
        PassCounter = 4,
        One = Implement1, Two = Implement2, Three = Implement3,
        /// <summary>
        /// This is the flag assigned to all GPS receivers that are used to compute the midpoint in a paralell arrangement of receivers to compute the middle of what they measure
        /// </summary>
        Implement1And2Combined=100
    }


}
