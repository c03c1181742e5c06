/*
 * Turns a DXF drawing into import results: raster surfaces from 3D faces and polyface meshes,
 * point and line layers from points, polylines, lines, arcs, circles and ellipses, and markers
 * from text. ImportInternal loads the file, averages the X and Y of the entity vertices to let
 * UtmManager pick a UTM zone, and then reprojects each entity from the selected source projection
 * into that zone. Surfaces are rasterized by scan-filling each face at PixelSize and taking Z from
 * the plane through its vertices. Projection and PixelSize must be set before importing. Both
 * raise PropertyChanged when they change.
 */
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using CommonLib;
using CommonLib.HelperCode;
using DotSpatial.Projections;
using ImportExportLib.DotSpatial;
using ImportExportLib.ReprojectionHelpers;
using MapLib;
using netDxf;
using netDxf.Entities;
using Newtonsoft.Json;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using NGettext.Wpf;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using Point = System.Windows.Point;

namespace ImportExportLib
{
	public partial class DXF_Import : ImportBase, INotifyPropertyChanged, IImportSingleFile, IImportWithReprojection, IImportNeedsUserInput, IImportWithPixelSize
	{
		/// <summary>
		/// Starts from the object returned by ImportFactory.GetProjectionSingleton rather than from
		/// a fresh selection.
		/// </summary>
		private SelectProjectionData _projection = ImportFactory.GetProjectionSingleton();

		public static string DefaultExtension = ".dxf";
		/// <summary>
		/// Elevation cut-off: a DXF point whose reprojected Z is at or above this value is left out
		/// of the points layer.
		/// </summary>
		public const double NULL_VALUE = 1E38;

		public DXF_Import()
			: base(() => Translation._("DXF"), "DXF", true, true, true, true)
		{ }

		public static string DefaultFileDialogFilter => "DXF files (" + DefaultExtension + ")|*" + DefaultExtension;
		public string Extension => DefaultExtension;
		public string FileDialogFilter => DefaultFileDialogFilter;

		public override string Description =>
			Translation._("DXF (Drawing Interchange Format, or Drawing Exchange Format) is a CAD data file format developed by Autodesk for enabling data interoperability between AutoCAD and other programs.");

		public SelectProjectionData Projection
		{
			get => _projection;
			set
			{
				// Raises PropertyChanged only on a real change, so setting the same selection
				// again does not notify bindings.
				if (Equals(_projection, value)) return;
				_projection = value;
				OnPropertyChanged();
			}
		}

		public bool SupportsUnitsReprojection => true;
		double _pixelSize;

		public double PixelSize
		{
			get => _pixelSize;
			set
			{
				// Exact double comparison: any different value, however small the difference,
				// raises PropertyChanged.
				if (_pixelSize == value) return;
				_pixelSize = value;
				OnPropertyChanged();
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		internal override Task<ImportResults> ImportInternal(string path, Tracker tracker = null, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default(CancellationToken))
		{
			// Rejects the import before the file is read. The default of 0 fails this check, so a
			// caller must set a size first: 0.1 is rejected and 0.125 is accepted.
			if (PixelSize < 0.125)
				return Task.FromResult(ImportResults.Error(Translation._("Please specify the pixel size.")));

			progressChanged?.Report(this, 0, "Reading DXF");

			DxfDocument dxfDoc = DxfDocument.Load(path);

			progressChanged?.Report(this, 0, "Processing DXF");

			if (dxfDoc == null)
			{
				tracker.Success = false;
				return Task.FromResult(ImportResults.Error(path));
			}

			var pointLayers = new List<ImportPointsLayer>();
			var rasters = new List<ImportRasterLayer>();
			var markers = new List<ImportMarkerLayer>();

			// Source projection for every coordinate in the file, taken from the user's selection
			// together with the current UTM zone.
			var existingProjection = Projection.GetSelectedProjectionInfo(UtmManager.UTMZone, UtmManager.UTMNS,
				SupportsUnitsReprojection);

			// Lazy query that is enumerated several times (by Any and by each Average). Circles
			// are not part of it, so they do not affect the centroid.
			var vertices =
				dxfDoc.Points.Select(p => p.Position)
					.Concat(dxfDoc.Faces3d.Select(f => f.FirstVertex))
					.Concat(dxfDoc.PolyfaceMeshes.SelectMany(f => f.Vertexes).Select(v => v.Position))
					.Concat(dxfDoc.Polylines.SelectMany(f => f.Vertexes).Select(f => f.Position))
					.Concat(dxfDoc.Lines.SelectMany(f => new[] { f.StartPoint, f.EndPoint }))
					.Concat(dxfDoc.Arcs.Select(f => f.Center))
					.Concat(dxfDoc.Ellipses.Select(f => f.Center))
					.Concat(dxfDoc.Points.Select(f => f.Position))
					.Concat(dxfDoc.Texts.Select(f => f.Position));
			// Lightweight polyline positions are 2D vectors, so they are kept in their own
			// sequence and joined to the others only through their X and Y values.
			var lwVertices = dxfDoc.LwPolylines.SelectMany(f => f.Vertexes).Select(v => v.Position);

			if (!vertices.Any() && !lwVertices.Any())
			{
				tracker.Success = false;
				return Task.FromResult(ImportResults.Error(Translation._("Unable to find any data to import from the file")));
			}

			// Unweighted mean over all collected vertices. For example, vertices (0,0) and (10,20)
			// give a centre of (5,10), which is then used to choose the UTM zone.
			var mi_x = vertices.Select(v => v.X).Concat(lwVertices.Select(v => v.X)).Average();
			var mi_y = vertices.Select(v => v.Y).Concat(lwVertices.Select(v => v.Y)).Average();

			// A false result means the drawing's centre cannot be placed in the current zone, so
			// nothing is imported.
			if (!UtmManager.SetUTMZoneIfRequired(new Point(mi_x, mi_y), existingProjection))
			{
				tracker.Success = false;
				return Task.FromResult(ImportResults.Error(
					Translation._("Can't import the file, it's too far away from current data.")));
			}

			// Target projection for all later reprojection, built from the zone that the previous
			// call may have just set.
			var pEnd = ProjectionHelpers.GetProjection(UtmManager.UTMZone, UtmManager.UTMNS);

			// Face rasters are built per layer name. A null polyface result is removed by the
			// filter further down.
			rasters.AddAll(readDXD3dFaces(dxfDoc.Faces3d, existingProjection, UtmManager, PixelSize));
			rasters.Add(readDXDPolyFaces(dxfDoc.PolyfaceMeshes, existingProjection, UtmManager, PixelSize));

			if (dxfDoc.Points.Any())
			{
				var points = new List<XYZPoint>();
				foreach (var point in dxfDoc.Points)
				{
					var dPoint = DotSpatialHelpers.Reproject(new XYZPoint(point.Position.X, point.Position.Y, point.Position.Z),
						existingProjection, pEnd);
					// Only points below the cut-off are kept, so the points layer can end up empty
					// and then be removed by the filter.
					if (dPoint.Z < NULL_VALUE)
						points.Add(dPoint);
				}

				pointLayers.Add(new ImportPointsLayer
				{
					Name = dxfDoc.Name + " " + Translation._("Points"),
					Points = new List<IList<XYZPoint>> { points },
					LineType = ImportPointsType.ElevationSurvey
				});
			}

			// A polyline is kept only when at least one vertex differs in X from its first vertex,
			// so single-vertex and purely vertical polylines are skipped.
			foreach (var hatch in dxfDoc.LwPolylines)
			{
				//This is done to ignore hatches that appear as lines with no end to them.
				if (!hatch.Vertexes.Any(v => !v.Position.X.Equals(hatch.Vertexes[0].Position.X))) continue;

				// Bulges are expanded into real vertices in place, before reprojection, so the arc
				// segments are reprojected with the rest of the outline.
				if (hatch.Vertexes.Any(v => v.Bulge != 0))
					convertBulgesToVertexes(hatch);

				var layer = pointLayers.AddR(dxfToImportLayer(hatch));
				// Lightweight polyline vertices have no Z, so elevation is set to 0.
				layer.Points = new List<IList<XYZPoint>> { hatch.Vertexes.Select(v => DotSpatialHelpers.Reproject(new XYZPoint(v.Position.X, v.Position.Y, 0), existingProjection, pEnd)).ToList() };
				if (hatch.IsClosed)
				{
					foreach (var point in layer.Points)
					{
						PolygonUtils.ClosePolygon(point);
					}
				}
			}

			// Regular polylines keep each vertex's Z through reprojection, unlike the lightweight
			// ones above.
			foreach (var poly in dxfDoc.Polylines)
			{
				var layer = pointLayers.AddR(dxfToImportLayer(poly));
				layer.Points = new List<IList<XYZPoint>> { poly.Vertexes.Select(v => DotSpatialHelpers.Reproject(new XYZPoint(v.Position.X, v.Position.Y, v.Position.Z),
						existingProjection, pEnd)).ToList() };

				if (poly.IsClosed)
				{
					foreach (var point in layer.Points)
					{
						PolygonUtils.ClosePolygon(point);
					}
				}
			}

			foreach (var line in dxfDoc.Lines)
			{
				var layer = pointLayers.AddR(dxfToImportLayer(line));
				layer.Points = new List<IList<XYZPoint>>
				{
					new[] {line.StartPoint, line.EndPoint}.Select(v => DotSpatialHelpers.Reproject(new XYZPoint(v.X, v.Y, v.Z),
						existingProjection, pEnd)).ToList()
				};
			}

			// Arcs are rebuilt around a reprojected centre instead of reprojecting each arc point.
			// This mutates the loaded DXF entity.
			foreach (var arc in dxfDoc.Arcs)
			{
				var center = DotSpatialHelpers.Reproject(arc.Center.X, arc.Center.Y, arc.Center.Z, existingProjection,
					pEnd);
				arc.Center = new Vector3(center.X, center.Y, center.Z);

				// A source projection without a unit uses a factor of 1, so the radius is left
				// unchanged.
				var units = existingProjection.Unit == null ? 1 : existingProjection.Unit.Meters;
				arc.Radius *= units;

				// The point count scales at one tick per 5 degrees of sweep. Start 0 and end 90
				// give a difference of -90, an absolute value of 90 and 18 ticks; small sweeps
				// still get at least 3.
				var angleDiff = AngleCalcs.NormalizeAngle0To360(arc.StartAngle) - AngleCalcs.NormalizeAngle0To360(arc.EndAngle);
				var numTicks = Math.Max(3, (int)(Math.Abs(angleDiff) / 5));
				var pLine = arc.ToPolyline(numTicks);

				var layer = pointLayers.AddR(dxfToImportLayer(arc));
				layer.Points = new List<IList<XYZPoint>>
				{
					pLine.Vertexes.Select(v => new XYZPoint(v.Position.X, v.Position.Y, 0)).ToList()
				};
			}

			// Circles are densified to 5000 vertices, closed, and then reduced by Douglas-Peucker
			// with a 0.01 tolerance, so round shapes keep detail without carrying every vertex.
			foreach (var circle in dxfDoc.Circles)
			{
				var center = DotSpatialHelpers.Reproject(circle.Center.X, circle.Center.Y, circle.Center.Z, existingProjection, pEnd);
				circle.Center = new Vector3(center.X, center.Y, center.Z);

				var units = existingProjection.Unit == null ? 1 : existingProjection.Unit.Meters;
				circle.Radius *= units;

				var pLine = circle.ToPolyline(5000);

				var layer = pointLayers.AddR(dxfToImportLayer(circle));
				var points = pLine.Vertexes.Select(v => new XYZPoint(v.Position.X, v.Position.Y, 0)).ToList();
				PolygonUtils.ClosePolygon(points);
				layer.Points = new List<IList<XYZPoint>>
				{
					Shapes2DHelper.LineSimplifier.DouglasPeuckerRingReduction2D(points, 0.01)
				};
			}

			// Ellipses follow the circle path, with both axes scaled to the target units.
			foreach (var circle in dxfDoc.Ellipses)
			{
				var center = DotSpatialHelpers.Reproject(circle.Center.X, circle.Center.Y, circle.Center.Z, existingProjection, pEnd);
				circle.Center = new Vector3(center.X, center.Y, center.Z);

				var units = existingProjection.Unit == null ? 1 : existingProjection.Unit.Meters;
				circle.MajorAxis *= units;
				circle.MinorAxis *= units;

				var pLine = circle.ToPolyline(5000);

				var layer = pointLayers.AddR(dxfToImportLayer(circle));
				var points = pLine.Vertexes.Select(v => new XYZPoint(v.Position.X, v.Position.Y, 0)).ToList();
				PolygonUtils.ClosePolygon(points);
				layer.Points = new List<IList<XYZPoint>>
				{
					Shapes2DHelper.LineSimplifier.DouglasPeuckerRingReduction2D(points, 0.01)
				};
			}

			// Each text becomes one marker, named by its text value, at its reprojected insertion
			// point.
			foreach (var text in dxfDoc.Texts)
			{
				markers.AddR(new ImportMarkerLayer
				{
					Name = text.Value,
					Position = DotSpatialHelpers.Reproject(new XYZPoint(text.Position.X, text.Position.Y, text.Position.Z), existingProjection, pEnd)
				});

			}

			// Removes null results and point layers that hold no points at all, for example a
			// points layer whose entries were all at or above the cut-off.
			rasters = rasters.Where(r => r != null).ToList();
			pointLayers = pointLayers.Where(r => r != null && r.Points.SelectMany(pp => pp).Any()).ToList();
			markers = markers.Where(r => r != null).ToList();

			// Ends with a warning rather than an error when nothing survived the filtering.
			if (!rasters.Any() && !pointLayers.Any() && !markers.Any())
				return Task.FromResult(new ImportResults { WarningMessage = Translation._("There is no data to import in this file.") });

			if (existingProjection.Unit != null)
			{
				foreach (var point in pointLayers)
					foreach (var points in point.Points)
						for (var i = 0; i < points.Count; i++)
						{
							var newPoint = points[i];
							newPoint.Z *= existingProjection.Unit.Meters;
						}

				foreach (var point in markers)
				{
					var newPoint = point.Position;
					newPoint.Z *= existingProjection.Unit.Meters;
				}

				// Each raster gets a new grid with its values multiplied by the unit factor. The
				// raster's null value is passed along so that null cells can be told apart.
				foreach (var raster in rasters)
				{
					raster.Raster.Grid = GridHelpers.MultiplyGridByValueToNewGrid(raster.Raster.Grid, raster.Raster.NullValue, existingProjection.Unit.Meters);
				}
			}

			return Task.FromResult(new ImportResults
			{
				Rasters = rasters,
				PointLayers = pointLayers,
				Markers = markers
			});
		}

		/// <summary>
		/// Builds one raster per DXF layer name from triangular faces, using only each face's
		/// first, second and third vertices. All grids share one envelope, taken from the
		/// reprojected XY extent and widened for pixelSize. Cells start at double.MaxValue, and
		/// each triangle is scan-filled with Z interpolated on its plane. A cell that throws during
		/// interpolation or placement is skipped, and where faces overlap the later face overwrites
		/// the earlier value. The result is lazy, so rasters are created when the caller enumerates
		/// it.
		/// </summary>
		private static IEnumerable<ImportRasterLayer> readDXD3dFaces(IEnumerable<Face3d> faces3d, ProjectionInfo existingProjection, Models.UTMManager utmManager, double pixelSize)
		{
			if (!faces3d.Any()) return Enumerable.Empty<ImportRasterLayer>();

			var pEnd = ProjectionHelpers.GetProjection(utmManager.UTMZone, utmManager.UTMNS);

			var vertexes = faces3d.SelectMany(f => new[] { f.FirstVertex, f.SecondVertex, f.ThirdVertex }).Select(
				vertex => DotSpatialHelpers.Reproject(vertex.X, vertex.Y, existingProjection, pEnd));
			// The null return is reached only when there are no vertexes, which the earlier check
			// on faces3d already excludes.
			if (vertexes == null || !vertexes.Any()) return null;

			var extent = vertexes.GetExtent();

			extent = GridHelpers.GetAcceptableEnvelopeBasedOnEnvelope(extent, pixelSize);

			// This grid holds no values; it serves only as the size reference when GetGridLocation
			// maps positions to cells. The extent is passed by ref because initialization may
			// adjust it.
			var grid = GridHelpers.InitializeGridBasedonEnvelope(ref extent, double.MaxValue, pixelSize);
			var namedGrids = new Dictionary<string, double[,]>();
			foreach (var face in faces3d)
			{
				// One grid is created per distinct layer name, so faces on the same layer write
				// into the same raster.
				if (!namedGrids.ContainsKey(face.Layer.Name))
				{
					namedGrids.Add(face.Layer.Name, GridHelpers.InitializeGridBasedonEnvelope(ref extent, double.MaxValue, pixelSize));
				}
			}

			foreach (var face in faces3d)
			{
				var faceName = face.Layer.Name;
				double[] x = new double[3], y = new double[3], z = new double[3];
				x[0] = face.FirstVertex.X;
				x[1] = face.SecondVertex.X;
				x[2] = face.ThirdVertex.X;
				y[0] = face.FirstVertex.Y;
				y[1] = face.SecondVertex.Y;
				y[2] = face.ThirdVertex.Y;
				z[0] = face.FirstVertex.Z;
				z[1] = face.SecondVertex.Z;
				z[2] = face.ThirdVertex.Z;

				(x[0], y[0], z[0]) = DotSpatialHelpers.Reproject(x[0], y[0], z[0], existingProjection, pEnd);
				(x[1], y[1], z[1]) = DotSpatialHelpers.Reproject(x[1], y[1], z[1], existingProjection, pEnd);
				(x[2], y[2], z[2]) = DotSpatialHelpers.Reproject(x[2], y[2], z[2], existingProjection, pEnd);

				var polygon = new List<Point>
				{
					new Point(x[0], y[0]),
					new Point(x[1], y[1]),
					new Point(x[2], y[2])
				};

				foreach (var loc in polygon.GetPointsWithinPolygonByScanLineOblique(pixelSize, CancellationToken.None))
				{
					try
					{
						var point = PlaneHelpers.ValueOn3PointPlaneByNormal(loc, polygon[0], polygon[1], polygon[2],
							z[0], z[1], z[2]);
						var loc2 = GridHelpers.GetGridLocation(extent, grid, loc);
						namedGrids[faceName][loc2.X, loc2.Y] = point;
					}
					catch (Exception)
					{
						continue;
					}
				}
			}

			return namedGrids.Select(g =>
				new ImportRasterLayer
				{
					Name = g.Key,
					Raster = new RasterStoreFast
					{
						Grid = g.Value,
						Envelope = extent,
						RasterName = g.Key,
						UTMNS = utmManager.UTMNS,
						UTMZone = utmManager.UTMZone
					}
				});
		}

		/// <summary>
		/// Rasterizes all polyface meshes into a single grid named "DXF Polyface Surface". Faces
		/// are filled the same way as the triangular faces. The scan covers every vertex of a face,
		/// but Z always comes from the plane through its first three vertices.
		/// </summary>
		private static ImportRasterLayer readDXDPolyFaces(IEnumerable<PolyfaceMesh> polyfaceMeshes, ProjectionInfo existingProjection, Models.UTMManager utmManager, double pixelSize)
		{
			if (!polyfaceMeshes.Any()) return null;

			var pEnd = ProjectionHelpers.GetProjection(utmManager.UTMZone, utmManager.UTMNS);

			var vertexes = polyfaceMeshes.SelectMany(f => f.Vertexes).Select(v => v.Position).Select(
				vertex => DotSpatialHelpers.Reproject(vertex.X, vertex.Y, existingProjection, pEnd));
			if (vertexes == null || !vertexes.Any()) return null;

			var extent = vertexes.GetExtent();

			extent = GridHelpers.GetAcceptableEnvelopeBasedOnEnvelope(extent, pixelSize);

			var grid = GridHelpers.InitializeGridBasedonEnvelope(ref extent, double.MaxValue, pixelSize);

			foreach (var meshFace in polyfaceMeshes)
			{
				foreach (var face in meshFace.Faces)
				{
					var points = new List<XYZPoint>(3);
					foreach (var index in face.VertexIndexes)
					{
						// Face vertex indexes are 1-based, so index 1 maps to Vertexes[0].
						var i = index - 1;
						var vertex = meshFace.Vertexes[i];
						// Vertices are reprojected only when a source projection exists; otherwise
						// the raw DXF coordinates are used.
						if (existingProjection != null)
						{
							(double x, double y, double z) = DotSpatialHelpers.Reproject(vertex.Position.X, vertex.Position.Y, vertex.Position.Z, existingProjection, pEnd);
							vertex = new PolyfaceMeshVertex(x, y, z);
						}

						points.Add(new XYZPoint(vertex.Position.X, vertex.Position.Y, vertex.Position.Z));
					}

					var polygon = Shapes2DHelper.PolygonMath.GetPointsWithinPolygonByScanLineOblique(points.Select(p => new Point(p.X, p.Y)).ToList(), pixelSize, CancellationToken.None);
					if (polygon.Count > 0)
					{
						foreach (var loc in polygon)
						{
							var point = CommonLib.HelperCode.PlaneHelpers.ValueOn3PointPlaneByNormal(loc, new Point(points[0].X, points[0].Y), new Point(points[1].X, points[1].Y), new Point(points[2].X, points[2].Y),
								points[0].Z, points[1].Z, points[2].Z);
							var loc2 = GridHelpers.GetGridLocation(extent, grid, loc);
							// Later faces overwrite earlier values in cells they share.
							grid[loc2.X, loc2.Y] = point;
						}
					}
				}
			}

			return new ImportRasterLayer
			{
				Name = "DXF Polyface Surface",
				Raster = new RasterStoreFast
				{
					Grid = grid,
					Envelope = extent,
					UTMNS = utmManager.UTMNS,
					UTMZone = utmManager.UTMZone
				}
			};
		}

		/// <summary>
		/// Makes an empty linework layer named after the entity's layer, using the layer colour
		/// when the entity colour is ByLayer. Pure white (255,255,255) is replaced by LightGray.
		/// Callers fill in the points afterwards.
		/// </summary>
		internal static ImportPointsLayer dxfToImportLayer(EntityObject entityObject, ImportPointsType lineType = ImportPointsType.Linework)
		{
			var color = entityObject.Color.IsByLayer ? entityObject.Layer.Color : entityObject.Color;
			return new ImportPointsLayer
			{
				Name = entityObject.Layer.Name,
				Color = color.R == 255 && color.G == 255 && color.B == 255
					? Colors.LightGray
					: Color.FromRgb(color.R,
						color.G, color.B),
				LineType = lineType
			};
		}

		/// <summary>
		/// This method is to convert lwpolyline converting the bulges into actual vertexes
		/// </summary>
		private static void convertBulgesToVertexes(LwPolyline lwPolyline)
		{
			// A null or empty vertex list leaves the polyline untouched.
			if (lwPolyline.Vertexes?.Any() != true) return;

			// The loop stops before the last vertex because a bulge describes the segment to the
			// next vertex, so a bulge on the closing segment of a closed polyline is not expanded.
			for (int i = 0; i < lwPolyline.Vertexes.Count - 1; ++ i)
			{
				if(lwPolyline.Vertexes[i].Bulge != 0)
				{
					Vector2 pointA = lwPolyline.Vertexes[i].Position;
					Vector2 pointB = lwPolyline.Vertexes[i + 1].Position;

					List<LwPolylineVertex> bulgePoints = calculateBulgePoints(pointA, pointB, lwPolyline.Vertexes[i].Bulge);
					lwPolyline.Vertexes.InsertRange(i + 1, bulgePoints);
					// Skips past the newly inserted vertices so they are not tested again, and
					// moves on to the original end point of the segment.
					i += bulgePoints.Count;
				}
			}
		}
	}
}
