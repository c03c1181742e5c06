/*
 * Keeps a prescription-zone classification of a surface raster in step with its settings, and
 * pushes the resulting zones into the bound Shapefile_Prescription_Export. CacheUtil restores the
 * properties marked with CacheAttribute in the constructor and writes them back after every
 * property change, so settings persist between uses. Setting Raster rebuilds the histogram Bins
 * and reclassifies. Changing the method, a class count, the interval or a small-zone setting only
 * reclassifies. Classification sets ClassBreaks, builds PrescriptionInfo from them and copies it
 * to Export.Zones, so Export must be set before any of these properties change.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ImportExportLib;
using MapLib;
namespace WelveRix.Views.WizardPages.ExportDataTemplates
{
    /// <summary>
    /// Interaction logic for Shapefile_Prescription_Options_Vellezo.xaml
    /// </summary>
    public partial class Shapefile_Prescription_Options_Vellezo : NotifyableUserControl, ICacheable
    {
        private ObservableCollection<HistogramBin> _bins;
        private ClassificationMethods _classificationMethod;
        private double _intervalForStdDev;
        private ObservableCollection<double> _classBreaks;
        private bool _removeSmallZones;
        private ObservableCollection<Shapefile_Prescription_Export.ZoneInfo> _prescriptionInfo;
        private RasterStoreFast _raster;
        private string _columnHeading;

        public static readonly DependencyProperty ExportProperty = DependencyProperty.Register(
            nameof(Export), typeof(Shapefile_Prescription_Export), typeof(Shapefile_Prescription_Options_Vellezo));

        public Shapefile_Prescription_Export Export
        {
            get { return (Shapefile_Prescription_Export)GetValue(ExportProperty); }
            set { SetValue(ExportProperty, value); }
        }

        public ObservableCollection<HistogramBin> Bins
        {
            get => _bins;
            set => setValue(ref _bins, value);
        }

        [CacheAttribute(ClassificationMethods.EqualArea)]
        public ClassificationMethods ClassificationMethod
        {
            get => _classificationMethod;
            set => setValue(ref _classificationMethod, value);
        }

        [CacheAttribute(1.0)]
        public double IntervalForStdDev
        {
            get => _intervalForStdDev;
            set => setValue(ref _intervalForStdDev, value);
        }

        [CacheAttribute(8)]
        public int NumClassesForEqualArea
        {
            get => _numClassesForEqualArea;
            set => setValue(ref _numClassesForEqualArea, value);
        } private int _numClassesForEqualArea = 8;

        [CacheAttribute(8)]
        public int NumClassesForEqualInterval
        {
            get => _numClassesForEqualInterval;
            set => setValue(ref _numClassesForEqualInterval, value);
        } private int _numClassesForEqualInterval = 8;

        public ObservableCollection<double> ClassBreaks
        {
            get => _classBreaks;
            set => setValue(ref _classBreaks, value);
        }

        [CacheAttribute(false)]
        public bool RemoveSmallZones
        {
            get => _removeSmallZones;
            set => setValue(ref _removeSmallZones, value);
        }

        [CacheAttribute(1000)]
        public double MinimumZoneSize
        {
            get => _minimumZoneSize;
            set => setValue(ref _minimumZoneSize, value);
        } private double _minimumZoneSize = 1_000;

        public ObservableCollection<Shapefile_Prescription_Export.ZoneInfo> PrescriptionInfo
        {
            get => _prescriptionInfo;
            set => setValue(ref _prescriptionInfo, value);
        }

        public RasterStoreFast Raster
        {
            get => _raster;
            set => setValue(ref _raster, value);
        }

        [CacheAttribute("Elevation")]
        public string ColumnHeading
        {
            get => _columnHeading;
            // Null becomes an empty string and the text goes through LimitLength(10) before it is
            // stored; the change handler then copies the stored value to Export.ColumnHeading.
            set => setValue(ref _columnHeading, (value ?? "").LimitLength(10));
        }

        public Shapefile_Prescription_Options_Vellezo()
        {
            InitializeComponent();

            // Restoring happens before the PropertyChanged handler is attached, so restored values
            // neither reclassify nor re-cache here; the single selectedRasterChanged call below
            // does the first pass.
            CacheUtil.RestoreFromCache(this);

            PropertyChanged += windowClassify_PropertyChanged;
            selectedRasterChanged();
        }

        private void windowClassify_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only settings that affect the breaks or zones call classify; Bins, ClassBreaks and
            // PrescriptionInfo are not listed, so the assignments made inside classify cannot
            // recurse back into it.
            switch (e.PropertyName)
            {
                case nameof(ClassificationMethod):
                case nameof(IntervalForStdDev):
                case nameof(NumClassesForEqualArea):
                case nameof(NumClassesForEqualInterval):
                case nameof(MinimumZoneSize):
                case nameof(RemoveSmallZones):
                    classify();
                    break;
                case nameof(Raster):
                    selectedRasterChanged();
                    break;
                case nameof(ColumnHeading):
                    Export.ColumnHeading = ColumnHeading;
                    break;
            }

            // This runs for every property change, including those raised from inside classify, so
            // the cache always holds the latest values.
            CacheUtil.CacheValues(this);
        }

        private void selectedRasterChanged()
        {
            // A non-empty Export warning or a null Raster collapses the page and skips both the
            // histogram and classify on this path.
            if (!string.IsNullOrEmpty(Export?.Warning) || Raster == null)
            {
                Visibility = Visibility.Collapsed;
                return;
            }
            Visibility = Visibility.Visible;
            Bins = MakeHistogramBins.MakeBins(Raster, 100);
            classify();
        }

        private void classify()
        {
            // Breaks are recomputed for every method except Manual. In Manual mode the current
            // breaks are kept unless there are none yet, in which case FindClassBreaks supplies a
            // starting set. For example, switching to Manual while eight equal-area breaks are
            // present keeps those eight.
            if (ClassificationMethod != ClassificationMethods.Manual ||
                ClassBreaks == null ||
                !ClassBreaks.Any())
            {
                ClassBreaks = Shapefile_Prescription_Export.FindClassBreaks(Raster, ClassificationMethod, IntervalForStdDev,
                NumClassesForEqualInterval, NumClassesForEqualArea, -1).ToObservable();
            }
            

            // Zones are always rebuilt from the current breaks, and Export.Zones receives the same
            // collection instance that PrescriptionInfo holds.
            PrescriptionInfo = Shapefile_Prescription_Export.CreateZones(Raster, ClassBreaks);
            Export.Zones = PrescriptionInfo;
        }

        private void showUpDownWindow(object sender, RoutedEventArgs e)
        {
            Singleton.CommunicationsHub.ShowCalculator(sender, 1, 0.5, double.MaxValue);
        }
    }
}
