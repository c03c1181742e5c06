/*
 * Holds the state of one project as WPF dependency properties: grower, farm and field names, the
 * current wizard step, survey and design grids, UTM settings, cut and fill parameters, drains,
 * contours, regions, labels and linework. Most properties have a change callback that sets
 * HasChanged, and the HasChanged setter copies the same value into HasChangedSinceLastTempSave, so
 * one assignment marks the project dirty for both saving and temporary saving. Four changes also
 * raise plain .NET events, and ClearSubscribers detaches their handlers. Lists that are
 * XmlIgnore-marked are carried by string properties instead, and ToString and FromString pass the
 * whole object through FileHelpers.
 */
using CommonLib.HelperCode;
using System;
using Newtonsoft.Json;
using System.Windows;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MapLib
{
    /// <summary>
    /// Serializable plus the XmlIgnore marks below decide which members the text form written by
    /// ToString contains; DependencyObject ties each instance to the thread that created it.
    /// </summary>
    [Obsolete("Only for Cutter V1 support")]
    [Serializable()]
    public class LorvaLioProjectVariables : DependencyObject
    {
        /// <summary>
        /// Carries the new step itself, so handlers need not read CurrentWizardStep back.
        /// </summary>
        public delegate void CurrentWizardStepChangedEventHandler(LorvaLioWizardSteps step);
        public event CurrentWizardStepChangedEventHandler CurrentWizardStepChanged;
        public event EventHandler MaxCutDepthChanged;
        public event EventHandler CutFillRatioChanged;
        public event EventHandler ImportVolumeChanged;
        /// <summary>
        /// Drops every handler of all four events at once, so this object no longer calls or holds
        /// references to former subscribers; there is no way to remove a single handler here other
        /// than the usual -= on each event.
        /// </summary>
        public void ClearSubscribers()
        {
            CurrentWizardStepChanged = null;
            MaxCutDepthChanged = null;
            CutFillRatioChanged = null;
            ImportVolumeChanged = null;
        }
        /// <summary>
        /// The three collections are assigned first and HasChanged is reset last, because each
        /// assignment runs a change callback that sets HasChanged to true; without the last line a
        /// brand new project would start out dirty.
        /// </summary>
        public LorvaLioProjectVariables()
        {
            PointLabels = new ObservableCollection<PointLabel>();
            Drains = new ObservableCollection<DrainLine>();
            Linework = new ObservableCollection<LineworkPath>();
            HasChanged = false;
        }

        /// <summary>
        /// Grower, farm and field names default to an empty string and have no change callback, so
        /// editing them does not set HasChanged.
        /// </summary>
        public static readonly DependencyProperty SelectedGrowerProperty =
            DependencyProperty.Register("SelectedGrower", typeof(string), typeof(LorvaLioProjectVariables),
            new UIPropertyMetadata(string.Empty));
        public string SelectedGrower
        {
            get { return (string)GetValue(SelectedGrowerProperty); }
            set { SetValue(SelectedGrowerProperty, value); }
        }

        public static readonly DependencyProperty SelectedFarmProperty =
            DependencyProperty.Register("SelectedFarm", typeof(string), typeof(LorvaLioProjectVariables),
            new UIPropertyMetadata(string.Empty));
        public string SelectedFarm
        {
            get { return (string)GetValue(SelectedFarmProperty); }
            set { SetValue(SelectedFarmProperty, value); }
        }

        public static readonly DependencyProperty SelectedFieldProperty =
            DependencyProperty.Register("SelectedField", typeof(string), typeof(LorvaLioProjectVariables),
            new UIPropertyMetadata(string.Empty));
        public string SelectedField
        {
            get { return (string)GetValue(SelectedFieldProperty); }
            set { SetValue(SelectedFieldProperty, value); }
        }

        public static readonly DependencyProperty CurrentWizardStepProperty =
            DependencyProperty.Register("CurrentWizardStep", typeof(LorvaLioWizardSteps), typeof(LorvaLioProjectVariables),
            new FrameworkPropertyMetadata(LorvaLioWizardSteps.WelcomeScreen, onCurrentWizardStepChanged));
        [System.Xml.Serialization.XmlIgnore]
        public LorvaLioWizardSteps CurrentWizardStep
        {
            get { return (LorvaLioWizardSteps)GetValue(CurrentWizardStepProperty); }
            set { SetValue(CurrentWizardStepProperty, value); }
        }
        /// <summary>
        /// Marks the project dirty and then tells CurrentWizardStepChanged subscribers which step
        /// is now current; handlers run synchronously inside the property set.
        /// </summary>
        private static void onCurrentWizardStepChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                LorvaLioProjectVariables tc = (LorvaLioProjectVariables)d;
                tc.HasChanged = true;
                if (tc.CurrentWizardStepChanged != null)
                {
                    tc.CurrentWizardStepChanged((LorvaLioWizardSteps)e.NewValue);
                }
            }
        }

        /// <summary>
        /// Rect.Empty is the default and is written back by the FieldBoundaries and ElevationList
        /// callbacks once both are null or empty; nothing in this class computes a non-empty box.
        /// </summary>
        public static readonly DependencyProperty BoundingBoxProperty =
            DependencyProperty.Register("BoundingBox", typeof(Rect), typeof(LorvaLioProjectVariables),
            new UIPropertyMetadata(Rect.Empty));
        [System.Xml.Serialization.XmlIgnore]
        public Rect BoundingBox
        {
            get { return (Rect)GetValue(BoundingBoxProperty); }
            set { SetValue(BoundingBoxProperty, value); }
        }

        /// <summary>
        /// Nested three levels: a list of boundaries, each a list of rings, each a list of points.
        /// It is not XmlIgnore-marked, so it is written directly in the serialized form.
        /// </summary>
        public static readonly DependencyProperty FieldBoundariesProperty =
            DependencyProperty.Register("FieldBoundaries", typeof(List<List<List<Point>>>), typeof(LorvaLioProjectVariables),
            new FrameworkPropertyMetadata(null, OnFieldBoundariesPropertyChanged));
        public List<List<List<Point>>> FieldBoundaries
        {
            get { return (List<List<List<Point>>>)GetValue(FieldBoundariesProperty); }
            set { SetValue(FieldBoundariesProperty, value); }
        }
        /// <summary>
        /// Besides marking the project dirty, clearing the boundaries resets BoundingBox only when
        /// ElevationList is also null or empty, so the box survives while either set of data
        /// remains.
        /// </summary>
        public static void OnFieldBoundariesPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                ((LorvaLioProjectVariables)d).HasChanged = true;
            }
            // Null and an empty outer list are treated alike; an outer list holding only empty
            // inner lists still counts as data.
            if (e.NewValue == null || ((List<List<List<Point>>>)e.NewValue).Count == 0)
            {
                if (((LorvaLioProjectVariables)d).ElevationList == null || ((LorvaLioProjectVariables)d).ElevationList.Count == 0)
                {
                    ((LorvaLioProjectVariables)d).BoundingBox = Rect.Empty;
                }
            }
        }

        /// <summary>
        /// XmlIgnore-marked because the points travel through ElevationListString instead.
        /// </summary>
        public static readonly DependencyProperty ElevationListProperty =
            DependencyProperty.Register("ElevationList", typeof(List<XYZPoint>), typeof(LorvaLioProjectVariables),
            new FrameworkPropertyMetadata(null, OnElevationListPropertyChanged));
        [System.Xml.Serialization.XmlIgnore]
        public List<XYZPoint> ElevationList
        {
            get { return (List<XYZPoint>)GetValue(ElevationListProperty); }
            set { SetValue(ElevationListProperty, value); }
        }
        /// <summary>
        /// When the elevation points are removed or emptied, the min and max go back to their
        /// sentinel defaults, and BoundingBox is cleared only if FieldBoundaries is also empty,
        /// mirroring OnFieldBoundariesPropertyChanged.
        /// </summary>
        public static void OnElevationListPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                ((LorvaLioProjectVariables)d).HasChanged = true;
            }
            // ElevationMin is set to double.MaxValue and ElevationMax to double.MinValue, an
            // inverted range, so that any later minimum and maximum comparison against the first
            // real point replaces both values.
            if (e.NewValue == null || ((List<XYZPoint>)e.NewValue).Count == 0)
            {
                ((LorvaLioProjectVariables)d).ElevationMin = double.MaxValue;
                ((LorvaLioProjectVariables)d).ElevationMax = double.MinValue;
                if (((LorvaLioProjectVariables)d).FieldBoundaries == null || ((LorvaLioProjectVariables)d).FieldBoundaries.Count == 0)
                {
                    ((LorvaLioProjectVariables)d).BoundingBox = Rect.Empty;
                }
            }
        }

        /// <summary>
        /// Neither bound has a change callback, so setting them does not mark the project dirty;
        /// both are XmlIgnore-marked and are not restored from text.
        /// </summary>
        public static readonly DependencyProperty ElevationMinProperty =
            DependencyProperty.Register("ElevationMin", typeof(double), typeof(LorvaLioProjectVariables),
            new UIPropertyMetadata(double.MaxValue));
        [System.Xml.Serialization.XmlIgnore]
        public double ElevationMin
        {
            get { return (double)GetValue(ElevationMinProperty); }
            set { SetValue(ElevationMinProperty, value); }
        }

        public static readonly DependencyProperty ElevationMaxProperty =
            DependencyProperty.Register("ElevationMax", typeof(double), typeof(LorvaLioProjectVariables),
            new UIPropertyMetadata(double.MinValue));
        [System.Xml.Serialization.XmlIgnore]
        public double ElevationMax
        {
            get { return (double)GetValue(ElevationMaxProperty); }
            set { SetValue(ElevationMaxProperty, value); }
        }

        /// <summary>
        /// Text form of ElevationList used for serialization; both directions go through
        /// XYZPointHelpers, and setting it replaces the list and so runs
        /// OnElevationListPropertyChanged.
        /// </summary>
        public string ElevationListString
        {
            get
            {
                return XYZPointHelpers.XYZPointsToString(ElevationList);
            }
            set
            {
                ElevationList = XYZPointHelpers.StringToXYZPoints(value);
            }
        }

        /// <summary>
        /// The elevation, plane of best fit and cut/fill grids are stored as SerializableGridLayer
        /// values and only mark the project dirty when replaced; changes made inside an existing
        /// grid object raise nothing here.
        /// </summary>
        public static readonly DependencyProperty ElevationGridProperty =
            DependencyProperty.Register("ElevationGrid", typeof(SerializableGridLayer), typeof(LorvaLioProjectVariables),
            new FrameworkPropertyMetadata(null, OnElevationGridPropertyChanged));
        public SerializableGridLayer ElevationGrid
        {
            get { return (SerializableGridLayer)GetValue(ElevationGridProperty); }
            set { SetValue(ElevationGridProperty, value); }
        }
        public static void OnElevationGridPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                ((LorvaLioProjectVariables)d).HasChanged = true;
            }
        }

        public static readonly DependencyProperty PlaneOfBestFitGridProperty =
            DependencyProperty.Register("PlaneOfBestFitGrid", typeof(SerializableGridLayer), typeof(LorvaLioProjectVariables),
            new FrameworkPropertyMetadata(null, OnPlaneOfBestFitGridPropertyChanged));
        public SerializableGridLayer PlaneOfBestFitGrid
        {
            get { return (SerializableGridLayer)GetValue(PlaneOfBestFitGridProperty); }
            set { SetValue(PlaneOfBestFitGridProperty, value); }
        }
        public static void OnPlaneOfBestFitGridPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                ((LorvaLioProjectVariables)d).HasChanged = true;
            }
        }

        public static readonly DependencyProperty CutFillGridProperty =
            DependencyProperty.Register("CutFillGrid", typeof(SerializableGridLayer), typeof(LorvaLioProjectVariables),
            new FrameworkPropertyMetadata(null, OnCutFillGridPropertyChanged));
        public SerializableGridLayer CutFillGrid
        {
            get { return (SerializableGridLayer)GetValue(CutFillGridProperty); }
            set { SetValue(CutFillGridProperty, value); }
        }
        public static void OnCutFillGridPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                ((LorvaLioProjectVariables)d).HasChanged = true;
            }
        }

        /// <summary>
        /// Defaults to -1 and UtmNS defaults to "S"; both only mark the project dirty when changed.
        /// </summary>
        public static readonly DependencyProperty UtmZoneProperty =
            DependencyProperty.Register("UtmZone", typeof(int), typeof(LorvaLioProjectVariables),
            new FrameworkPropertyMetadata(-1, OnUtmZonePropertyChanged));
        public int UtmZone
        {
            get { return (int)GetValue(UtmZoneProperty); }
            set { SetValue(UtmZoneProperty, value); }
        }
        public static void OnUtmZonePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                ((LorvaLioProjectVariables)d).HasChanged = true;
            }
        }

        public static readonly DependencyProperty UtmNSProperty =
            DependencyProperty.Register("UtmNS", typeof(string), typeof(LorvaLioProjectVariables),
            new FrameworkPropertyMetadata("S", OnUtmNSPropertyChanged));
        public string UtmNS
        {
            get { return (string)GetValue(UtmNSProperty); }
            set { SetValue(UtmNSProperty, value); }
        }
        public static void OnUtmNSPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                ((LorvaLioProjectVariables)d).HasChanged = true;
            }
        }

        /// <summary>
        /// Defaults to 50.0; only marks the project dirty on change.
        /// </summary>
        public static readonly DependencyProperty SurfacingSearchDistanceProperty =
            DependencyProperty.Register("SurfacingSearchDistance", typeof(double), typeof(LorvaLioProjectVariables),
            new FrameworkPropertyMetadata(50.0, OnSurfacingSearchDistancePropertyChanged));
        public double SurfacingSearchDistance
        {
            get { return (double)GetValue(SurfacingSearchDistanceProperty); }
            set { SetValue(SurfacingSearchDistanceProperty, value); }
        }
        public static void OnSurfacingSearchDistancePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                ((LorvaLioProjectVariables)d).HasChanged = true;
            }
        }

        public static readonly DependencyProperty VerticalNudgeProperty =
            DependencyProperty.Register("VerticalNudge", typeof(double), typeof(LorvaLioProjectVariables),
            new FrameworkPropertyMetadata(0.0, OnVerticalNudgePropertyChanged));
        /// <summary>
        /// The CLR setter rounds to three decimals away from zero before storing, for example
        /// 1.23456 becomes 1.235. Data binding and direct SetValue calls do not go through this
        /// wrapper, so values arriving that way are stored unrounded.
        /// </summary>
        public double VerticalNudge
        {
            get { return (double)GetValue(VerticalNudgeProperty); }
            set { SetValue(VerticalNudgeProperty, Math.Round(value, 3, MidpointRounding.AwayFromZero)); }
        }
        public static void OnVerticalNudgePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                ((LorvaLioProjectVariables)d).HasChanged = true;
            }
        }

        public static readonly DependencyProperty CrossSlopeProperty =
            DependencyProperty.Register("CrossSlope", typeof(double), typeof(LorvaLioProjectVariables),
            new FrameworkPropertyMetadata(0.0, OnCrossSlopePropertyChanged));
        public double CrossSlope
        {
            get { return (double)GetValue(CrossSlopeProperty); }
            set { SetValue(CrossSlopeProperty, value); }
        }
        public static void OnCrossSlopePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                ((LorvaLioProjectVariables)d).HasChanged = true;
            }
        }

        /// <summary>
        /// Both GPS offsets default to NaN, so arithmetic that uses them yields NaN until a number
        /// is assigned.
        /// </summary>
        public static readonly DependencyProperty Gps1OffsetProperty =
            DependencyProperty.Register("Gps1Offset", typeof(double), typeof(LorvaLioProjectVariables),
            new FrameworkPropertyMetadata(double.NaN, OnGps1OffsetPropertyChanged));
        public double Gps1Offset
        {
            get { return (double)GetValue(Gps1OffsetProperty); }
            set { SetValue(Gps1OffsetProperty, value); }
        }
        public static void OnGps1OffsetPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                ((LorvaLioProjectVariables)d).HasChanged = true;
            }
        }

        public static readonly DependencyProperty Gps2OffsetProperty =
            DependencyProperty.Register("Gps2Offset", typeof(double), typeof(LorvaLioProjectVariables),
            new FrameworkPropertyMetadata(double.NaN, OnGps2OffsetPropertyChanged));
        public double Gps2Offset
        {
            get { return (double)GetValue(Gps2OffsetProperty); }
            set { SetValue(Gps2OffsetProperty, value); }
        }
        public static void OnGps2OffsetPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                ((LorvaLioProjectVariables)d).HasChanged = true;
            }
        }

        /// <summary>
        /// Defaults to 1.0; its callback, like those of MaxCutDepth and ImportVolume, raises an
        /// EventHandler event with this object as sender and empty EventArgs after marking the
        /// project dirty.
        /// </summary>
        public static readonly DependencyProperty CutFillRatioProperty =
            DependencyProperty.Register("CutFillRatio", typeof(double), typeof(LorvaLioProjectVariables),
            new FrameworkPropertyMetadata(1.0, OnCutFillRatioPropertyChanged));
        public double CutFillRatio
        {
            get { return (double)GetValue(CutFillRatioProperty); }
            set { SetValue(CutFillRatioProperty, value); }
        }
        public static void OnCutFillRatioPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                ((LorvaLioProjectVariables)d).HasChanged = true;
                if (((LorvaLioProjectVariables)d).CutFillRatioChanged != null)
                {
                    ((LorvaLioProjectVariables)d).CutFillRatioChanged((LorvaLioProjectVariables)d, new EventArgs());
                }
            }

        }

        /// <summary>
        /// Defaults to 1.0 and raises MaxCutDepthChanged when changed.
        /// </summary>
        public static readonly DependencyProperty MaxCutDepthProperty =
            DependencyProperty.Register("MaxCutDepth", typeof(double), typeof(LorvaLioProjectVariables),
            new FrameworkPropertyMetadata(1.0, OnMaxCutDepthPropertyChanged));
        public double MaxCutDepth
        {
            get { return (double)GetValue(MaxCutDepthProperty); }
            set { SetValue(MaxCutDepthProperty, value); }
        }
        public static void OnMaxCutDepthPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                ((LorvaLioProjectVariables)d).HasChanged = true;
                if (((LorvaLioProjectVariables)d).MaxCutDepthChanged != null)
                {
                    ((LorvaLioProjectVariables)d).MaxCutDepthChanged((LorvaLioProjectVariables)d, new EventArgs());
                }
            }
        }



        /// <summary>
        /// Defaults to 0.0 and raises ImportVolumeChanged when changed.
        /// </summary>
        public static readonly DependencyProperty ImportVolumeProperty =
            DependencyProperty.Register("ImportVolume", typeof(double), typeof(LorvaLioProjectVariables),
            new FrameworkPropertyMetadata(0.0, OnImportVolumePropertyChanged));
        public double ImportVolume
        {
            get { return (double)GetValue(ImportVolumeProperty); }
            set { SetValue(ImportVolumeProperty, value); }
        }
        public static void OnImportVolumePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                ((LorvaLioProjectVariables)d).HasChanged = true;
                if (((LorvaLioProjectVariables)d).ImportVolumeChanged != null)
                {
                    ((LorvaLioProjectVariables)d).ImportVolumeChanged((LorvaLioProjectVariables)d, new EventArgs());
                }
            }
        }

        public static readonly DependencyProperty HasChangedProperty =
            DependencyProperty.Register("HasChanged", typeof(bool), typeof(LorvaLioProjectVariables),
            new UIPropertyMetadata(false));
        /// <summary>
        /// Assigning false also clears HasChangedSinceLastTempSave, while assigning true sets both,
        /// so the temporary-save flag can only be cleared on its own through its own setter.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool HasChanged
        {
            get { return (bool)GetValue(HasChangedProperty); }
            set
            {
                SetValue(HasChangedProperty, value);
                HasChangedSinceLastTempSave = value;
            }
        }

        public static readonly DependencyProperty HasChangedSinceLastTempSaveProperty =
            DependencyProperty.Register("HasChangedSinceLastTempSave", typeof(bool), typeof(LorvaLioProjectVariables),
            new UIPropertyMetadata(false));
        /// <summary>
        /// Lets a temporary save clear just this flag while HasChanged stays true until a full save
        /// resets it.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool HasChangedSinceLastTempSave
        {
            get { return (bool)GetValue(HasChangedSinceLastTempSaveProperty); }
            set { SetValue(HasChangedSinceLastTempSaveProperty, value); }
        }

        /// <summary>
        /// XmlIgnore-marked; the drains are written through DrainsString and
        /// DrainsAndAutodrainString. The constructor gives it an empty collection, but either
        /// string setter or a direct assignment can make it null.
        /// </summary>
        public static readonly DependencyProperty DrainsProperty =
            DependencyProperty.Register("Drains", typeof(ObservableCollection<DrainLine>), typeof(LorvaLioProjectVariables),
            new FrameworkPropertyMetadata(null, OnDrainsPropertyChanged));
        [System.Xml.Serialization.XmlIgnore]
        public ObservableCollection<DrainLine> Drains
        {
            get { return (ObservableCollection<DrainLine>)GetValue(DrainsProperty); }
            set { SetValue(DrainsProperty, value); }
        }
        public static void OnDrainsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                ((LorvaLioProjectVariables)d).HasChanged = true;
            }
        }

        /// <summary>
        /// Plain flag with no callback, so setting it does not mark the project dirty.
        /// </summary>
        public static readonly DependencyProperty DesignSurfaceHasDrainsProperty =
            DependencyProperty.Register("DesignSurfaceHasDrains", typeof(bool), typeof(LorvaLioProjectVariables),
            new UIPropertyMetadata(false));
        public bool DesignSurfaceHasDrains
        {
            get { return (bool)GetValue(DesignSurfaceHasDrainsProperty); }
            set { SetValue(DesignSurfaceHasDrainsProperty, value); }
        }
        /// <summary>
        /// Line-based text form of the drains.
        /// </summary>
        public string DrainsString
        {
            get
            {
                return DrainsToString(Drains);
            }
            set
            {
                // The string is parsed only when Drains is null or empty; if Drains already holds
                // any drain, for example because DrainsAndAutodrainString was set first during
                // loading, the existing collection is kept and this value is ignored.
                Drains = Drains?.Any() == true ? Drains : stringToDrains(value);
            }
        }

        /// <summary>
        /// JSON form of the drains built with Newtonsoft.Json; a null Drains serializes as the text
        /// null, which reads back as a null Drains.
        /// </summary>
        public string DrainsAndAutodrainString
        {
            get
            {
                return JsonConvert.SerializeObject(Drains?.ToList());
            }
            set
            {
                // Any failure, including a null or malformed string, is swallowed and leaves
                // Drains as it was; a successful read always replaces the collection, which runs
                // OnDrainsPropertyChanged.
                try
                {
                    var res = JsonConvert.DeserializeObject<IEnumerable<DrainLine>>(value);
                    Drains = res == null ? null : new ObservableCollection<DrainLine>(res);
                }
                catch (Exception)
                {
                    // do nothing 
                }
            }
        }

        /// <summary>
        /// Joins one record per drain with a single '\n', and each record itself spans two lines,
        /// name then coordinates and profile, so two drains produce four lines. Null or empty input
        /// gives an empty string, which stringToDrains turns back into null.
        /// </summary>
        public static string DrainsToString(ObservableCollection<DrainLine> drains)
        {
            if (drains == null || drains.Count == 0) { return string.Empty; }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < drains.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append('\n');
                }
                sb.Append(serializeDrainlineToString(drains[i]));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Builds a record of the form name, '\n', coordinates, '|', profile. For example, a drain
        /// named D1 with a profile of (0,1.5) and (10,1.2) ends in |0,1.5 10,1.2.
        /// </summary>
        private static string serializeDrainlineToString(DrainLine drain)
        {
            // Any \r\n that XYZPointsToString puts between points is replaced by a space so the
            // coordinates stay on the record's second line, and trailing spaces are trimmed.
            string coordinates = XYZPointHelpers.XYZPointsToString(drain.RealPoints).Replace("\r\n", " ").TrimEnd(' ');
            string profilePoints = string.Empty;
            if (drain.DrainProfile != null)
            {
                StringBuilder sb = new StringBuilder();
                bool first = true;
                // Profile points are written as x,y with the invariant culture, so the decimal
                // mark is always '.', and separated by single spaces; a null profile leaves the
                // part after '|' empty.
                foreach (Point p in drain.DrainProfile)
                {
                    if (!first)
                    {
                        sb.Append(" ");
                    }
                    first = false;
                    sb.Append(p.X.ToString(CultureInfo.InvariantCulture));
                    sb.Append(",");
                    sb.Append(p.Y.ToString(CultureInfo.InvariantCulture));
                }
                profilePoints = sb.ToString();
            }
            // A null name is written as an empty line so the name and coordinate lines stay
            // paired.
            return $"{drain.Name ?? string.Empty}\n{coordinates}|{profilePoints}";
        }
        /// <summary>
        /// Reverses DrainsToString by reading lines in pairs: even index is the name, the next
        /// index is coordinates plus optional profile. Empty or null input returns null, not an
        /// empty collection.
        /// </summary>
        private static ObservableCollection<DrainLine> stringToDrains(string drainsString)
        {
            if (string.IsNullOrEmpty(drainsString)) { return null; }
            List<DrainLine> drains = new List<DrainLine>();
            string[] array = drainsString.Split('\n');
            for (int i = 0; i < array.Length; i += 2)
            {
                string drainName = array[i];
                // A trailing name without a coordinate line is dropped.
                if (i + 1 >= array.Length) { break; }
                string crdPoints = array[i + 1];
                string coordinates = crdPoints;
                string profilePoints = null;
                // Text before the first '|' is coordinates and text after it is the profile; with
                // no '|' the whole line is coordinates and there is no profile.
                int firstPipe = crdPoints.IndexOf('|');
                if (firstPipe >= 0)
                {
                    coordinates = coordinates.Substring(0, firstPipe);
                    // A '|' at the very end leaves profilePoints null, giving a drain without a
                    // profile.
                    if (firstPipe < crdPoints.Length - 1)
                    {
                        profilePoints = crdPoints.Substring(firstPipe + 1).TrimEnd();
                    }
                }
                // Turns the space-separated points back into one point per line, the layout
                // StringToXYZPoints reads.
                coordinates = coordinates.TrimEnd(' ').Replace(' ', '\n');
                var points = XYZPointHelpers.StringToXYZPoints(coordinates).ToObservable();
                List<Point> drainProfile = null;
                if (!string.IsNullOrEmpty(profilePoints))
                {
                    drainProfile = StringToDrainPoints(profilePoints);
                    // A profile is kept only when it has exactly one entry per coordinate point;
                    // for example, three points with a profile of two parsed entries leave
                    // DrainProfile null. Tokens that fail to parse are skipped silently and so can
                    // trigger this.
                    if (drainProfile != null && drainProfile.Count != points.Count)
                    {
                        drainProfile = null;
                    }
                }
                // Points receives the parsed coordinates, while serialization read RealPoints; how
                // DrainLine relates those two members is not settled by this class.
                drains.Add(new DrainLine()
                {
                    Name = drainName,
                    Points = points,
                    DrainProfile = drainProfile
                });
            }
            return new ObservableCollection<DrainLine>(drains);
        }
        /// <summary>
        /// Parses space-separated x,y pairs with the invariant culture; for example, "0,1.5 10,1.2"
        /// yields (0, 1.5) and (10, 1.2). Null or empty input returns null.
        /// </summary>
        public static List<Point> StringToDrainPoints(string points)
        {
            if (string.IsNullOrEmpty(points))
            {
                return null;
            }
            string[] pnts = points.Split(' ');
            if (pnts.Length == 0) { return null; }
            List<Point> res = new List<Point>();
            foreach (string p in pnts)
            {
                string[] xy = p.Split(',');
                // A token with other than exactly one comma, or with a number that fails to parse,
                // is skipped rather than failing the whole string, so the result can be shorter
                // than the number of tokens or even empty.
                if (xy.Length == 2 &&
                    double.TryParse(xy[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double x) &&
                    double.TryParse(xy[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double y))
                {
                    res.Add(new Point(x, y));
                }
            }
            return res;
        }


        /// <summary>
        /// Contours and Regions, like the grids, mark the project dirty only when the whole object
        /// or list is replaced, not when its contents change.
        /// </summary>
        public static readonly DependencyProperty ContoursProperty =
            DependencyProperty.Register("Contours", typeof(ContoursInfo), typeof(LorvaLioProjectVariables),
            new FrameworkPropertyMetadata(null, OnContoursPropertyChanged));
        public ContoursInfo Contours
        {
            get { return (ContoursInfo)GetValue(ContoursProperty); }
            set { SetValue(ContoursProperty, value); }
        }
        public static void OnContoursPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                ((LorvaLioProjectVariables)d).HasChanged = true;
            }
        }



        public static readonly DependencyProperty RegionsProperty =
            DependencyProperty.Register("Regions", typeof(List<Region>), typeof(LorvaLioProjectVariables),
            new FrameworkPropertyMetadata(null, OnRegionsPropertyChanged));
        public List<Region> Regions
        {
            get { return (List<Region>)GetValue(RegionsProperty); }
            set { SetValue(RegionsProperty, value); }
        }
        public static void OnRegionsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                ((LorvaLioProjectVariables)d).HasChanged = true;
            }
        }

        /// <summary>
        /// Returns the full serialized text of this project through FileHelpers; members marked
        /// XmlIgnore are omitted by XmlSerializer.
        /// </summary>
        public override string ToString()
        {
            return FileHelpers.SerializeToString(this, false);
        }
        /// <summary>
        /// Does not change this instance; it returns a new object built from the text. Its
        /// constructor sets HasChanged to false, but properties filled in afterwards run their
        /// callbacks, so the result can come back marked dirty.
        /// </summary>
        public LorvaLioProjectVariables FromString(string serializedString)
        {
            return FileHelpers.DeserializeFromString<LorvaLioProjectVariables>(serializedString);
        }


        /// <summary>
        /// Like Linework, given an empty collection in the constructor; adding items to that
        /// collection does not set HasChanged, only replacing it does.
        /// </summary>
        public static readonly DependencyProperty PointLabelsProperty =
            DependencyProperty.Register("PointLabels", typeof(ObservableCollection<PointLabel>), typeof(LorvaLioProjectVariables),
            new FrameworkPropertyMetadata(null, OnPointLabelsPropertyChanged));
        public ObservableCollection<PointLabel> PointLabels
        {
            get { return (ObservableCollection<PointLabel>)GetValue(PointLabelsProperty); }
            set { SetValue(PointLabelsProperty, value); }
        }
        public static void OnPointLabelsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                ((LorvaLioProjectVariables)d).HasChanged = true;
            }
        }

        /// <summary>
        /// Linework paths have no XmlIgnore mark, so the collection is written directly in the
        /// serialized form.
        /// </summary>
        public static readonly DependencyProperty LineworkProperty =
            DependencyProperty.Register("Linework", typeof(ObservableCollection<LineworkPath>), typeof(LorvaLioProjectVariables),
            new FrameworkPropertyMetadata(null, OnLineworkPropertyChanged));
        public ObservableCollection<LineworkPath> Linework
        {
            get { return (ObservableCollection<LineworkPath>)GetValue(LineworkProperty); }
            set { SetValue(LineworkProperty, value); }
        }
        public static void OnLineworkPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                ((LorvaLioProjectVariables)d).HasChanged = true;
            }
        }

    }
}
