/*
 * Edits an elevation label grid's cell size, angle, value mode and decimal places, and previews,
 * saves or deletes it in the project variables. Every setting change goes through one handler that
 * refreshes the map indicator via UpdateAngleIndicatorCallback, unless onShown has switched
 * updates off while loading saved values. Cell size is coerced first: sizes whose rough estimate
 * passes MAX_ROUGH_POINT_COUNT are raised with an alert, and grids over a thousand actual points
 * ask for confirmation. Arrow drags set the angle and regenerate the preview.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using WelveRix.Models;
using MapLib;
using static NGettext.Wpf.Translation;

namespace WelveRix.Views.Windows.MapperBlades
{
	public partial class ElevationGridDesign : NotifyableUserControl
	{
		public static readonly DependencyProperty AppModelProperty = DependencyProperty.Register("AppModel", typeof(AppModel), typeof(ElevationGridDesign), new PropertyMetadata(AppModel.Instance));

		public AppModel AppModel
		{
			get { return (AppModel)GetValue(AppModelProperty); }
			set { SetValue(AppModelProperty, value); }
		}

		public static readonly DependencyProperty ElevationsValueModeProperty = DependencyProperty.Register(
			nameof(ElevationsValueMode), typeof(ElevationsGridValueMode), typeof(ElevationGridDesign), new PropertyMetadata(ElevationsGridValueMode.Elevation, angleOrCellSizeUpdated));

		public ElevationsGridValueMode ElevationsValueMode
		{
			get { return (ElevationsGridValueMode)GetValue(ElevationsValueModeProperty); }
			set { SetValue(ElevationsValueModeProperty, value); }
		}

		public static readonly DependencyProperty AngleProperty = DependencyProperty.Register(
			nameof(Angle), typeof(double), typeof(ElevationGridDesign), new PropertyMetadata(angleOrCellSizeUpdated));

		/// <summary>
		/// Shared by mode, angle, cell size and decimal places; it sends the current Angle and
		/// CellSize with no point and does not regenerate the grid points.
		/// </summary>
		private static void angleOrCellSizeUpdated(DependencyObject s, DependencyPropertyChangedEventArgs e)
		{
			var gridModel = (ElevationGridDesign)s;
			if (gridModel._doGridUpdates)
			{
				gridModel.UpdateAngleIndicatorCallback(gridModel.Angle, false, null, gridModel.CellSize);
			}
		}

		public double Angle
		{
			get { return (double)GetValue(AngleProperty); }
			set { SetValue(AngleProperty, value); }
		}

		/// <summary>
		/// Defaults to 50, and every set passes through cellSizeCoerce; when coercion returns the
		/// old value the change handler does not run, since WPF raises a change only when the
		/// effective value differs.
		/// </summary>
		public static readonly DependencyProperty CellSizeProperty = DependencyProperty.Register(
			nameof(CellSize), typeof(double), typeof(ElevationGridDesign),
			new PropertyMetadata(50.0, angleOrCellSizeUpdated, (d, e) => ((ElevationGridDesign)d).cellSizeCoerce(e)));

		public double CellSize
		{
			get { return (double)GetValue(CellSizeProperty); }
			set { SetValue(CellSizeProperty, value); }
		}

		/// <summary>
		/// Ceiling for the rough estimate; actual generation is capped at twice this, 200000 points
		/// by default.
		/// </summary>
		public uint MAX_ROUGH_POINT_COUNT = 100000;
		/// <summary>
		/// The size the user was last warned about; it starts as NaN, which equals no size, so an
		/// unwarned size always compares unequal.
		/// </summary>
		double _hasWarnedFor = double.NaN;

		private object cellSizeCoerce(object baseValue)
		{
			double currentValue = CellSize;
			double newSize = (double)baseValue;

			RasterStoreFast surfaceRasterStore = AppModel.ProjectVariables.CurrentRaster(SurfaceLayerTypesV2.Depth);

			// check for too many points
			if (ElevationGridModel.RoughlyEstimatePointCount(surfaceRasterStore, newSize) > MAX_ROUGH_POINT_COUNT)
			{
				if (_hasWarnedFor != newSize)
				{
					MessageBoxHelper.Show(_("This grid size produces too many points. Please increase it to try again."),
						_("Alert: Grid size too small"), MessageBoxButton.OK, icon: MessageBoxImage.Warning, defaultResult: MessageBoxResult.None);
				}

				// limit the points to the max setting
				newSize = ElevationGridModel.GetMinRoughCellSize(surfaceRasterStore, MAX_ROUGH_POINT_COUNT);
			}

			// check for too many points... ACTUAL CHECK!
			var gridPts = ElevationGridModel.GetElevationGridPoints(surfaceRasterStore, newSize, Angle, 2 * MAX_ROUGH_POINT_COUNT);
			// Guards against a null point list before its Count is read.
			ExceptionHelper.ThrowIfArgNull(gridPts, "GetElevationGridPoints returned null");

			// check for too many points
			uint warningMaxPoints = 1000;
			// The real count is built with the current Angle and capped at 200000; above 1000
			// points the user must confirm, with a suggested size aimed at 950 points.
			if (gridPts.Count > warningMaxPoints && _hasWarnedFor != newSize)
			{
				// suggest a size that stays below the warning limit
				var newerSize = ElevationGridModel.GetMinRoughCellSize(surfaceRasterStore, (uint)(.95 * warningMaxPoints));

				// show are you sure message (we still allow the operation)
				if (MessageBoxHelper.Show(
					    $"{_("The grid size of {0} creates a LOT of points which may slow things down.", newSize.FormatAsChosenLengthUnits("N2"))} {_("(we recommend about {0})", newerSize.FormatAsChosenLengthUnits("N1"))}{_("Proceed?")}",
					    _("Warning: Might cause issues"), MessageBoxButton.YesNo, icon: MessageBoxImage.Warning, defaultResult: MessageBoxResult.None) != MessageBoxResult.Yes)
				{
					// Declining reverts to the current value, which is then recorded in
					// _hasWarnedFor, so entering the declined size again prompts again.
					newSize = currentValue;
				}

				_hasWarnedFor = newSize;
			}

			return newSize;
		}

		public static readonly DependencyProperty DisplayDecimalPlacesProperty = DependencyProperty.Register(
			nameof(DisplayDecimalPlaces), typeof(ushort), typeof(ElevationGridDesign), new PropertyMetadata((ushort)0, angleOrCellSizeUpdated));

		public ushort DisplayDecimalPlaces
		{
			get { return (ushort)GetValue(DisplayDecimalPlacesProperty); }
			set { SetValue(DisplayDecimalPlacesProperty, value); }
		}

		/// <summary>
		/// Must be set before the panel is shown or any setting changes, as it is invoked without a
		/// null check.
		/// </summary>
		public Action<double, bool, Point?, double?> UpdateAngleIndicatorCallback;
		/// <summary>
		/// While false, the shared handler does nothing, so onShown can load several values with
		/// one indicator update.
		/// </summary>
		bool _doGridUpdates = true;
		/// <summary>
		/// Guards ArrowUpdated while it writes Angle, whose change handler calls back into the
		/// host.
		/// </summary>
		private bool _isUpdating;

		public ElevationGridDesign()
		{
			InitializeComponent();
			DataContext = this;
			IsVisibleChanged += (s, e) =>
			{
				if ((bool?)e.NewValue == true)
				{
					onShown();
				}
			};
		}

		private void onShown()
		{
			try
			{
				_doGridUpdates = false; // suppress
				var elevationGridModel = AppModel.ProjectVariables.ElevationGridModel;
				// The current model is recorded as previous before anything changes, even when it
				// is null.
				AppModel.ProjectVariables.Temp.ElevationGridModelPrevious = AppModel.ProjectVariables.ElevationGridModel;
				if (elevationGridModel == null)
				{
					elevationGridModel = new ElevationGridModel();
					// A model read from cache only fills the controls here and is not stored in
					// the project.
					CacheUtil.PopulateFromCache(elevationGridModel);
				}

				// Marking the saved size as warned before setting CellSize stops coercion from
				// prompting for it again, though the rough limit can still raise it.
				_hasWarnedFor = elevationGridModel.CellSize;
				DisplayDecimalPlaces = elevationGridModel.DecimalPlaces;
				CellSize = elevationGridModel.CellSize;
				ElevationsValueMode = elevationGridModel.ElevationsValueMode;
				// Updates are back on before Angle so a changed angle refreshes the indicator; the
				// explicit call below covers an unchanged angle, which raises no change.
				_doGridUpdates = true;
				Angle = elevationGridModel.AngleDegrees;
				UpdateAngleIndicatorCallback(Angle, false, null, CellSize);
			}
			finally
			{
				_doGridUpdates = true; // always back on when done!
			}
		}

		private void saveElevationGrid(object sender, RoutedEventArgs e)
		{
			ElevationGridModel elevationGridModel = showPreviewElevationGrid(); // set grid again (this keeps arrow the same)
			if (elevationGridModel == null) return;

			// The preview has already stored the model; saving also clears the previous-model
			// snapshot and caches the settings.
			AppModel.ProjectVariables.Temp.ElevationGridModelPrevious = null;
			AppModel.ProjectVariables.ElevationGridModel = elevationGridModel;
			CacheUtil.SaveCachableValues(AppModel.ProjectVariables.ElevationGridModel);
		}

		private ElevationGridModel? showPreviewElevationGrid()
		{
			var gridPts = ElevationGridModel.GetElevationGridPoints(AppModel.ProjectVariables.CurrentRaster(SurfaceLayerTypesV2.Depth), CellSize, Angle, 2 * MAX_ROUGH_POINT_COUNT);
			ExceptionHelper.ThrowIfArgNull(gridPts, "GetElevationGridPoints returned null");

			AppModel.ProjectVariables.Temp.SkipDrawingElevationGrids = false; // show it!
			ElevationGridModel model = new()
			{
				DecimalPlaces = DisplayDecimalPlaces,
				CellSize = CellSize,
				AngleDegrees = Angle,
				ElevationsValueMode = ElevationsValueMode,
				PointsNonSerialised = gridPts
			};

			// Previewing alone replaces the project's grid model, so an unsaved preview stays in
			// ProjectVariables.
			AppModel.ProjectVariables.ElevationGridModel = model;
			Singleton.CommunicationsHub.RequestElevationGridRedraw(this, model?.ToElevationGridRedrawArgs());

			return model;
		}

		private void deleteElevationGrid(object sender, RoutedEventArgs e)
		{
			AppModel.ProjectVariables.ElevationGridModel = null;
			Singleton.CommunicationsHub.RequestElevationGridRedraw(this, AppModel.ProjectVariables.ElevationGridModel?.ToElevationGridRedrawArgs());
		}

		private void showUpDownWindowWith0Decimals(object sender, RoutedEventArgs e)
		{
			Singleton.CommunicationsHub.ShowCalculator(sender as TextBox, 1);
		}

		private void showUpDownWindowWith2Decimals(object sender, RoutedEventArgs e)
		{
			Singleton.CommunicationsHub.ShowCalculator(sender as TextBox, 0.01);
		}

		internal void ArrowUpdated(Point pointA, Point pointB)
		{
			if (_isUpdating) return;
			_isUpdating = true;

			var direction = pointB - pointA;
			// The direction from pointA to pointB gives the angle, passed through
			// NormalizeAngle0To360; the guard is released before the preview regenerates points at
			// that angle.
			Angle = AngleCalcs.NormalizeAngle0To360(direction.ToDegrees());

			_isUpdating = false;
			showPreviewElevationGrid();
		}
	}
}
