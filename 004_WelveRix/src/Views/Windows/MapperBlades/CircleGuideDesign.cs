/*
 * Lets the user place one circular guide on the surface map, size it and drop a labelled marker at
 * its centre. Edits to Center or Radius and drags of the map arrow report back through
 * UpdateAngleIndicatorCallback or ArrowUpdated. Paths that refresh the map rebuild a one-guide
 * list with GenerateCircleGuidesModel, store it in the project's temp state and ask the
 * communications hub to redraw. CircleGuide snapshots a centre and radius and exports them as a
 * closed black path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using WelveRix.Models;
using MapLib;
using Shapes;

namespace WelveRix.Views.Windows.MapperBlades
{
	public class CircleGuide : IExportToLinework
	{
		public Point Center { get; set; }
		public double Radius { get; set; }

		public IEnumerable<LineworkPath> ExportAsLinework()
		{
			// The first argument is 100 / Radius: a radius of 50 passes 2, and a radius of 200
			// passes 0.5.
			var circlePoints = ShapeCircle.GetCirclePoints(100 / Radius, Center, Radius).ToList();
			// Appending the first point closes the ring; Point equality compares X and Y by value.
			if (circlePoints.Last() != circlePoints.First())
			{
				circlePoints.Add(circlePoints.First());
			}

			yield return new LineworkPath(circlePoints, "Circle Guide") { LineColor = Colors.Black };
		}

		/// <summary>
		/// A null argument makes both comparisons false, so the result is false.
		/// </summary>
		public bool Equal(CircleGuide c) => Center == c?.Center && Radius == c?.Radius;
	}

	public partial class CircleGuideDesign : NotifyableUserControl
	{
		public static readonly DependencyProperty AppModelProperty = DependencyProperty.Register("AppModel", typeof(AppModel), typeof(CircleGuideDesign), new PropertyMetadata(AppModel.Instance));

		public AppModel AppModel
		{
			get { return (AppModel)GetValue(AppModelProperty); }
			set { SetValue(AppModelProperty, value); }
		}

		public static readonly DependencyProperty CenterProperty = DependencyProperty.Register("Center", typeof(Point), typeof(CircleGuideDesign),
			new PropertyMetadata((s, e) => { ((CircleGuideDesign)s).UpdateAngleIndicator(); }));

		public Point Center
		{
			get { return (Point)GetValue(CenterProperty); }
			set { SetValue(CenterProperty, value); }
		}

		public static readonly DependencyProperty RadiusProperty = DependencyProperty.Register("Radius", typeof(double), typeof(CircleGuideDesign),
			new PropertyMetadata((s, e) => { ((CircleGuideDesign)s).UpdateAngleIndicator(); }));

		public double Radius
		{
			get { return (double)GetValue(RadiusProperty); }
			set { SetValue(RadiusProperty, value); }
		}

		public static readonly DependencyProperty AreaTotalProperty = DependencyProperty.Register("AreaTotal", typeof(double), typeof(CircleGuideDesign));

		public double AreaTotal
		{
			get { return (double)GetValue(AreaTotalProperty); }
			set { SetValue(AreaTotalProperty, value); }
		}

		public static readonly DependencyProperty AreaActualProperty = DependencyProperty.Register("AreaActual", typeof(double), typeof(CircleGuideDesign));

		public double AreaActual
		{
			get { return (double)GetValue(AreaActualProperty); }
			set { SetValue(AreaActualProperty, value); }
		}

		/// <summary>
		/// Arrow angle in degrees, changed only by ArrowUpdated; later Center or Radius changes
		/// re-send it through the callback.
		/// </summary>
		private double _angle;
		/// <summary>
		/// Must be set by the host before the panel is shown or Center or Radius change, since
		/// every path invokes it without a null check.
		/// </summary>
		public Action<double, bool, Point?, double?> UpdateAngleIndicatorCallback;
		/// <summary>
		/// Set while ArrowUpdated writes Radius and the coordinate input, whose change handlers can
		/// lead back into it; a nested call returns at once.
		/// </summary>
		private bool _isUpdatingCircle;

		public CircleGuideDesign()
		{
			InitializeComponent();
			IsVisibleChanged += (s, e) =>
			{
				if ((bool?)e.NewValue == true)
				{
					if (AppModel.ProjectVariables.Temp.AppliedCircleGuides?.Any() ?? false)
					{
						// Radius is set before Center, and each set re-sends the stored angle
						// before the final call with angle 0 and the flag true.
						Radius = AppModel.ProjectVariables.Temp.AppliedCircleGuides.First().Radius;
						Center = AppModel.ProjectVariables.Temp.AppliedCircleGuides.First().Center;
						UpdateAngleIndicatorCallback(0, true, Center, Radius);
					}
					else
					{
						var waterDetphRaster = AppModel.ProjectVariables.SurfaceRasterStoresHistory.Current.First().Value;
						// With no applied guide, proposes the centre of the first current raster's
						// envelope and a third of its shorter side as radius: a 300 by 120
						// envelope gives a radius of 40.
						UpdateAngleIndicatorCallback(0, false, waterDetphRaster.Envelope.GetCenter(), Math.Min(waterDetphRaster.Envelope.Width, waterDetphRaster.Envelope.Height) / 3);
					}

					AppModel.ProjectVariables.Temp.StampCircleGuides = GenerateCircleGuidesModel();
					Singleton.CommunicationsHub.RequestDrawCircleGuides();
				}
			};
		}

		private void showUpDownWindowWith0Decimals(object sender, RoutedEventArgs e)
		{
			Singleton.CommunicationsHub.ShowCalculator(sender as System.Windows.Controls.TextBox, 1);
		}

		private void showUpDownWindowWith2Decimals(object sender, RoutedEventArgs e)
		{
			Singleton.CommunicationsHub.ShowCalculator(sender as System.Windows.Controls.TextBox, 0.01);
		}

		private void applyCircleGuides(object sender, RoutedEventArgs? e)
		{
			// Separate calls give the applied and stamp lists separate instances.
			AppModel.ProjectVariables.Temp.AppliedCircleGuides = GenerateCircleGuidesModel();
			AppModel.ProjectVariables.Temp.StampCircleGuides = GenerateCircleGuidesModel();
			AppModel.ProjectVariables.Temp.SkipDrawingCircleGuides = false;
			Singleton.CommunicationsHub.RequestDrawCircleGuides();
		}

		private void clearCircleGuides(object sender, RoutedEventArgs? e)
		{
			AppModel.ProjectVariables.Temp.StampCircleGuides = null;
			AppModel.ProjectVariables.Temp.AppliedCircleGuides = null;
			var waterDetphRaster = AppModel.ProjectVariables.SurfaceRasterStoresHistory.Current.First().Value;
			// Resets the indicator the same way the show path does; no redraw is requested here.
			UpdateAngleIndicatorCallback(0, false, waterDetphRaster.Envelope.GetCenter(), Math.Min(waterDetphRaster.Envelope.Width, waterDetphRaster.Envelope.Height) / 3);
		}

		private void dropMarker(object sender, RoutedEventArgs e)
		{
			AppModel.ProjectVariables.PointLabels ??= new();
			var depthRaster = AppModel.ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Depth];
			// The marker's height is the depth raster's value at Center, read with edge
			// extrapolation.
			AppModel.ProjectVariables.PointLabels.Add(new()
			{
				Label = "Circle Center",
				Position = new XYZPoint(Center, depthRaster.GetRasterValueWithEdgeExtrapolation(Center))
			});

			Singleton.CommunicationsHub.FireOnPointLabelsChangedEvent(this);
		}

		private void resetPoint(object sender, RoutedEventArgs e)
		{
			var waterDetphRaster = AppModel.ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Depth];
			// Recentres on the depth raster's envelope but keeps the current radius.
			UpdateAngleIndicatorCallback(0, false, waterDetphRaster.Envelope.GetCenter(), Radius);
		}


		public void UpdateAngleIndicator()
		{
			UpdateAngleIndicatorCallback(_angle, false, Center, Radius);
		}

		internal void ArrowUpdated(Point pointA, Point pointB)
		{
			if (_isUpdatingCircle) return;
			_isUpdatingCircle = true;

			// pointA is the centre and pointB the tip: from (0,0) to (30,40) the radius becomes 50
			// and AreaTotal about 7853.98.
			var direction = pointB - pointA;
			_angle = direction.ToDegrees();
			Radius = direction.Length;

			// SetCurrentValue keeps any binding on the input's UtmPoint property.
			coordInput.SetCurrentValue(Controls.CoordInput.UtmPointProperty, pointA);
			_isUpdatingCircle = false;
			AppModel.ProjectVariables.Temp.StampCircleGuides = GenerateCircleGuidesModel();
			Singleton.CommunicationsHub.RequestDrawCircleGuides();
			AreaTotal = Math.PI * Radius * Radius;
		}

		/// <summary>
		/// Point and double are value types, so each list captures the values at the time of the
		/// call.
		/// </summary>
		private List<CircleGuide> GenerateCircleGuidesModel() => new()
		{
			new CircleGuide()
			{
				Center = Center,
				Radius = Radius
			}
		};
	}
}
