/*
 * Drives a surface-water flow simulation from Start, Pause and Stop buttons and shows its
 * progress. Start copies the chosen terrain or design raster, with its grid size limited, into a
 * WaterSimLogic and runs a loop on a worker task. Each pass of that loop advances one iteration,
 * then queues a UI update. The update draws water depth as a texture on the 3D map, sets the
 * remaining-water percentage and adds a point to the chart. PlayState is the shared signal between
 * the buttons and the loop: the loop runs only while it is Play, and Stop also removes the water
 * texture.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using AgGateway.ADAPT.ApplicationDataModel.Shapes;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using WelveRix.Controls;
using WelveRix.Models;
using WelveRix.Singleton;
using MapLib;
using MapLib.Models;
using NGettext.Wpf;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using TrackMap3D;
using static NGettext.Wpf.Translation;

namespace WelveRix.Views.Windows.MapperBlades
{
	/// <summary>
	/// Interaction logic for WaterSimulation.xaml
	/// </summary>
	public partial class WaterSimulation : NotifyableUserControl
    {
        /// <summary>
        /// default(AppModel) is always null, so the default value is AppModel.Instance, read once
        /// when the property is registered.
        /// </summary>
        public static readonly DependencyProperty AppModelProperty =
            DependencyProperty.Register("AppModel", typeof(AppModel), typeof(WaterSimulation), new PropertyMetadata(default(AppModel) ?? AppModel.Instance));

        public AppModel AppModel
        {
            get => (AppModel)GetValue(AppModelProperty);
            set => SetValue(AppModelProperty, value);
        }

        public static readonly DependencyProperty controlMap3dProperty =
            DependencyProperty.Register("controlMap3d", typeof(ControlTrackMap3D), typeof(WaterSimulation));

        public ControlTrackMap3D controlMap3d
        {
            get => (ControlTrackMap3D)GetValue(controlMap3dProperty);
            set => SetValue(controlMap3dProperty, value);
        }
        
        [Cache(false, int.MaxValue)]
        public bool FastSim
        {
            get => _fast;
            set => setValue(ref _fast, value);
        }
        private bool _fast;

        /// <summary>
        /// Only this control sets the state; the worker loop reads it on every pass and exits once
        /// it leaves Play.
        /// </summary>
        public PlayStates PlayState
        {
            get => _surfaceFlowPlayState;
            private set => setValue(ref _surfaceFlowPlayState, value);
        }
        private PlayStates _surfaceFlowPlayState;

        public bool IterationStopEnabled
        {
            get => _iterationStopEnabled;
            set => setValue(ref _iterationStopEnabled, value);
        }
        private bool _iterationStopEnabled;

        [Cache(100, int.MaxValue)]
        public int StopAtIteration
        {
            get => _stopAtIteration;
            set => setValue(ref _stopAtIteration, value);
        }
        private int _stopAtIteration;

        public PlotModel FlowPlotModel
        {
            get => _flowPlotModel;
            set => setValue(ref _flowPlotModel, value);
        }
        private PlotModel _flowPlotModel;

        public WaterSimLogic WaterSim
        {
            get => _waterSim;
            set => setValue(ref _waterSim, value);
        }
        private WaterSimLogic _waterSim = new WaterSimLogic();

        [Cache(100d, int.MaxValue)]
        public double WaterFlowSimulationTransparency
        {
            get => _waterFlowSimulationTransparency;
            // The slider gives 0 to 100 and the map takes 0 to 1, so 75 becomes opacity 0.75. It
            // is applied at once only while playing; otherwise the loop applies it with its next
            // frame.
            set => setValue(ref _waterFlowSimulationTransparency, value, ()=>
            {
                if (PlayState == PlayStates.Play)
                {
                    controlMap3d.SetTextureOpacity(value * 0.01, MapperPage_Vellezo.GetTextureIndex(SurfaceLayerTypesV2.WaterDepth));
                }
            });
        }
        private double _waterFlowSimulationTransparency;
        
        /// <summary>
        /// The running loop, kept so a restart can wait for the old loop to exit and two loops
        /// never advance the same WaterSim.
        /// </summary>
        private Task _processorTask;

        public Action<SurfaceLayerTypesV2> SetCurrentTextureLayer { get; set; }
        public WaterSimulation()
        {
            InitializeComponent();
            CacheUtil.PopulateFromCache(this);
        }

        private void buttonStartFlow_Click(object sender, RoutedEventArgs args)
        {
            // Only from Stop is the simulation rebuilt; resuming from Pause keeps the current
            // water state, plot and step count.
            if (PlayState == PlayStates.Stop)
            {
                if (_processorTask != null && !_processorTask.IsCompleted)
                    _processorTask.Wait();
                var ds = AppModel.ProjectVariables.Temp.UseDesignSurface;
                var store = AppModel.ProjectVariables.CurrentRaster(ds ? SurfaceLayerTypesV2.DesignElevation : SurfaceLayerTypesV2.TerrainElevation);

                CacheUtil.SaveCachableValues(this);
                CacheUtil.SaveCachableValues(WaterSim);
                // The simulation gets a clone built on a grid cut down by LimitGridSize, with a
                // limit of 100000 in fast mode and 200000 otherwise.
                store = store.Clone(ThreeD.Grid3dMulti.LimitGridSize(store.Grid, FastSim ? 100000 : 200000, store.NullValue));
                WaterSim.Initialize(.01, store);

                FlowPlotModel = setupFlowPlotModel();
                textBlockWaterRemainingPercent.Text = "100%";
            }

            if (PlayState != PlayStates.Play)
            {
                // A paused or stopped loop may still be finishing its last pass; waiting here
                // keeps it from overlapping the new one.
                if (_processorTask != null && !_processorTask.IsCompleted)
                    _processorTask.Wait();
                PlayState = PlayStates.Play;
                _processorTask = Task.Run(processor);
            }
        }

        private void buttonPauseFlow_Click(object sender, RoutedEventArgs args)
        {
            PlayState = PlayStates.Pause;
        }

        /// <summary>
        /// Setting Stop ends the loop after its current pass; the texture is removed here at once
        /// and again by the loop as it exits.
        /// </summary>
        public void buttonStopFlow_Click(object sender, RoutedEventArgs e)
        {
            PlayState = PlayStates.Stop;
            controlMap3d.RemoveTexture(MapperPage_Vellezo.GetTextureIndex(SurfaceLayerTypesV2.WaterDepth));
        }

        private void processor()
        {
            var stepsWithoutUpdates = 0;

            // Water volume is the sum of cell depths times cell area, e.g. a sum of 500 over cells
            // of area 4 gives 2000.
            var waterOnField = WaterSim.WaterRasterStore.ZStatistics.Sum * WaterSim.WaterRasterStore.CellArea;

            while (PlayState == PlayStates.Play)
            {
                var startTime = DateTime.UtcNow;

                WaterSim.ProcessNextIteration();

                // Never reset, so it counts passes of this loop; fast mode draws on passes 2, 4, 6
                // and so on, normal mode on every pass.
                stepsWithoutUpdates++;

                // fast sim only updates the view every second iteration
                if ((!FastSim || stepsWithoutUpdates % 2 == 0) && PlayState == PlayStates.Play)
                {
                    waterOnField = WaterSim.WaterRasterStore.ZStatistics.Sum * WaterSim.WaterRasterStore.CellArea;

                    // Queued at ApplicationIdle priority, so frames are drawn only when the UI
                    // thread has no more urgent work.
                    DispatcherHelper.RunOnUI(() =>
                    {
                        var bmp = RasterBitmapHelpers.CreateBitmapUsingContinuousColors(WaterSim.WaterRasterStore, true);
                        var textureIndex = MapperPage_Vellezo.GetTextureIndex(SurfaceLayerTypesV2.WaterDepth);

                        controlMap3d.SetTexture(bmp, WaterSim.WaterRasterStore.Envelope, textureIndex);
                        controlMap3d.SetTextureOpacity(WaterFlowSimulationTransparency * 0.01, textureIndex);
                        // With 1500 left of 2000 applied, the label reads 75.00% and the chart
                        // gets the point (step count, 75).
                        textBlockWaterRemainingPercent.Text = (waterOnField / WaterSim.AppliedVolume).ToString("p2");

                        // Series 0 is the single LineSeries created by setupFlowPlotModel.
                        var s = (LineSeries) FlowPlotModel.Series[0];
                        s.Points.Add(new DataPoint(WaterSim.StepCount, (100d * waterOnField / WaterSim.AppliedVolume)));
                        FlowPlotModel.InvalidatePlot(true);
                    }, DispatcherPriority.ApplicationIdle);

                    // Once no water is left the run stops, which ends the loop and removes the
                    // texture.
                    if (waterOnField == 0)
                        PlayState = PlayStates.Stop;
                }

                if (!FastSim && PlayState == PlayStates.Play)
                {
                    // let's limit to 30fps
                    var waitTime = 30 - (DateTime.UtcNow - startTime).TotalMilliseconds;

                    // Pads each normal-speed pass to at least 30 ms: a 12 ms pass sleeps 18 ms,
                    // and a 40 ms pass does not sleep.
                    if (waitTime > 0)
                        Thread.Sleep((int)waitTime);
                }

                // Pauses once StepCount reaches the target, e.g. a target of 100 pauses after step
                // 100. It clears the checkbox so that resuming runs on instead of pausing again at
                // once.
                if (IterationStopEnabled && StopAtIteration <= WaterSim.StepCount)
                {
                    PlayState = PlayStates.Pause;
                    IterationStopEnabled = false;
                }
            }

            // A pause leaves the last water frame on the map; only a stop removes it, at Send, the
            // highest dispatcher priority.
            if (PlayState == PlayStates.Stop)
            {
                DispatcherHelper.RunOnUI(() =>
                {
						 controlMap3d.RemoveTexture(MapperPage_Vellezo.GetTextureIndex(SurfaceLayerTypesV2.WaterDepth));
                }, DispatcherPriority.Send);
            }
        }

        /// <summary>
        /// Builds the remaining-water chart: percent from 0 to 100 on the left axis against step
        /// count from 0 on the bottom. Its one line series has a tracker that shows both axis
        /// titles and values, with a percent sign on the second.
        /// </summary>
        private PlotModel setupFlowPlotModel()
        {
            var model = new PlotModel();

            var valAxis = new LinearAxis() { Position = AxisPosition.Left, Title = _("Water left"), MaximumPadding = .1, MinimumPadding = .1,
                MajorGridlineColor = OxyColor.FromArgb(40, 0, 0, 139),
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(20, 0, 0, 139),
                MinorGridlineStyle = LineStyle.Solid,
                Maximum = 100, Minimum = 0
            };

            model.Axes.Add(valAxis);

            var counterAxis = new LinearAxis() { Position = AxisPosition.Bottom, Title = _("Counter (time)"), Minimum = 0, MinimumPadding = 0, MaximumPadding = .1,
                MajorGridlineColor = OxyColor.FromArgb(40, 0, 0, 139),
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(20, 0, 0, 139),
                MinorGridlineStyle = LineStyle.Solid
            };

            model.Axes.Add(counterAxis);

            model.Series.Add(new LineSeries(){TrackerFormatString= "{1}: {2:0.##}"+"\n{3}: {4:0.##}%"});



            return model;
        }


        private void showUpDownWindowWithNoDecimals(object sender, System.Windows.RoutedEventArgs e)
        {
            CommunicationsHub.ShowCalculator(sender as TextBox, 1, 0, double.MaxValue, double.NaN);
        }
    }
}
