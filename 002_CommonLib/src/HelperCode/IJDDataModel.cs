/*
 * Shared enums, small interfaces and delegates used across the library: units, display choices,
 * survey and equipment options, product letters and coordinate-system codes. Many enums give one
 * value several names, so text under any of those names parses to the same member, and for such a
 * value Enum.ToString may return either name. Many members carry Description attributes holding
 * display text that often differs from the member name. The explicit numbers are what each member
 * gives when cast to an integer, so changing one changes every such conversion. DirectionalEdge is
 * the only type here with code of its own.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Values step by 5 or 10 from None at 0.
    /// </summary>
    public enum AnnotationTypes
    {
        [Description("None")] None = 0,
        [Description("Linework")] Linework = 5,
        [Description("Levees")] Levees = 10,
        [Description("Terraces")] Terraces = 15,
        /// <summary>
        /// Name and display text differ: PointLabel is shown as Markers.
        /// </summary>
        [Description("Markers")] PointLabel = 20,
        [Description("Elevation Grids")] ElevationGrid = 30,
        [Description("Circle Guides")] CircleGuide = 40,
        [Description("Flow Paths")] FlowPaths = 50,
        [Description("Drain Paths")] DrainPaths = 60,
        [Description("Watershed")] Watershed = 70,
        [Description("Depressions")] WaterDepression = 80,
        /// <summary>
        /// Depression is a second name for WaterDepression (80), not a separate annotation type.
        /// </summary>
        Depression = WaterDepression,
        [Description("Satellite Imagery")] SatelliteImagery = 90,
    }

    /// <summary>
    /// No explicit numbers: Hectares is 0 and Acres is 1 by declaration order.
    /// </summary>
    public enum AreaTypes : byte { [Description("Hectares and Square Meters")] Hectares, [Description("Acres and Square Feet")] Acres }

    /// <summary>
    /// Display text does not follow the member names: LeastSquares shows as Average, while Average
    /// shows as Average, on top. Pick members by name or number, not by their text.
    /// </summary>
    public enum BladePositionAlgorithm
    {
        [Description("Average")]LeastSquares=0,
        [Description("Snap fit")]Glove=1,
        [Description("Average, on top")]Average=2,
        [Description("Track left")]TrackLeft=3,
        [Description("Track right")]TrackRight=4,
        [Description("Single point")] SinglePoint=5,
        [Description("Classic")] Classic = 6,
        [Description("Plow Mk2.3")] PLowMk2_3 = 7,
        [Description("Most passive Mk2")] MostPassiveBastardMk2 = 8,
        [Description("Brodie Mk2")] BrodieMk2 = 9,
        [Description("Brodie Mk1")] BrodieMk1 = 10,
        [Description("Experimental 2")] Experimental2 = 11,
        [Description("Cross slope only")] CrossSlopeOnly = 12,
        [Description("Surface only")] SurfaceOnly = 13,
    }

    public enum ButtonShortcutType
    {
        [Description("None")]None=0,
        [Description("Global")] Global=10,
        [Description("Wizard") ]Wizard=20,
        [Description("Mapper")] Mapper =30
    }

    /// <summary>
    /// Geographic is 0, UTM 1 and None 2 by order, so the default value of this enum is Geographic,
    /// not None.
    /// </summary>
    public enum CoordinateType : byte { Geographic, UTM, None }
    public enum CsvDitchFileTypes {
        [Description("Drain")] Drain = 20,
        [Description("Marker")] Marker = 40
    }
    /// <summary>
    /// Right, Up, Left and Down are aliases of the compass values, e.g. Right is East (0) and Down
    /// is South (3).
    /// </summary>
    public enum Direction { East, North, West, South, Right = East, Up = North, Left = West, Down = South }

    /// <summary> A pixel edge passed while tracing the outline of a clump of grid cells. </summary>
    public struct DirectionalEdge
    {
        /// <summary>
        /// The three properties have only getters, so a DirectionalEdge is fixed once this
        /// constructor has run.
        /// </summary>
        public DirectionalEdge(Point<int> pixelCenter, Edge pixelEdge, Direction travelDirection)
        {
            PixelCenter = pixelCenter;
            PixelEdge = pixelEdge;
            TravelDirection = travelDirection;
        }

        public Point<int> PixelCenter { get; }
        public Edge PixelEdge { get; }
        public Direction TravelDirection { get; }
    }

    
    /// <summary>
    /// FindBest and BestFitLinePitch are second names for AutoFit (0) and DirectionalBestFit (3).
    /// </summary>
    public enum DirectionalBestFitMethods
    {
        AutoFit = 0,
        ManualSlope = 1,
        ManualSlopeRange = 2,
        DirectionalBestFit = 3,
        FindBest = AutoFit,
        BestFitLinePitch = DirectionalBestFit
    }

    /// <summary>
    /// Both has the same value as Volumetric (3) and is not a separate mode.
    /// </summary>
    public enum DirtBalancing
    {
        None=0,
        DepthOffset=1,
        [Description("Vertical Shift")] VerticalShift=2,
        Volumetric =3,
        [Description("Calculate cuts only")]CutsOnly=4,
        Both = Volumetric

    }

    /// <summary>
    /// The last three names alias Day, Night and HighContrast (0, 1 and 2).
    /// </summary>
    public enum DisplayThemes { Day, Night, HighContrast, Light = Day, Dark = Night, TalreRenDark = HighContrast }
    /// <summary>
    /// Edge has the same order as Direction (East 0, North 1, West 2, South 3), so casting one to
    /// the other keeps the compass side.
    /// </summary>
    public enum Edge { East, North, West, South }

    /// <summary>
    /// Three alias names cover two values: AbsoluteElevation is 0, and ElevationFromMean and
    /// DemMean are both 1.
    /// </summary>
    public enum ElevationsGridValueMode
    {
        Elevation = 0,
        OffsetFromMeanElevation = 1,
        AbsoluteElevation = Elevation,
        ElevationFromMean = OffsetFromMeanElevation,
        DemMean = OffsetFromMeanElevation
    }


    /// <summary>
    /// Flat and Dozer alias Scraper (0) and Bulldozer (2).
    /// </summary>
    public enum EquipmentType
    {
        [Description("Bucket Scraper")] Scraper = 0,
        [Description("Ripper (NEW)")] Ripper = 1,
        [Description("Bulldozer (BETA)")] Bulldozer = 2,
        [Description("Pull grader (BETA)")] Grader = 3,
        [Description("Motor grader")] MotorGrader = 4,
        [Description("Dozer (Kino)")] DozerKino = 5,
        [Description("Ripping bucket")] RippingBucket = 6,
        [Description("Road header")] RoadHeader = 7,
        Flat = Scraper,
        Dozer = Bulldozer
    }

    /// <summary>
    /// None (0) is the only member without a Description.
    /// </summary>
    public enum GeometryValidityErrors {
        None=0,
        [Description("Self intersection")] SelfIntersection=1,
        [Description("Overlap")] Overlap=2,
        [Description("Internal ring")] InternalRing=3,
        [Description("Winding")] Winding=4,
        [Description("Invalid points")] InvalidPoints=5,
        [Description("Empty polygon")] EmptyPolygon=6
    }

    
    /// <summary>
    /// Kmz is 0, so a default value means Kmz, not None (2).
    /// </summary>
    public enum GoogleExportTypes : byte { Kmz = 0, GoogleEarth = 1, None = 2}

    /// <summary>
    /// Numbers rise in declaration order from Untested (0) to HasRTK (1000), so numeric comparison
    /// follows the order of the list.
    /// </summary>
    public enum GpsNmeaStreamQuality
    {
        Untested = 0,
        AccessDenied = 10,
        Silent = 20,
        HasData = 30,
        HasASCII = 100,
        HasNMEA = 400,
        HasGGA = 700,
        HasRTK = 1000
    }


    public enum GuidanceTypes
    {
        [Description("Point A + Point B")] AB = 0,
        [Description("Point A + Heading")] Heading = 1,
        [Description("Guidance line pattern")] GuidanceLinePattern = 2
    }

    /// <summary>
    /// CENTERED has the same value as Both (0) and is not a third side.
    /// </summary>
    public enum Handedness { Both, Left, Right, CENTERED = Both, LEFT = Left, RIGHT = Right }

    public interface IBusyWindow
    {
        BusyStatus BusyIndicationStatus { get; set; }
    }

    /// <summary>
    /// Typed variant of cloning: Clone returns T rather than object.
    /// </summary>
    public interface ICloneable<T>
    {
        T Clone();
    }

    /// <summary>
    /// Mean, Range, PercentVariance and CoefficientOfVariance have no setter, unlike the counts,
    /// extremes and sums.
    /// </summary>
    public interface IDataStatistics
    {
        int Count { get; set; }
        int NullCount { get; set; }
        double CoefficientOfVariance { get; }
        double Maximum { get; set; }
        double Mean { get; }
        double Minimum { get; set; }
        double PercentVariance { get; }
        double Range { get; }
        double StandardDeviation { get; set; }
        double Sum { get; set; }
        double SumOfSquares { get; set; }
    }

    public interface ILinearBestFitParams
    {
        double R2 { get; set; }

        string ToMapMathString();
    }
    public interface INotifyPropertyChangedRecursive
    {
        event PropertyChangedRecursiveEventHandler PropertyChangedRecursive;
    }

    public delegate void PropertyChangedRecursiveEventHandler(object sender, string propertyNames);
    public interface INotifyPropertyChanging
    {
        /// <summary>
        /// This PropertyChangingEventHandler is the delegate declared in this namespace, which
        /// takes precedence over the System.ComponentModel type of the same name.
        /// </summary>
        event PropertyChangingEventHandler PropertyChanging;
    }
    /// <summary>
    /// The second base is the INotifyPropertyChanging declared in this namespace, not the
    /// System.ComponentModel interface that the using directive also brings in; the local type wins
    /// inside CommonLib.HelperCode.
    /// </summary>
    public interface INotifyPropertyChangingWithExtensionMethods : System.ComponentModel.INotifyPropertyChanged, INotifyPropertyChanging 
    {        
        bool IsPropertyChangesSuppressed {get;set;}
    }
    /// <summary>
    /// Unlike the framework delegate of the same name, this one passes no sender; it passes the
    /// property name with its old and new values as object.
    /// </summary>
    public delegate void PropertyChangingEventHandler(string propertyName, object oldVal, object newVal);
    public interface IStatusCallback
    {
        void Message(string message);
        void Progress(int progress);

    }

    /// <summary>
    /// WGS84 is 0 and UTM is 1 by order.
    /// </summary>
    public enum ImportCoordinateType : byte
    {
        WGS84, 
        UTM
    }

    /// <summary>
    /// Tab is 0 and Space is 3 by declaration order.
    /// </summary>
    public enum ImportFileDelimiters : byte
    {
        Tab,
        Semicolon,
        Comma,
        Space
    }

    /// <summary>
    /// Off aliases None (0).
    /// </summary>
    public enum Intensities
    {
        [Description("None")] None=0,
        [Description("Low")]Low=1,
        [Description("Medium")]Medium=2,
        [Description("High")] High=3,
        Off = None
    }

    /// <summary>
    /// Numbers are not ordered by unit size: DECIMETER is 50, between Centimeters (10) and Meters
    /// (100).
    /// </summary>
    public enum InteropLengthUnits : byte
    {
        Millimeters = 1,
        Centimeters = 10,
        Meters = 100,
        Kilometers = 101,
        Inches = 150,
        Feet = 200,
        Miles = 201,

        [Description("International Feet")]
        InternationalFeet = 202,
        [Description("US Survey Feet")]
        UsSurveyFeet = 203,
        [Description("US Survey Mile")]
        UsSurveyMiles = 204,
        [Description("Decimeters")]
        DECIMETER = 50,

        /// <summary>
        /// The upper-case spellings all map onto the members above; DECIMALFOOT is Feet (200), not
        /// InternationalFeet (202).
        /// </summary>
        METER = Meters, METERS = Meters, CENTIMETER = Centimeters, CENTIMETERS = Centimeters, MILLIMETER = Millimeters, MILLIMETERS = Millimeters,
        KILOMETER = Kilometers, KILOMETERS = Kilometers, INCHES = Inches, MILES = Miles, DECIMALFOOT = Feet,
        INTL_FOOT = InternationalFeet, INTL_FOOT_WHIST = InternationalFeet, FEET_INTERNATIONAL = InternationalFeet, USSURVEYFOOT = UsSurveyFeet, FEET_US = UsSurveyFeet

    }

    public enum InterpolationMethods
    {
        None=0,
        NearestNeighbor=1,
        BilinearQuadrilateral=2,
        ClosestTriangle=3,
        Bilinear = BilinearQuadrilateral
    }


   

    /// <summary>
    /// Internal to this assembly, with lower-case member names numbered 0 to 3.
    /// </summary>
    enum JdFieldOperationTypes { application = 0, harvest = 1, seeding = 2, tillage = 3 } //https://developer.JohnDeere.com/java/versions/1.3/com/deere/jdapi/JdFieldOperation.OperationType.html
    /// <summary>
    /// Millimeters to Feet share numbers with InteropLengthUnits (1, 10, 100, 150, 200), so a cast
    /// between the two enums keeps the unit. Values 250 and 255 have no counterpart there.
    /// </summary>
    public enum LengthTypes : byte
    {
        Millimeters = 1, Centimeters = 10, Meters = 100, Inches = 150, Feet = 200,
        [Description("Decimal degrees")] LONGITUDE_DECIMAL_DEG = 250, [Description("Other")] other = 255,
        meter = Meters, meters = Meters, metres = Meters, Meters2 = Meters, feet = Feet, FEET = Feet, inch = Inches, inches2 = Inches
    }
    /// <summary>
    /// Liters (20) is the only member without a Description.
    /// </summary>
    public enum LiquidVolumeTypes : byte { [Description("Megaliters")] MegaLiters = 10, Liters = 20, [Description("US Gallons")] USGallons = 120, [Description("Acre Feet")] AcreFeet = 220 }

    /// <summary>
    /// Max has the same value as LesserThan and Min the same as GreaterThan. LockEnum starts
    /// LesserThan at 0, while LockableEnum below starts it at 1, so casting between the two shifts
    /// the meaning by one.
    /// </summary>
    public enum LockEnum { [Description("▼")] LesserThan = 0, [Description("▲")] GreaterThan = 1, [Description("=")] EqualTo = 2, Max = LesserThan, Min = GreaterThan, Fixed = EqualTo }
    public enum LockableEnum { [Description("Free")] Unlocked = 0, [Description("At or below")] LesserThan = 1, [Description("At or above")] GreaterThan = 2, [Description("Equal")] EqualTo = 3 }

    public enum LorvaLioCutFillColorSchemesV2 : byte { [Description("Default")] Default = 0, [Description("Bi-aspect")] BiAspect = 10 }
    public enum LorvaLioSurfaceColorSchemesV2 : byte { [Description("Thermal")] Thermal = 0, [Description("Reversed thermal")] Reversed_Thermal = 10 }

    public enum MyJdTaskWindowTypes : byte { [Description("Import Layer")]ImportLayer = 10, [Description("Download Overlay Images")] ImportOverlay = 20, [Description("Upload Layer")] UploadLayer = 30, [Description("Upload RCD")] UploadCurve = 40, [Description("Upload Shapefile")] UploadShapefile = 50, [Description("Upload Shapefile Prescription")] UploadShapefilePrescription = 55, [Description("Layer Deleter")] LayerDeleter = 60,
        [Description("Download ADAPT Map")] ReadAdaptMap = 70, [Description("Download Field Operation")] ReadFieldOperation = 80, [Description("Download Shapefile")] ReadShapefile = 90,
        /// <summary>
        /// ReadImage, UploadFile and UploadJDShapefile are aliases of earlier members.
        /// </summary>
        ReadImage = ImportLayer, UploadFile = UploadCurve, UploadJDShapefile = UploadShapefile }

    public enum OrientationTypes { Horizontal, Vertical }

    /// <summary>
    /// Enabled is 255, the largest byte. Every alias lands on one of the three values: Limited and
    /// Forbidden on Disabled, Reduced on Hidden, and the rest on Enabled.
    /// </summary>
    public enum Permission : byte
    {
        Hidden = 50, Disabled = 100, Enabled = 255,
        Limited = Disabled, Forbidden = Disabled, Reduced = Hidden, Full = Enabled, Allow = Enabled, Allowed = Enabled, Show = Enabled
    }
    public enum PivotZoneTypes { Outline, Rings, Wedges, RingsAndWedges }
    /// <summary>
    /// Play aliases Start (1).
    /// </summary>
    public enum PlayStates { Stop,Start,Pause, Play = Start }
    public enum Quality
    {
        [Description("Power Saving")] PowerSaving = 4000,
        [Description("Low")] Low = 20000,
        [Description("Medium")] Medium = 50000,
        [Description("High")] High = 100000
    }
    public enum RedrawableLineTypes { StopLine = 10, Region = 20, ManualDrain = 30, Profile=40 }
    /// <summary> What a survey logs besides positions: nothing extra, or the readings of one sensor. </summary>
    public enum SensorLoggingMode
    {
        /// <summary>
        /// The DualEM modes sit at 10 to 13 and the SW_ modes at 40 to 45.
        /// </summary>
        None = 0, Standard = 1, EICToolbar = 2, NothingNoGPS = 3, NothingGPS = 4,
        DualEM1S = 10, DualEM1HS = 11, DualEM21S = 12, DualEM421S = 13, GeonicsEM38MK2 = 20, Depth_Sounder = 30,
        SW_EM38B = 40, SW_EM38DD = 41, SW_EM31 = 42, SW_EM31_RTK = 43, SW_TDA_RTK = 44, SW_SBA_IV_RTK = 45,
        /// <summary>
        /// Off aliases None, and ElevationMode aliases Standard. The mixed-case DualEm names are
        /// the spellings the sensor aggregation compares against.
        /// </summary>
        Off = None, ElevationMode = Standard, DualEm1S = DualEM1S, DualEm1HS = DualEM1HS, DualEm21S = DualEM21S, DualEm421S = DualEM421S
    }

    public enum SlopeDisplayTypes : byte { [Description("Percent")] Percent = 0, [Description("Ratio")] Ratio = 10 }
    public enum SolidVolumeTypes : byte { [Description("Cubic Meters")] CubicMeters = 10, [Description("Cubic Yards")] CubicYards = 20, [Description("Cubic Feet")] CubicFeet = 30 }

    /// <summary> The products; each value is the letter that starts the product's unlock codes. </summary>
    public enum SolroraSoftwareNames : byte
    {
        /// <summary>
        /// Each value is a character code cast to byte, so every member must keep a unique letter;
        /// two members with the same letter would become aliases. Some pairs share a Description
        /// but have different letters, so the text alone does not identify the member.
        /// </summary>
        [Description("Other")] Other = (byte)'O',
        [Description("WelveRix")] WelveRix = (byte)'W',
        [Description("WelveRix")] WELVERIX2 = (byte)'X',
        [Description("Vellezo")] Vellezo = (byte)'V',
        [Description("SOLRORA Vellezo")] SOLRORAVellezo2 = (byte)'Z',
        [Description("SOLRORA Vellezo Desktop")] SOLRORAVellezoDesktop = (byte)'K',
        [Description("SOLRORA Vellezo Plus")] SOLRORAVellezoPlus = (byte)'Q',
        [Description("SOLRORA Design")] SOLRORADesign1 = (byte)'D',
        [Description("SOLRORA Design")] SOLRORADesign2 = (byte)'E',
        [Description("SOLRORA Design Plus")] SOLRORADesignPlus = (byte)'P',
        [Description("iDitch")] iDITCH = (byte)'I',
        [Description("Control LorvaLio")] CONTROL_LORVALIO = (byte)'L',
        [Description("Control Flow")] ControlFlow = (byte)'F',
        [Description("Control Vellezo HD")] ControlVellezoHD = (byte)'H',
        [Description("LorvaLio Cab")] LorvaLioCab = (byte)'C',
        [Description("Arcadia")] ARCADIA = (byte)'A',
        [Description("Headwaters")] HEADWATERS = (byte)'B',
        [Description("Imaging")] Imaging = (byte)'G',
        [Description("Seeding")] Seeding = (byte)'J',
        [Description("Soil")] SOIL = (byte)'N',
        [Description("Surface")] Surface = (byte)'R',
        [Description("T3")] T3 = (byte)'T',
        [Description("T3 Arc")] T3ARC = (byte)'U',
        [Description("T3D")] T3D = (byte)'Y',
        [Description("T3 Drain")] T3_DRAIN = (byte)'S',
        /// <summary>
        /// From here on the letters are lower case, and case matters: 'a' is 97, while 'A' above is
        /// 65.
        /// </summary>
        [Description("T3 Mobile")] T3_MOBILE = (byte)'a',
        [Description("T3 Serene")] T3_SERENE = (byte)'b',
        [Description("T3 Smore")] T3_SMORE = (byte)'c',
        [Description("TerraMapper")] TerraMapperApp = (byte)'d',
        [Description("WotC")] WotC = (byte)'e',
    }

    /// <summary> EPSG codes of the WGS 84 UTM zones (e.g. WGS 84 UTM zone 11N is 32611). </summary>
    public enum SRIDCode
    {
        /// <summary>
        /// Members after an explicit number count up by one, so a northern zone's code is 32600
        /// plus the zone: UTM_ZONE_2N is 32602 and UTM_ZONE_60N is 32660.
        /// </summary>
        UTM_ZONE_1N = 32601, UTM_ZONE_2N, UTM_ZONE_3N, UTM_ZONE_4N, UTM_ZONE_5N, UTM_ZONE_6N, UTM_ZONE_7N, UTM_ZONE_8N, UTM_ZONE_9N, UTM_ZONE_10N,
        UTM_ZONE_11N, UTM_ZONE_12N, UTM_ZONE_13N, UTM_ZONE_14N, UTM_ZONE_15N, UTM_ZONE_16N, UTM_ZONE_17N, UTM_ZONE_18N, UTM_ZONE_19N, UTM_ZONE_20N,
        UTM_ZONE_21N, UTM_ZONE_22N, UTM_ZONE_23N, UTM_ZONE_24N, UTM_ZONE_25N, UTM_ZONE_26N, UTM_ZONE_27N, UTM_ZONE_28N, UTM_ZONE_29N, UTM_ZONE_30N,
        UTM_ZONE_31N, UTM_ZONE_32N, UTM_ZONE_33N, UTM_ZONE_34N, UTM_ZONE_35N, UTM_ZONE_36N, UTM_ZONE_37N, UTM_ZONE_38N, UTM_ZONE_39N, UTM_ZONE_40N,
        UTM_ZONE_41N, UTM_ZONE_42N, UTM_ZONE_43N, UTM_ZONE_44N, UTM_ZONE_45N, UTM_ZONE_46N, UTM_ZONE_47N, UTM_ZONE_48N, UTM_ZONE_49N, UTM_ZONE_50N,
        UTM_ZONE_51N, UTM_ZONE_52N, UTM_ZONE_53N, UTM_ZONE_54N, UTM_ZONE_55N, UTM_ZONE_56N, UTM_ZONE_57N, UTM_ZONE_58N, UTM_ZONE_59N, UTM_ZONE_60N,
        /// <summary>
        /// Southern zones restart at 32701, so the code is 32700 plus the zone, e.g. UTM_ZONE_55S
        /// is 32755.
        /// </summary>
        UTM_ZONE_1S = 32701, UTM_ZONE_2S, UTM_ZONE_3S, UTM_ZONE_4S, UTM_ZONE_5S, UTM_ZONE_6S, UTM_ZONE_7S, UTM_ZONE_8S, UTM_ZONE_9S, UTM_ZONE_10S,
        UTM_ZONE_11S, UTM_ZONE_12S, UTM_ZONE_13S, UTM_ZONE_14S, UTM_ZONE_15S, UTM_ZONE_16S, UTM_ZONE_17S, UTM_ZONE_18S, UTM_ZONE_19S, UTM_ZONE_20S,
        UTM_ZONE_21S, UTM_ZONE_22S, UTM_ZONE_23S, UTM_ZONE_24S, UTM_ZONE_25S, UTM_ZONE_26S, UTM_ZONE_27S, UTM_ZONE_28S, UTM_ZONE_29S, UTM_ZONE_30S,
        UTM_ZONE_31S, UTM_ZONE_32S, UTM_ZONE_33S, UTM_ZONE_34S, UTM_ZONE_35S, UTM_ZONE_36S, UTM_ZONE_37S, UTM_ZONE_38S, UTM_ZONE_39S, UTM_ZONE_40S,
        UTM_ZONE_41S, UTM_ZONE_42S, UTM_ZONE_43S, UTM_ZONE_44S, UTM_ZONE_45S, UTM_ZONE_46S, UTM_ZONE_47S, UTM_ZONE_48S, UTM_ZONE_49S, UTM_ZONE_50S,
        UTM_ZONE_51S, UTM_ZONE_52S, UTM_ZONE_53S, UTM_ZONE_54S, UTM_ZONE_55S, UTM_ZONE_56S, UTM_ZONE_57S, UTM_ZONE_58S, UTM_ZONE_59S, UTM_ZONE_60S,
    }

    public enum StatsFormat { HumanReadable, Comma, Tab }
    public enum TurnDirection { Forward, Left, Right, Straight, Clockwise, CounterClockwise }
    /// <summary>
    /// Backward aliases Reverse (2); NoDirection is 0 and so is the default value.
    /// </summary>
    public enum TravelDirections { NoDirection, Forward, Reverse, NotMoving, Unsure, Backward = Reverse }
    public enum UndoRedoHistoryEventArg { Init, CurrentChanged, ListChangedButCurrentIsSame, CurrentPropertyChanged }
    public enum VelocityUnitTypes : byte
    {
        [Description("m/s")] MetersPerSecond = 10, [Description("ft/s")] FeetPerSecond = 20, [Description("m/min")] MetersPerMinute = 30, [Description("ft/min")] FeetPerMinute = 40,
        [Description("m/h")] MetersPerHour = 50, [Description("km/h")] KilometersPerHour = 60, [Description("mph")] MilesPerHour = 70
    }
    /// <summary>
    /// Sequential layout keeps the field order for native interop: a pointer-sized Sid followed by
    /// a 32-bit Attributes, as in the Windows SID_AND_ATTRIBUTES structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SID_AND_ATTRIBUTES
    {
        public IntPtr Sid;
        public uint Attributes;
    }
    /// <summary>
    /// Values 0 to 3 match the Windows SECURITY_IMPERSONATION_LEVEL enumeration, so they can be
    /// passed to native calls unchanged.
    /// </summary>
    enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityAnonymous = 0,
        SecurityIdentification = 1,
        SecurityImpersonation = 2,
        SecurityDelegation = 3,
    }
}
