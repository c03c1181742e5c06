/*
 * Samples the existing (base) and design elevation rasters along the user-drawn path and shows
 * both as line series in an OxyPlot chart, with a distance and a heading box that open an
 * on-screen calculator. RefreshPlot kicks a throttler that runs generatePlotImplementation with a
 * cancellation token; that method reads the control's properties on the UI thread, builds a new
 * PlotModel, fills it through GetUserDistancesAndUserValues and publishes it back through
 * AbProfilePlot. The calculator handlers share _isCalculatorOpen, the text box Tags and the parent
 * window height, and shrinkWindow must run before RestoreWindow so the saved height is the real
 * one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OxyPlot;
using OxyPlot.Axes;
using TrackMap3D;
using TrackMap3D.HelperCode;
using WelveRix.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;
using WelveRix.Singleton;
using OxyPlot.Series;
using CommonWindows.HelperCode;
using System.Collections.Generic;
using MapLib;
using System.Threading;
using CommonLib.HelperCode;
using CommonLib;
using NGettext.Wpf;
using Mapper.HelperCode;

namespace WelveRix.Views.Windows.MapperBlades
{
	/// <summary>
	/// Interaction logic for AbProfile_Vellezo.xaml
	/// </summary>
	public partial class AbProfile : CommonWindows.HelperCode.NotifyableUserControl
	{
		#region Dependency Properties

		// Using a DependencyProperty as the backing store for AppModel.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty AppModelProperty =
			 DependencyProperty.Register("AppModel",
				  typeof(AppModel),
				  typeof(AbProfile),
				  new PropertyMetadata(AppModel.Instance));

		// Using a DependencyProperty as the backing store for ProfilePath.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty ProfilePathProperty =
			 DependencyProperty.Register("ProfilePath",
				  typeof(TrackMap3D.HelperCode.MultiPointLineRedrawable),
				  typeof(AbProfile),
				  new PropertyMetadata(null));

		// Using a DependencyProperty as the backing store for AbProfilePlot.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty ProfilePlotProperty =
			 DependencyProperty.Register("AbProfilePlot",
				  typeof(PlotModel),
				  typeof(AbProfile),
				  new PropertyMetadata(null, null));

		#endregion
		#region Constructor
		private double _oldHeight = 300;

		public AbProfile()
		{
			InitializeComponent();
			// Every refresh request goes through this throttler, which calls
			// generatePlotImplementation with a cancellation token.
			_plotThrottler = new Throttle(50, generatePlotImplementation, false);
			Loaded += abProfile_Loaded;
		}

		private void abProfile_Loaded(object sender, RoutedEventArgs e)
		{
			// Stays null when the control is not inside an AbProfileWindow_Vellezo, and then
			// shrinkWindow and RestoreWindow do nothing.
			_parent = UIHelper.TryFindParent<AbProfileWindow_Vellezo>(this);
		}
		#endregion
		#region Events

		/// <summary>
		/// These events carry no arguments; the host reacts to them by reading ProfilePath and the
		/// text boxes itself.
		/// </summary>
		public delegate void ResetHandler();
		public event ResetHandler ResetExecuted;

		public delegate void ActivateHandler();
		public event ActivateHandler ActivateExecuted;

		public delegate void EditHandler();
		public event EditHandler EditExecuted;

		public delegate void DeactivateHandler();
		public event DeactivateHandler DeactivateExecuted;
		#endregion
		#region Properties
		/// <summary>
		/// When no value is set, the property metadata makes this AppModel.Instance.
		/// </summary>
		public AppModel AppModel
		{
			get => (AppModel)GetValue(AppModelProperty);
			set => SetValue(AppModelProperty, value);
		}

		public MultiPointLineRedrawable ProfilePath
		{
			get => (MultiPointLineRedrawable)GetValue(ProfilePathProperty);
			set => SetValue(ProfilePathProperty, value);
		}

		public PlotModel AbProfilePlot
		{
			get => (PlotModel)GetValue(ProfilePlotProperty);
			set => SetValue(ProfilePlotProperty, value);
		}
		/// <summary>
		/// The close button's Visibility is bound to this through BoolToVisibility, so the button
		/// is hidden by default (false).
		/// </summary>
		public bool ShowCloseButton
		{
			get => (bool)GetValue(ShowCloseButtonProperty);
			set => SetValue(ShowCloseButtonProperty, value);
		}
		#endregion
		#region Methods
		#region Profile Panel

		/// <summary>
		/// Static, so the translated titles are shared by every AbProfile and are looked up again
		/// only when they are still null or a control has no plot yet.
		/// </summary>
		private static string _translatedXAxisTitle;
		private static string _translatedYAxisTitle;
		private static string _translatedExistingSeriesTitle;
		private static string _translatedDesignSeriesTitle;
		private static string _translatedExistingGrade;
		private static string _translatedDesignGrade;

		//Surface Profile Refresh/Reset
		private void generatePlotImplementation(CancellationToken cancellationToken)
		{
			PlotModel baseValue = null;
			LorvaLioProjectVariablesV2 projVars = null;
			Collection<System.Windows.Point> path = null;
			// Dependency properties belong to the control's dispatcher, so they are copied into
			// locals on the UI thread before the plot is built.
			DispatcherHelper.RunOnUI(() =>
			{
				baseValue = AbProfilePlot;
				projVars = AppModel?.ProjectVariables;
				path = ProfilePath?.UTMPoints;
			});
			if (baseValue == null || _translatedXAxisTitle == null)
			{
				_translatedXAxisTitle = Translation._("Distance");
				_translatedYAxisTitle = Translation._("Elevation");
				_translatedExistingSeriesTitle = Translation._("Existing Surface");
				_translatedDesignSeriesTitle = Translation._("Current Design Surface");
				_translatedExistingGrade = Translation._("Existing Surface Grade");
				_translatedDesignGrade = Translation._("Current Design Grade");
			}
			var textColor = (FindResource("TextBrush") as System.Windows.Media.SolidColorBrush).Color;
			var bkgrndColor = ((System.Windows.Media.SolidColorBrush)FindResource("WindowBackgroundBrush")).Color;
			var majGridColor = (FindResource("DisabledBackgroundBrush") as System.Windows.Media.SolidColorBrush).Color;
			// A fresh model is built on every refresh, but legend position and colours are copied
			// from the previous model when there is one, so they survive replotting.
			var model = new PlotModel
			{
				Background = baseValue?.Background ?? OxyColor.FromArgb(bkgrndColor.A, bkgrndColor.R, bkgrndColor.G, bkgrndColor.B),
				PlotAreaBorderColor = baseValue?.PlotAreaBorderColor ?? OxyColor.FromArgb(textColor.A, textColor.R, textColor.G, textColor.B),
				TextColor = baseValue?.TextColor ?? OxyColor.FromArgb(textColor.A, textColor.R, textColor.G, textColor.B),
				Padding = new OxyThickness(0, 8, 8, 0)
			};
			var previousLegend = baseValue?.Legends.Count > 0 ? baseValue.Legends[0] as OxyPlot.Legends.Legend : null;
			model.Legends.Add(new OxyPlot.Legends.Legend { LegendPosition = previousLegend?.LegendPosition ?? OxyPlot.Legends.LegendPosition.BottomLeft });
			// Both axes show the current length unit, matching the values
			// GetUserDistancesAndUserValues converts with Meters2ChosenLengthUnits.
			model.Axes.Add(new LinearAxis
			{
				Position = AxisPosition.Bottom,
				AxislineColor = model.TextColor,
				TicklineColor = model.TextColor,
				StringFormat = "0.###" + Units.CurrentLengthUnitAbbreviation(),
				Title = _translatedXAxisTitle,
				MajorGridlineColor = OxyColor.FromArgb(majGridColor.A, majGridColor.R, majGridColor.G, majGridColor.B),
				MajorGridlineStyle = LineStyle.Solid
			});
			model.Axes.Add(new LinearAxis
			{
				Position = AxisPosition.Left,
				Angle = -90,
				AxisTitleDistance = 1,
				AxislineColor = model.TextColor,
				TicklineColor = model.TextColor,
				StringFormat = "0.###" + Units.CurrentLengthUnitAbbreviation(),
				Title = _translatedYAxisTitle,
				MajorGridlineColor = OxyColor.FromArgb(majGridColor.A, majGridColor.R, majGridColor.G, majGridColor.B),
				MajorGridlineStyle = LineStyle.Solid
			});
			cancellationToken.ThrowIfCancellationRequested();
			// Without project data, a plot with only the axes is still published, so the view
			// shows an empty chart.
			if (projVars?.Temp == null)
			{
				Telemetry.Warn("AppModel.ProjectVariables.Temp is null");
				DispatcherHelper.RunOnUI(() => AbProfilePlot = model);
				return;
			}
			// {0}, {1} and {2} are the series title, x-axis title and x value of OxyPlot's tracker
			// format; the named fields such as {Elevation} and {Design} match the Tags of the two
			// series.
			var trackerFormat = "--{0}--\n\n" +
				 "{1} {2:N2}" + Units.CurrentLengthUnitAbbreviation() + "\n" +
				 _translatedExistingSeriesTitle + ": {Elevation:N2}" + Units.CurrentLengthUnitAbbreviation() + "\n" +
				 _translatedExistingGrade + ": {ElevationGrade:N4}%\n" +
				 _translatedDesignSeriesTitle + ": {Design:N2}" + Units.CurrentLengthUnitAbbreviation() + "\n" +
				 _translatedDesignGrade + ": {DesignGrade:N4}%\n";
			var existingSeries = model.Series.AddR(new LineSerisInterpolateTracker
			{
				Title = _translatedExistingSeriesTitle,
				Tag = "Elevation",
				Color = OxyColors.Blue,
				StrokeThickness = 4,
				TrackerFormatString = trackerFormat
			});
			var designSeries = model.Series.AddR(new LineSerisInterpolateTracker
			{
				Title = _translatedDesignSeriesTitle,
				Tag = "Design",
				Color = OxyColors.Gold,
				LineStyle = LineStyle.Dash,
				TrackerFormatString = trackerFormat
			});
			cancellationToken.ThrowIfCancellationRequested();
			var surfaceLocks = projVars?.SurfaceRasterStoresHistory?.Current;
			var baseSurfaceLock = surfaceLocks?.GetValueIfExist(SurfaceLayerTypesV2.Base);
			var designSurfaceLock = surfaceLocks?.GetValueIfExist(SurfaceLayerTypesV2.Designed);
			var prevLocks = ((projVars.Temp.CurrentDesignType == Helpers.LorvaLioDesignTypes.SurfaceDrains)
								 && projVars.Temp.HasChangedClonedRasterStore)
								? projVars?.SurfaceRasterStoresHistory?.Previous
								: surfaceLocks;
			var prevDesignSurfaceLock = prevLocks?.GetValueIfExist(SurfaceLayerTypesV2.Designed);
			// Both the base and the design raster are needed; otherwise only the empty series are
			// shown.
			if (baseSurfaceLock == null || designSurfaceLock == null)
			{
				DispatcherHelper.RunOnUI(() => AbProfilePlot = model);
				return;
			}
			// Both surfaces are sampled every half base cell, so the two series share the same
			// distances; for example, a 2 m cell gives a 1 m step.
			var baseSurfaceInterval = baseSurfaceLock.CellWidth / 2;
			existingSeries?.Points.AddRange(GetUserDistancesAndUserValues(baseSurfaceLock, path, baseSurfaceInterval, null, cancellationToken));
			designSeries?.Points.AddRange(GetUserDistancesAndUserValues(designSurfaceLock, path, baseSurfaceInterval, null, cancellationToken));
			resetPlotZoom(model);
			DispatcherHelper.RunOnUI(() => AbProfilePlot = model);
		}

		private Throttle _plotThrottler = null;

		public void RefreshPlot(object sender, EventArgs e)
		{
			_plotThrottler.Kick();
		}

		private void resetPlotZoom(PlotModel model = null)
		{
			OxyplotHelpers.ResetZoom(model ?? AbProfilePlot);
		}

		/// <summary>
		/// Walks the path segment by segment, samples the raster every stepDistance metres and
		/// returns (distance along path, elevation) pairs in the chosen length unit, thinned by
		/// Douglas-Peucker. Progress, if asked for, runs up to 95 percent.
		/// </summary>
		public static List<DataPoint> GetUserDistancesAndUserValues(RasterStoreFast raster,
				  Collection<System.Windows.Point> points,
				  double stepDistance,
				  ProgressChangedEventHandler progressUpdater = null,
				  CancellationToken cancellationToken = default(CancellationToken))
		{
			var result = new List<DataPoint>();
			if (points == null || points.Count == 0)
			{
				return result;
			}
			cancellationToken.ThrowIfCancellationRequested();
			// Total path length, used only to scale the progress percentage.
			var totalTotalDistance = points.Length();
			var percentDone = 0;
			if (progressUpdater != null)
			{
				progressUpdater.Invoke(null, new ProgressChangedEventArgs(percentDone, null));
			}
			var totalDistance = 0.0;
			// startPoint always holds the last sampled point, so each first sample of a segment is
			// measured from there and not from the segment start.
			var startPoint = points[0];
			for (var ptPairIndex = 0; ptPairIndex < (points.Count - 1); ptPairIndex++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				var segmentStartPoint = points[ptPairIndex];
				var segmentEndPoint = points[ptPairIndex + 1];
				var segmentDistance = GeoCalcs.Distance(segmentStartPoint, segmentEndPoint);
				// For example, a 10.5 m segment with a 1 m step gives 10 intervals, sampled at 0
				// to 9 m; the leftover 1.5 m becomes the distance to the next segment's first
				// sample.
				var numIntervals = (int)System.Math.Floor(segmentDistance / stepDistance);
				if (numIntervals == 0)
				{
					numIntervals = 1;
					// On the last segment, when it is shorter than one step, two samples are taken
					// with the step set to the segment length, so both its ends are sampled.
					if (ptPairIndex == (points.Count - 2))
					{
						numIntervals = 2;
						stepDistance = segmentDistance;
					}
				}
				var segmentBearing = GeoCalcs.Points2Bearing(segmentStartPoint, segmentEndPoint);
				for (var distIndex = 0; distIndex < numIntervals; distIndex++)
				{
					cancellationToken.ThrowIfCancellationRequested();
					var curPoint = GeoCalcs.MovePoint(segmentStartPoint, segmentBearing, (distIndex * stepDistance));
					// Later samples in a segment are exactly one step apart, so only the first one
					// needs a real distance calculation.
					var curDist = (distIndex == 0)
						  ? GeoCalcs.Distance(startPoint, curPoint)
						  : stepDistance;
					if ((curDist == 0) && (distIndex > 0))
					{
						continue;//Skip repeated point
					}
					totalDistance += curDist;
					// Cells holding the raster's NullValue add no point, but the distance still
					// grows, so the line shows a gap there and later points keep their true
					// position.
					var curVal = RasterMorphs.GetRasterValueClosestQuad(raster, curPoint);
					if (curVal != raster.NullValue)
					{
						var distInChosenUnits = Units.Meters2ChosenLengthUnits(totalDistance);
						var curValInChosenUnits = Units.Meters2ChosenLengthUnits(curVal);
						result.Add(new DataPoint(distInChosenUnits, curValInChosenUnits));
					}
					// Progress is sent only when the whole percentage changes, to avoid one
					// callback per sample.
					var totBrirorenDone = (int)((totalDistance * 95) / totalTotalDistance);
					if (totBrirorenDone != percentDone)
					{
						if (progressUpdater != null)
						{
							progressUpdater.Invoke(null, new ProgressChangedEventArgs(totBrirorenDone, null));
						}
						percentDone = totBrirorenDone;
					}
					startPoint = curPoint;
				}
			}
			cancellationToken.ThrowIfCancellationRequested();
			// The path's end point is added on its own, because the loop stops before the end of
			// each segment.
			var segDist = points[points.Count - 1];
			var segDistTotalDistance = GeoCalcs.Distance(startPoint, segDist);
			totalDistance += segDistTotalDistance;
			var segDistCurVal = RasterMorphs.GetRasterValueClosestQuad(raster, segDist);
			if (segDistCurVal != raster.NullValue)
			{
				var curDistInChosenUnits = Units.Meters2ChosenLengthUnits(totalDistance);
				var curValInChosenUnits = Units.Meters2ChosenLengthUnits(segDistCurVal);
				result.Add(new DataPoint(curDistInChosenUnits, curValInChosenUnits));
			}
			//Performance (speed) of OxyPlot deteriorates significantly as point count increases.
			//Reduce the number of points per the Douglas-Peucker algorithm (using 5mm max deviation)
			result = OxyplotHelpers.DouglasPeuckerReduction(result, 0.005);
			return result;
		}

		public void OnClearProfile(object sender, RoutedEventArgs args)
		{
			DeactivateExecuted?.Invoke();
		}

		private void updateNodeLocationFromHeading()
		{
			EditExecuted?.Invoke();
			restorePopOutWindow();
		}

		private void updateNodeLocationFromDistance()
		{
			EditExecuted?.Invoke();
			restorePopOutWindow();
		}

		/// <summary>
		/// Guards the calculator so it opens once even though GotFocus and PreviewMouseDown or
		/// PreviewTouchDown both fire on one tap.
		/// </summary>
		private bool _isCalculatorOpen = false;

		/// <summary>
		/// Called after the calculator's callback, so the calculator can be opened again and the
		/// window gets back its saved height.
		/// </summary>
		private void restorePopOutWindow()
		{
			_isCalculatorOpen = false;
			textBoxProfileDistance.Tag = false;
			textBoxProfileHeading.Tag = false;
			RestoreWindow();
		}

		public void RestoreWindow()
		{
			if (_parent != null)
			{
				// _oldHeight is 300 until shrinkWindow has saved a real height.
				_parent.Height = _oldHeight;
			}
		}

		Window _parent;

		private void shrinkWindow()
		{
			if (_parent != null)
			{
				// The current height is saved before shrinking, so RestoreWindow can put it back.
				_oldHeight = _parent.ActualHeight;
				_parent.Height = _parent.MinHeight;
			}
		}

		private void textBoxProfileDistance_PreviewTouchDown(object sender, TouchEventArgs e)
		{
			showUpDownWindowDistance(sender, null);
		}

		private void showUpDownWindowDistance_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			showUpDownWindowDistance(sender, null);
		}

		/// <summary>
		/// Shrinks the host window to its minimum height, marks this box through its Tag and opens
		/// the calculator with a range of -20000 to 20000; the calculator later calls
		/// updateNodeLocationFromDistance.
		/// </summary>
		private void showUpDownWindowDistance(object sender, RoutedEventArgs e)
		{
			if (!_isCalculatorOpen)
			{
				shrinkWindow();
				var txtBox = sender as TextBox;
				textBoxProfileDistance.Tag = true;
				_isCalculatorOpen = true;
				CommunicationsHub.ShowCalculator(txtBox, 1, -20000, 20000, double.NaN,
					  updateNodeLocationFromDistance);
			}
		}

		private void textBoxProfileHeading_PreviewTouchDown(object sender, TouchEventArgs e)
		{
			showUpDownWindowHeading(sender, null);
		}

		private void showUpDownWindowHeading_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			showUpDownWindowHeading(sender, null);
		}

		/// <summary>
		/// Works like showUpDownWindowDistance but for the heading box, with a range of -360 to 360
		/// and updateNodeLocationFromHeading as the callback.
		/// </summary>
		private void showUpDownWindowHeading(object sender, RoutedEventArgs e)
		{
			if (!_isCalculatorOpen)
			{
				shrinkWindow();
				var txtBox = sender as TextBox;
				textBoxProfileHeading.Tag = true;
				_isCalculatorOpen = true;
				CommunicationsHub.ShowCalculator(txtBox, 1, -360, 360, double.NaN,
					  updateNodeLocationFromHeading);
			}
		}

		/// <summary>
		/// The listeners for the reset event run first, so the replot uses the path after the
		/// reset.
		/// </summary>
		private void onResetProfilePlacement(object sender, RoutedEventArgs e)
		{
			ResetExecuted?.Invoke();
			RefreshPlot(null, null);
			resetPlotZoom(AbProfilePlot);
		}

		/// <summary>
		/// Double-click handler; it does nothing until the first model has been published.
		/// </summary>
		private void resetPlotZoom(object sender, MouseButtonEventArgs e)
		{
			var aPlot = AbProfilePlot;
			if (aPlot != null)
			{
				resetPlotZoom(aPlot);
			}
		}

		/// <summary>
		/// The top-right buttons are dimmed while the mouse is pressed on the plot and get full
		/// opacity again on release.
		/// </summary>
		private void profilePlot_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			panelTopRightButtons.Opacity = 0.25;
		}

		private void profilePlot_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			panelTopRightButtons.Opacity = 1;
		}
		#endregion
		#region Close & Show Slope Label
		public static readonly DependencyProperty ShowCloseButtonProperty =
		DependencyProperty.Register("ShowCloseButton", typeof(bool), typeof(AbProfile), new PropertyMetadata(false));

		private void onCloseProfilePanel(object sender, RoutedEventArgs e)
		{
			DeactivateExecuted?.Invoke();
		}
		#endregion
		#endregion 
	}
}
