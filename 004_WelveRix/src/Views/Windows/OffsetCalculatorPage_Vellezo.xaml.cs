/*
 * Works out a height offset for the chosen regions and writes it into a caller's text box. Show
 * clears the region list, stores the app model, the target box and the before/after raster pairs,
 * then computes the offset. Assigning new raster pairs drops the cached cut/fill totals, and the
 * next read of _cutFillStats rebuilds them region by region while also filling the list shown in
 * the view. While the window is open, edits to the cut/fill ratio or the import volume trigger a
 * recompute, and closing the window removes those handlers. Set copies the offset into the target
 * box and closes.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using WelveRix.Models;
using WelveRix.Singleton;
using MapLib;
using MapLib.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace WelveRix.Views.Windows
{
    /// <summary>
    /// Interaction logic for OffsetCalculatorPage.xaml
    /// </summary>
    public partial class OffsetCalculatorPage_Vellezo : UserControl
    {
        #region Component Init
        public OffsetCalculatorPage_Vellezo()
        {
            IteamList = new ObservableCollection<Iteams>();
            InitializeComponent();
            // The control is its own DataContext, so the XAML bindings to IteamList,
            // ClcOffSetValue and AppModel.ProjectVariables resolve against these dependency
            // properties.
            this.DataContext = this;
        }
        #endregion

        #region Properties - Dependency

        #region ItemListProperty
        /// <summary>
        /// Each control gets its own collection in the constructor, and Show clears it before each
        /// use.
        /// </summary>
        public static readonly DependencyProperty ItemListProperty = DependencyProperty.Register("IteamList", typeof(ObservableCollection<Iteams>), typeof(OffsetCalculatorPage_Vellezo),
            new UIPropertyMetadata(new ObservableCollection<Iteams>()));
        /// <summary>
        /// Item to be displayed in view
        /// </summary>
        public ObservableCollection<Iteams> IteamList
        {
            get { return (ObservableCollection<Iteams>)GetValue(ItemListProperty); }
            set { SetValue(ItemListProperty, value); }
        }
        #endregion

        #region ContainerWindow Property

        /// <summary>
        /// The Container Window containing the map view
        /// </summary>
        public Xceed.Wpf.Toolkit.ChildWindow ContainerWindow
        {
            get { return (Xceed.Wpf.Toolkit.ChildWindow)GetValue(ContainerWindowProperty); }
            set { SetValue(ContainerWindowProperty, value); }
        }

        /// <summary>
        /// Container Window Property
        /// </summary>
        public static readonly DependencyProperty ContainerWindowProperty
            = DependencyProperty.Register("ContainerWindow", typeof(Xceed.Wpf.Toolkit.ChildWindow), typeof(OffsetCalculatorPage_Vellezo));

        #endregion

        #region TargetTextBox Property

        public TextBox TargetTextBox
        {
            get { return (TextBox)GetValue(TargetTextBoxProperty); }
            set { SetValue(TargetTextBoxProperty, value); }
        }

        /// <summary>
        /// Target TextBox Property
        /// </summary>
        public static readonly DependencyProperty TargetTextBoxProperty =
            DependencyProperty.Register("TargetTextBox", typeof(TextBox), typeof(OffsetCalculatorPage_Vellezo));
        #endregion

        #region AppModel Property

        public AppModel AppModel
        {
            get { return (AppModel)GetValue(AppModelProperty); }
            set { SetValue(AppModelProperty, value); }
        }

        /// <summary>
        /// AppModel Property
        /// </summary>
        public static readonly DependencyProperty AppModelProperty =
            DependencyProperty.Register("AppModel", typeof(AppModel), typeof(OffsetCalculatorPage_Vellezo));
        #endregion

        #region ClcOffSetValueProperty

        public double ClcOffSetValue
        {
            get { return (double)GetValue(ClcOffSetValueProperty); }
            set { SetValue(ClcOffSetValueProperty, value); }
        }
        public static readonly DependencyProperty ClcOffSetValueProperty =
           DependencyProperty.Register("ClcOffSetValue", typeof(double),
               typeof(OffsetCalculatorPage_Vellezo), new UIPropertyMetadata(0.0));
        #endregion

        #region RasterStores Property

        /// <summary>
        /// The before/after raster to calculate cut fill stats on
        /// </summary>
        public List<KeyValuePair<string, Tuple<RasterStoreFast, RasterStoreFast>>> RasterStores
        {
            get { return (List<KeyValuePair<string, Tuple<RasterStoreFast, RasterStoreFast>>>)GetValue(RasterStoresProperty); }
            set { SetValue(RasterStoresProperty, value); }
        }

        /// <summary>
        /// Property for RasterStores
        /// </summary>
        public static readonly DependencyProperty RasterStoresProperty
            = DependencyProperty.Register("RasterStores", typeof(List<KeyValuePair<string, Tuple<RasterStoreFast, RasterStoreFast>>>), typeof(OffsetCalculatorPage_Vellezo), new UIPropertyMetadata(null, OnRasterStoresPropertyChanged));

        /// <summary>
        /// Reset the raster cut fill control on changes
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        public static void OnRasterStoresPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // WPF calls this only when the value changes, and the comparison is by reference, so a
            // list edited in place does not count as new. Clearing the cached stats makes the next
            // _cutFillStats read recompute from the new raster pairs.
            if (e.NewValue != e.OldValue)
            {
                d.SetValue(CutFillStatsProperty, null);
            }
        }
        #endregion

        private MapLib.Models.CutFillStats _cutFillStats
        {
            // The stats are computed lazily. When nothing is stored and at least one raster pair
            // exists, totals are summed over all pairs and stored. When RasterStores is null or
            // empty, the stored value is returned, which is null after a reset.
            get
            {
                MapLib.Models.CutFillStats value = (MapLib.Models.CutFillStats)GetValue(CutFillStatsProperty);
                if (value == null && RasterStores != null && RasterStores.Count > 0)
                {
                    value = new MapLib.Models.CutFillStats();
                    foreach (var store in RasterStores)
                    {
                        // Item1 and Item2 of each pair are the two rasters compared by
                        // CreateDifferenceMap, which uses the default colour scheme.
                        var ras = MapLib.RasterMorphs.CreateDifferenceMap(store.Value.Item1, store.Value.Item2, 0, LorvaLioCutFillColorSchemesV2.Default, "");
                        // This reads AppModel, so AppModel must be set before the first access.
                        // Show sets it before assigning RasterStores and calling CalculateOffSet.
                        ras.ZeroCutFillRange = AppModel.ApplicationSettings.ZeroCutFillRange;
                        var regionStats = MapLib.Models.CutFillStats.Calculate(ras);
                        // Totals across regions build up through the CutFillStats addition
                        // operator, starting from a new instance.
                        value += regionStats;
                        Iteams item1 = new Iteams()
                        {
                            Name = store.Key,
                            Area = regionStats.Area,
                            AreaUnit = CommonLib.HelperCode.Units.CurrentAreaUnitAbbreviation()
                        };
                        // The region list is filled only here, as a side effect of computing the
                        // cache, so it is rebuilt only when the cache was cleared.
                        IteamList.Add(item1);
                    }

                    // The total is stored, so the later reads in CalculateOffSet reuse it instead
                    // of computing the difference maps again.
                    SetValue(CutFillStatsProperty, value);
                }
                return value;
            }
        }
        public static readonly DependencyProperty CutFillStatsProperty
        = DependencyProperty.Register("_cutFillStats", typeof(MapLib.Models.CutFillStats), typeof(OffsetCalculatorPage_Vellezo));
        #endregion

        #region Event Handle
        private void showUpDownWindowWith2Decimals(object sender, RoutedEventArgs e)
        {
            CommunicationsHub.ShowCalculator(sender as TextBox, 0.01);
        }
        private void textBoxImportVolume_GotFocus(object sender, RoutedEventArgs e)
        {
            CommunicationsHub.ShowCalculator(sender as TextBox, 100);
        }

        private void buttonSetOffset_Click(object sender, RoutedEventArgs e)
        {
            // The offset reaches the caller only as the target box's text. ToString uses the
            // current culture and full double precision.
            TargetTextBox.Text = ClcOffSetValue.ToString();

            ContainerWindow.Close();
        }

        private void buttonCancelOffset_Click(object sender, RoutedEventArgs e)
        {
            ContainerWindow.Close();
        }
        #endregion

        #region Function Define
        /// <summary>
        /// Show the control to calculate the offset for the specified rasters
        /// </summary>
        /// <param name="appModel"></param>
        /// <param name="target">the target textbox</param>
        /// <param name="rasterStores"></param>
        public void Show(TextBox target, AppModel appModel, List<KeyValuePair<string, Tuple<RasterStoreFast, RasterStoreFast>>> rasterStores)
        {
            // The order matters. The list is cleared before the stats are rebuilt into it,
            // AppModel is set before the getter reads its settings, and RasterStores is assigned
            // before CalculateOffSet so the cache is reset first.
            IteamList.Clear();
            AppModel = appModel;
            TargetTextBox = target;
            RasterStores = rasterStores;
            CalculateOffSet();
            // Handlers are subscribed on every Show and removed in containerWindow_Closing, so
            // repeated openings do not stack handlers.
            AppModel.ProjectVariables.PropertyChanged += projectVariables_PropertyChanged;
            ContainerWindow.Closing += containerWindow_Closing;
            ContainerWindow.Show();
        }

        private void containerWindow_Closing(object sender, CancelEventArgs e)
        {
            // Both handlers detach here, pairing with the two subscriptions made in Show.
            AppModel.ProjectVariables.PropertyChanged -= projectVariables_PropertyChanged;
            ContainerWindow.Closing -= containerWindow_Closing;
        }

        private void projectVariables_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the two inputs of the formula trigger a recompute; changes to other project
            // variables are ignored.
            switch (e.PropertyName)
            {
                case nameof(AppModel.ProjectVariables.ImportVolume):
                case nameof(AppModel.ProjectVariables.CutFillRatio):
                    CalculateOffSet();
                    break;
            }
        }

        public void CalculateOffSet()
        {

            // Cut volume is weighted by the ratio and fill volume is added. Example: ratio 1.2,
            // cut 500 and fill 300 give 1.2 × 500 + 300 = 900.
            var tempVolume = AppModel.ProjectVariables.CutFillRatio * _cutFillStats.VolumeOfCut + _cutFillStats.VolumeOfFill;
            // The import volume is added and the sum is spread over the total area. With import
            // 100 and area 2000, (100 + 900) / 2000 = 0.5. An area of zero gives infinity or NaN
            // from double division rather than an exception.
            ClcOffSetValue = (AppModel.ProjectVariables.ImportVolume + tempVolume) / (_cutFillStats.Area);
        }
        #endregion

    }

    /// <summary>
    /// One row of the region list: the region key, its area from the cut/fill stats, and the
    /// current area unit abbreviation.
    /// </summary>
    public class Iteams : NotifyPropertyChanged
    {
        private string _name;
        private double _area;
        private string _areaUnit;

        public string Name { get => _name; set => setValue(ref _name, value); }
        public double Area { get => _area; set => setValue(ref _area, value); }
        public string AreaUnit { get => _areaUnit; set => setValue(ref _areaUnit, value); }
    }

    [Obsolete("We have changed from using this model to using datapoints directly.")]
    class PlotData
    {
        public double Elevation { get; internal set; }

        public double Design { get; internal set; }

        public double DesiredDesign { get; internal set; }

        public double? AsApplied { get; internal set; }

        public double? MinCut { get; internal set; }

        public double? MaxCut { get; internal set; }

        public Point DrainPoint { get; internal set; }

        public double DistanceFromOrigin { get; internal set; }

        /// <summary>
        /// A null AsApplied or MinCut falls back to Design. Example: Elevation 10, Design 9,
        /// AsApplied null and MinCut 8 give 8.
        /// </summary>
        public double MinElevation => Math.Min(this.Elevation, Math.Min(this.Design, Math.Min(this.AsApplied ?? this.Design, this.MinCut ?? this.Design)));

        /// <summary>
        /// The same fallback applies with MaxCut. Example: Elevation 10, Design 9, AsApplied 11 and
        /// MaxCut null give 11.
        /// </summary>
        public double MaxElevation => Math.Max(this.Elevation, Math.Max(this.Design, Math.Max(this.AsApplied ?? this.Design, this.MaxCut ?? this.Design)));

        public double Grade { get; internal set; }
    }
}
