/*
 * The terrace blade: the user lays a start line on the map, makes a terrace set from it on the
 * design surface, sets the set's spacing and slope and adds terraces. Every change marks the
 * terraces as modified (the map asks whether to keep them when it closes), retraces and redraws them.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MapLib;
using WelveRix.Models;
using WelveRix.Singleton;
using static NGettext.Wpf.Translation;

namespace WelveRix.Views.Windows.MapperBlades
{
    public partial class TerracesBlade : UserControl
    {
        public TerracesBlade()
        {
            InitializeComponent();
        }

        /// <summary>The start line being laid on the map.</summary>
        public ObservableCollection<Point> StartLine { get; } = new ObservableCollection<Point>();

        public void AddStartLinePoint(Point point) => StartLine.Add(point);

        private static LorvaLioProjectVariablesV2 project => AppModel.Instance.ProjectVariables;

        private static RasterStoreFast surface => project.CurrentRaster(SurfaceLayerTypesV2.Design) ?? project.CurrentRaster(SurfaceLayerTypesV2.Smoothed) ?? project.CurrentRaster(SurfaceLayerTypesV2.Elevation);

        /// <summary>The set's settings that its terraces are traced with: a change retraces them.</summary>
        private static readonly string[] tracedWith = { nameof(TerraceSet.SlopePercent), nameof(TerraceSet.SampleDistance), nameof(TerraceSet.HorizontalStartingSteps),
            nameof(TerraceSet.InitialTerraceDirection), nameof(TerraceSet.ReverseRightGrade) };

        private TerraceSet _watchedSet;

        private void listSets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_watchedSet != null) { _watchedSet.PropertyChanged -= set_PropertyChanged; }
            _watchedSet = listSets.SelectedItem as TerraceSet;
            if (_watchedSet != null) { _watchedSet.PropertyChanged += set_PropertyChanged; }
        }

        private void set_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (tracedWith.Contains(e.PropertyName)) { changed(); }
        }

        /// <summary>Retraces the terraces on the surface, marks them modified and redraws them.</summary>
        private void changed()
        {
            project.Temp.TerraceCollection.SelectedSurfaceRasterStore = surface;
            project.Temp.TerraceCollection.TraceTerraces();
            project.Temp.TerracesModified = true;
            CommunicationsHub.FireOnTerracesChangedEvent(this);
        }

        private void showUpDownWindowWith2Decimals(object sender, RoutedEventArgs e) => CommunicationsHub.ShowCalculator(sender, 0.01);

        private void buttonCreateSet_Click(object sender, RoutedEventArgs e)
        {
            if (StartLine.Count < 2)
            {
                CommonLib.HelperCode.MessageBoxHelper.ShowNonblocking(_("Lay a start line of at least two points first."));
                return;
            }
            var temp = project.Temp;
            temp.TerraceCollection ??= new TerraceCollection();
            var set = new TerraceSet(_("Terrace set") + " " + (temp.TerraceCollection.TerraceSets.Count + 1), new ObservableCollection<Point>(StartLine));
            set.RefreshPrevailingSlopeAndIsUphill(surface);
            temp.TerraceCollection.TerraceSets.Add(set);
            listSets.SelectedItem = set;
            StartLine.Clear();
            changed();
        }

        private void buttonClearLine_Click(object sender, RoutedEventArgs e) => StartLine.Clear();

        private void buttonAddTerrace_Click(object sender, RoutedEventArgs e)
        {
            if (listSets.SelectedItem is TerraceSet set)
            {
                set.AddTerraceDistance();
                changed();
            }
        }

        private void buttonRemoveSet_Click(object sender, RoutedEventArgs e)
        {
            if (listSets.SelectedItem is TerraceSet set)
            {
                project.Temp.TerraceCollection.TerraceSets.Remove(set);
                changed();
            }
        }
    }
}
