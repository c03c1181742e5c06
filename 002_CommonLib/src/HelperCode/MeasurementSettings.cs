/*
 * Holds the chosen units for length, area, solid volume, water depth, irrigation volume and
 * velocity. Each default is picked from whether the current region is metric when the object is
 * built. Each setter goes through setValue from the NotifyPropertyChanged base, passing its own
 * property name plus the names of any abbreviation properties that depend on it. The abbreviation
 * strings come from Units methods, and a shared instance is exposed through Instance.
 */
using System.Globalization;

namespace CommonLib.HelperCode
{
    public sealed class MeasurementSettings : NotifyPropertyChanged
    {
        private LengthTypes _lengthType = RegionInfo.CurrentRegion.IsMetric ? LengthTypes.Meters : LengthTypes.Feet;
        public LengthTypes LengthType 
        { 
            get { return _lengthType; } 
            // LengthUnitShort is named too, since its text depends on the length unit.
            set { setValue(ref _lengthType, value, nameof(LengthType), nameof(LengthUnitShort)); }
        }

        private AreaTypes _areaType = RegionInfo.CurrentRegion.IsMetric ? AreaTypes.Hectares : AreaTypes.Acres;
        public AreaTypes AreaType 
        { 
            get { return _areaType; }
            // Both area abbreviations are named, since either may change with the area unit.
            set { setValue(ref _areaType, value, nameof(AreaType), nameof(AreaUnitShort), nameof(SmallAreaUnitShort)); }
        }
        
        private SolidVolumeTypes _solidVolumeType = RegionInfo.CurrentRegion.IsMetric ? SolidVolumeTypes.CubicMeters : SolidVolumeTypes.CubicFeet;
        public SolidVolumeTypes SolidVolumeType 
        { 
            get { return _solidVolumeType; }
            set { setValue(ref _solidVolumeType, value, nameof(SolidVolumeType), nameof(SolidVolumeUnitShort)); }
        }

        /// <summary>
        /// Kept apart from LengthType, so water depth can be in millimeters or inches while lengths
        /// stay in meters or feet.
        /// </summary>
        private LengthTypes _waterDepthType = RegionInfo.CurrentRegion.IsMetric ? LengthTypes.Millimeters : LengthTypes.Inches;
        public LengthTypes WaterDepthType 
        { 
            get { return _waterDepthType;}
            set { setValue(ref _waterDepthType, value, nameof(WaterDepthType)); }
        }

        private LiquidVolumeTypes _irrigationVolumeType = RegionInfo.CurrentRegion.IsMetric ? LiquidVolumeTypes.MegaLiters : LiquidVolumeTypes.USGallons;
        public LiquidVolumeTypes IrrigationVolumeType 
        { 
            get { return _irrigationVolumeType; }
            set { setValue(ref _irrigationVolumeType, value, nameof(IrrigationVolumeType)); }
        }

        private VelocityUnitTypes _velocityUnitType = RegionInfo.CurrentRegion.IsMetric ? VelocityUnitTypes.KilometersPerHour : VelocityUnitTypes.MilesPerHour;

        public VelocityUnitTypes VelocityUnitType
        {
            get { return _velocityUnitType; }
            set { setValue(ref _velocityUnitType, value, nameof(VelocityUnitType)); }
        }
        
        public string LengthUnitShort => Units.CurrentLengthUnitAbbreviation();
        public string AreaUnitShort => Units.CurrentAreaUnitAbbreviation();
        public string SmallAreaUnitShort => Units.CurrentSmallAreaUnitAbbreviation();
        public string SolidVolumeUnitShort => Units.CurrentSolidVolumeUnitAbbreviation();
        /// <summary>
        /// Created once, on first use of the class, so its defaults reflect the region at that
        /// moment. The public constructor still allows other instances.
        /// </summary>
        public static MeasurementSettings Instance { get; } = new MeasurementSettings();
        public MeasurementSettings() : base() { }
    }
}
