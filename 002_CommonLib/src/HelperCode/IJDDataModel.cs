using CommonLib.Comms;
using CommonLib.Comms.GPSModels;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CommonLib.HelperCode
{
    public enum AnnotationTypes
    {
        [Description("None")] None = 0,
        [Description("Linework")] Linework = 5,
        [Description("Levees")] Levees = 10,
        [Description("Terraces")] Terraces = 15,
        [Description("Markers")] PointLabel = 20,
        [Description("Elevation Grids")] ElevationGrid = 30,
        [Description("Circle Guides")] CircleGuide = 40,
        [Description("Flow Paths")] FlowPaths = 50,
        [Description("Drain Paths")] DrainPaths = 60,
        [Description("Watershed")] Watershed = 70,
        [Description("Depressions")] WaterDepression = 80,
    }

    public enum AreaTypes : byte { [Description("Hectares and Square Meters")] Hectares, [Description("Acres and Square Feet")] Acres }

    public enum BladePositionAlgorithm
    {
        [Description("Average")]LeastSquares=0,
        [Description("Snap fit")]Glove=1,
        [Description("Average, on top")]Average=2,
        [Description("Track left")]TrackLeft=3,
        [Description("Track right")]TrackRight=4,
        [Description("Single point")] SinglePoint=5,
        [Description("Classic")] Classic = 6,
    }

    public enum ButtonShortcutType
    {
        [Description("None")]None=0,
        [Description("Global")] Global=10,
        [Description("Wizard") ]Wizard=20,
        [Description("Mapper")] Mapper =30
    }

    public enum CoordinateType : byte { Geographic, UTM, None }
    public enum CsvDitchFileTypes {
        [Description("Drain")] Drain = 20,
        [Description("Marker")] Marker = 40
    }
    public enum Direction { East, North, West, South }
    
    public enum DirectionalBestFitMethods
    {
        AutoFit = 0,
        ManualSlope = 1,
        ManualSlopeRange = 2
    }

    public enum DirtBalancing
    {
        None=0,
        DepthOffset=1,
        [Description("Vertical Shift")] VerticalShift=2,
        Volumetric =3,
        [Description("Calculate cuts only")]CutsOnly=4

    }

    public enum DisplayThemes { Day, Night, HighContrast }
    public enum Edge { East, North, West, South }

    public enum ElevationsGridValueMode
    {
        Elevation = 0,
        OffsetFromMeanElevation = 1,
        OffsetFromCenterElevation = 2
    }


    public enum EquipmentType
    {
        [Description("Bucket Scraper")] Scraper = 0,
        [Description("Ripper (NEW)")] Ripper = 1,
        [Description("Bulldozer (BETA)")] Bulldozer = 2,
        [Description("Pull grader (BETA)")] Grader = 3
    }

    public enum GeometryValidityErrors {
        None=0,
        [Description("Self intersection")] SelfIntersection=1,
        [Description("Overlap")] Overlap=2,
        [Description("Internal ring")] InternalRing=3,
        [Description("Winding")] Winding=4,
        [Description("Invalid points")] InvalidPoints=5,
        [Description("Empty polygon")] EmptyPolygon=6
    }

    
    public enum GoogleExportTypes : byte { Kmz = 0, GoogleEarth = 1, None = 0}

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
        [Description("Point A + Heading")] Heading = 1
    }

    public enum Handedness { Both, Left, Right }

    public interface IBusyWindow
    {
        BusyStatus BusyIndicationStatus { get; set; }
    }

    public interface ICloneable<T>
    {
        T Clone();
    }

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
        event PropertyChangingEventHandler PropertyChanging;
    }
    public interface INotifyPropertyChangingWithExtensionMethods : System.ComponentModel.INotifyPropertyChanged, INotifyPropertyChanging 
    {        
        bool IsPropertyChangesSuppressed {get;set;}
    }
    public delegate void PropertyChangingEventHandler(string propertyName, object oldVal, object newVal);
    public interface IStatusCallback
    {
        void Message(string message);
        void Progress(int progress);

    }

    public enum ImportCoordinateType : byte
    {
        WGS84, 
        UTM
    }

    public enum ImportFileDelimiters : byte
    {
        Tab,
        Semicolon,
        Comma,
        Space
    }

    public enum Intensities
    {
        [Description("None")] None=0,
        [Description("Low")]Low=1,
        [Description("Medium")]Medium=2,
        [Description("High")] High=3
    }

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
        UsSurveyMiles = 204

    }

    public enum InterpolationMethods
    {
        None=0,
        NearestNeighbor=1,
        BilinearQuadrilateral=2,
        ClosestTriangle=3
    }


   

    enum JdFieldOperationTypes { application = 0, harvest = 1, seeding = 2, tillage = 3 } //https://developer.JohnDeere.com/java/versions/1.3/com/deere/jdapi/JdFieldOperation.OperationType.html
    public enum LengthTypes : byte { Millimeters = 1, Centimeters = 10, Meters = 100, Inches = 150, Feet = 200 }
    public enum LiquidVolumeTypes : byte { [Description("Megaliters")] MegaLiters = 10, Liters = 20, [Description("US Gallons")] USGallons = 120, [Description("Acre Feet")] AcreFeet = 220 }

    public enum LockEnum { [Description("▼")] LesserThan = 0, [Description("▲")] GreaterThan = 1, [Description("=")] EqualTo = 2 }
    public enum LockableEnum { [Description("Free")] Unlocked = 0, [Description("At or below")] LesserThan = 1, [Description("At or above")] GreaterThan = 2, [Description("Equal")] EqualTo = 3 }

    public enum MyJdTaskWindowTypes : byte { [Description("Import Layer")]ImportLayer = 10, [Description("Download Overlay Images")] ImportOverlay = 20, [Description("Upload Layer")] UploadLayer = 30, [Description("Upload RCD")] UploadCurve = 40, [Description("Upload Shapefile")] UploadShapefile = 50, [Description("Upload Shapefile Prescription")] UploadShapefilePrescription = 55, [Description("Layer Deleter")] LayerDeleter = 60 }

    public enum OrientationTypes { Horizontal, Vertical }

    public enum Permission : byte { Hidden = 50, Disabled = 100, Enabled = 255 }
    public enum PivotZoneTypes { Outline, Rings, Wedges, RingsAndWedges }
    public enum PlayStates { Stop,Start,Pause }
    public enum Quality
    {
        [Description("Power Saving")] PowerSaving = 4000,
        [Description("Low")] Low = 20000,
        [Description("Medium")] Medium = 50000,
        [Description("High")] High = 100000
    }
    public enum RedrawableLineTypes { StopLine = 10, Region = 20, ManualDrain = 30, Profile=40 }
    [StructLayout(LayoutKind.Sequential)]
    struct SID_AND_ATTRIBUTES
    {
        public IntPtr Sid;
        public uint Attributes;
    }
    enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityAnonymous = 0,
        SecurityIdentification = 1,
        SecurityImpersonation = 2,
        SecurityDelegation = 3,
    }
}
