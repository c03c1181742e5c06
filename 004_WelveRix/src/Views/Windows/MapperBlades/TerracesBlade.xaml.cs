/*
 * The terrace blade: the user lays a start line on the map, makes a terrace set from it on the
 * design surface, sets the set's spacing and slope and adds terraces. Every change marks the
 * terraces as modified (the map asks whether to keep them when it closes) and redraws them.
 */
using System.Collections.ObjectModel;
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

        private void changed()
        {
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
            var surface = project.CurrentRaster(SurfaceLayerTypesV2.Design) ?? project.CurrentRaster(SurfaceLayerTypesV2.Smoothed);
            var set = new TerraceSet(_("Terrace set") + " " + (temp.TerraceCollection.TerraceSets.Count + 1), new ObservableCollection<Point>(StartLine));
            set.RefreshPrevailingSlopeAndIsUphill(surface);
            temp.TerraceCollection.TerraceSets.Add(set);
            temp.TerraceCollection.SelectedSurfaceRasterStore = surface;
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
