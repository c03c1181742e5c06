using BitMiracle.LibTiff.Classic;
using CommonLib.HelperCode;
using GeoImageLib.Vec2Image;
using GeoImageLib.Vec2Image.DataSources;
using ImportExportLib;
using Ionic.Zip;
using Newtonsoft.Json;
using NGettext.Wpf;
using SharpKml.Base;
using SharpKml.Dom;
using SharpKml.Engine;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using static GeoImageLib.Vec2Image.Converter;
using Point = System.Windows.Point;
using Vector = SharpKml.Base.Vector;
using Feature = SharpKml.Dom.Feature;

namespace GeoImageLib.GeoImages
{
	public class KMLImage : GeoImage
	{

		/// <summary>
		///     True if the KML image is currently being unit tested.
		/// </summary>
		[Browsable(false)]
		[Bindable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static bool IsUnitTesting = false;

		[XmlIgnore]
		[JsonIgnore]
		[Browsable(false)]
		[Bindable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public IList<Point> TestingPointsLatLon { get; private set; }
		[XmlIgnore]
		[JsonIgnore]
		[Browsable(false)]
		[Bindable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public IList<Point> TestingPointsUTM { get; private set; }

		/// <summary>
		/// Creates the KML images contained in the given file.
		/// </summary>
		/// <param name="filename">The filename of the file to load.</param>
		/// <returns>The images and vector layers contained within the Kml file.</returns>
		public static List<KMLImage> Create(string filename, int utmZone, string utmNs)
		{
			KmlFile kml = ImportExportLib.KML_Import.LoadKMLOrKMZ(filename);
			return extractAll(filename, kml, utmZone, utmNs);
		}

		/// <summary>
		/// Extracts all possible placemarks from a KML file.
		/// </summary>
		private static List<KMLImage> extractAll(string filename, KmlFile kml, int utmZone, string utmNs)
		{
			//Extract any images that are contained within it.
			List<KMLImage> images = extractImages(kml, filename, utmZone, utmNs);

			//If there are images and we don't have a zone yet, this image is more informative.
			if (!CommonLib.HelperCode.CoordsConvert.IsUtmZone(utmZone) && images.Any())
			{
				utmZone = images.First().UtmZone;
				utmNs = images.First().UtmNS;
			}

			//Extract vectors from the KML file,
			IEnumerable<KMLImage> vectorsAsImages = extractVectors(kml, filename, utmZone, utmNs);
			return images.Concat(vectorsAsImages).ToList();
		}

		/// <summary>Extracts the images from the KML.</summary>
		private static List<KMLImage> extractImages(KmlFile file, string kmlFilename, int requestedUtmZone, string requestedUtmNs)
		{
			if (file?.Root == null)
			{
				throw new Exception(Translation._("Unable to parse the KML. If you think this is an error please forward the file to the support team"));
			}

			List<Element> flattenedElements = file.Root.Flatten().ToList();

			var images = new List<KMLImage>();

			var overlays = flattenedElements.OfType<GroundOverlay>().ToList(); //see http://en.wikipedia.org/wiki/File:NOAA%27s_CORMP_RL_interpolated_raster.png for current sample.
			foreach (GroundOverlay overlay in overlays)
			{

				LatLonBox bounds = overlay.Bounds ?? getBoundsFromCoords(overlay.GXLatLonQuad?.Coordinates);
				if (bounds == null)
				{
					continue;
				}

				if (!bounds.East.HasValue ||
					!bounds.North.HasValue ||
					!bounds.West.HasValue ||
					!bounds.South.HasValue)
				{
					continue;
				}

				double maxLat = bounds.North.Value;
				double minLon = bounds.East.Value;
				double minLat = bounds.South.Value;
				double maxLon = bounds.West.Value;

				BitmapSource bitmap = loadKMLImage(kmlFilename, overlay);

				var extent = new Rect(maxLon, minLat, minLon - maxLon, maxLat - minLat);

				int tmpUtmZone = CommonLib.HelperCode.CoordsConvert.GetUtmZone(maxLat, maxLon);

				if (!CommonLib.HelperCode.CoordsConvert.IsUtmZone(requestedUtmZone))
				{
					requestedUtmZone = tmpUtmZone;
					requestedUtmNs = CommonLib.HelperCode.CoordsConvert.GetUtmNS(maxLat, 0);
				}
				else
				{
					if (Math.Abs(requestedUtmZone - tmpUtmZone) > 1)
					{
						throw new GeoImageException(Translation._("Unable to import images that are too far from the current surface."));
					}
				}

				(BitmapSource utmBitmap, Rect utmExtents) = BitmapHelpers.TransformLlBitmapToUtm(bitmap, extent, requestedUtmZone, requestedUtmNs, -(bounds.Rotation ?? 0));

				images.Add(new KMLImage
				{
					Bitmap = utmBitmap,
					Extent = utmExtents,
					UtmNS = requestedUtmNs,
					UtmZone = requestedUtmZone,
					Name = Path.GetFileNameWithoutExtension(kmlFilename) + ":" + getName(overlay)
				});
			}

			return images;
		}

		/// <summary>Extracts the vectors as a single image for display.</summary>
		private static IEnumerable<KMLImage> extractVectors(KmlFile file, string kmlFilename, int utmZone, string utmNs)
		{
			var images = new List<KMLImage>();

			List<Element> flattenedElements = file.Root.Flatten().ToList();

			var allPlacemarks = flattenedElements.OfType<Placemark>().ToList();
			//Get all folders.
			var folders = flattenedElements.OfType<Folder>();
			//For each folder, process it as a single register result
			foreach (Folder folder in folders)
			{
				//Remove placemarks that are in folders.
				allPlacemarks.RemoveAll(folder.Features.OfType<Placemark>());

				foreach (var image in processPlacemarksIntoSingleImage(folder.Features.OfType<Placemark>(), file, Path.GetFileNameWithoutExtension(kmlFilename) + ":" + getName(folder), utmZone, utmNs))
				{
					images.Add(image);
					if (!CommonLib.HelperCode.CoordsConvert.IsUtmZone(utmZone))
					{
						utmZone = image.UtmZone;
						utmNs = image.UtmNS;
					}
				}
			}
			//Process the remaining placemarks.
			foreach (Placemark placemark in allPlacemarks)
			{
				foreach (var image in processPlacemarksIntoSingleImage(new Placemark[] { placemark }, file, Path.GetFileNameWithoutExtension(kmlFilename) + ":" + getName(placemark), utmZone, utmNs))
				{
					images.Add(image);
					if (!CommonLib.HelperCode.CoordsConvert.IsUtmZone(utmZone))
					{
						utmZone = image.UtmZone;
						utmNs = image.UtmNS;
					}
				}
			}

			//It doesn't make much sense to register to the bottom image.
			images.Reverse();

			return images;
		}

		/// <summary>Extracts spatial features from a placemark.</summary>
		private static IEnumerable<KMLImage> processPlacemarksIntoSingleImage(IEnumerable<Placemark> placemarks, KmlFile file, string name, int requestedUtmZone, string requestedUtmNS)
		{
			//Initialize variables
			using (RawData vectorData = new RawData(ShapeType.Polygon))
			{
				Pen pen = null;
				int maxWidth = 0;
				Rect extent = new Rect();
				var pointsLatLon = new List<Point>();
				var pointsUtm = new List<Point>();

				//Loop through all placemarks and convert all possible geometry into the vector data, as well as update the bitmap dimensions.
				foreach (Placemark placemark in placemarks)
				{
					Geometry geometry = placemark.Geometry;
					CoordinateCollection coords = null;
					ShapeType shape = ShapeType.Polygon;
					if (geometry is LineString)
					{
						coords = ((LineString)geometry).Coordinates;
						shape = ShapeType.Line;
					}
					else if (geometry is Polygon polygon)
					{
						coords = polygon.OuterBoundary?.LinearRing?.Coordinates;
						shape = ShapeType.Polygon;
					}

					if (coords == null || !coords.Any())
					{
						continue;
					}

					Vector firstPoint = coords.First();
					int curUtmZone = CommonLib.HelperCode.CoordsConvert.GetUtmZone(firstPoint.Latitude, firstPoint.Longitude);

					if (!CommonLib.HelperCode.CoordsConvert.IsUtmZone(requestedUtmZone))
					{
						requestedUtmZone = curUtmZone;
						requestedUtmNS = CommonLib.HelperCode.CoordsConvert.GetUtmNS(firstPoint.Latitude, firstPoint.Longitude);
					}
					else
					{
						if (Math.Abs(requestedUtmZone - curUtmZone) > 1)
						{
							throw new GeoImageException(Translation._("Unable to import images that are too far from the current surface."));
						}
					}

					Point[] points = coords.Select(c => CommonLib.HelperCode.CoordsConvert.ConvertLlToUtm(c.Latitude, c.Longitude, requestedUtmZone, requestedUtmNS)).ToArray();

					Rect curExtent = getExtent(points);
					if (extent == new Rect())
					{
						extent = curExtent;
					}
					else
					{
						extent = Rect.Union(curExtent, extent);
					}

					var resolvedStyle = StyleResolver.CreateResolvedStyle(placemark, file, StyleState.Normal);
					LineStyle lineStyle = (resolvedStyle?.Line) ?? new LineStyle();

					if (!lineStyle.Width.HasValue || lineStyle.Width <= 3)
					{
						lineStyle.Width = 8;
					}
					if (lineStyle.Width.HasValue && lineStyle.Width.Value > maxWidth)
					{
						maxWidth = (int)lineStyle.Width.Value;
					}

					Color lineColor = lineStyle.Color.HasValue ? CommonLib.HelperCode.ColorHelpers.AbgrToColor(lineStyle.Color.Value.Abgr) : Color.Black;
					pen?.Dispose();
					pen = new Pen(lineColor, (int)lineStyle.Width);
					vectorData.AddFeature(DataSourceHelpers.PointListToSerialArray(points), shape);

					if (IsUnitTesting)
					{
						pointsLatLon.AddRange(coords.Select(c => new Point(c.Latitude, c.Longitude)));
						pointsUtm.AddRange(points);
					}
				}

				if (vectorData.Features?.Any() != true)
				{
					//No placemark data was loaded, return nothing.
					yield break;
				}

				double whiteSpaceToAddInMeters = maxWidth / 2;

				Converter conv = new Converter
				{
					PolygonFill = Brushes.Transparent,

					PolygonOutline = pen,
					LinePen = pen,
					IsBackgroundColorTransparent = true,
					AntiAlias = true
				};

				int lineResolution = 4; //Super-sample the lines.
				conv.SetMargin((maxWidth / 2) * lineResolution); //The margins have to be at least half of the max width, but can be more.

				//The extend, only contains the centers of the lines. Add half of the width to the extent itself.
				extent.X = extent.X - whiteSpaceToAddInMeters;
				extent.Y = extent.Y - whiteSpaceToAddInMeters;
				extent.Width = extent.Width + maxWidth;
				extent.Height = extent.Height + maxWidth;

				using (Bitmap unregisteredBitmap = conv.Convert(vectorData, (int)Math.Ceiling(Math.Abs(extent.Width) * lineResolution), (int)Math.Ceiling(Math.Abs(extent.Height) * lineResolution)))
				{
					pen?.Dispose();
					BitmapSource bmpsrc = unregisteredBitmap.ToBitmapSource();
					bmpsrc.Freeze();

					yield return new KMLImage { Bitmap = bmpsrc, Extent = extent, UtmNS = requestedUtmNS, UtmZone = requestedUtmZone, Name = name, TestingPointsLatLon = IsUnitTesting ? pointsLatLon : null, TestingPointsUTM = IsUnitTesting ? pointsUtm : null };
				}
			}
		}

		/// <summary>
		/// Gets the extent of a series of UTM points.
		/// </summary>
		/// <param name="points">The points to extent.</param>
		/// <returns>The bounding rectangle of the points.</returns>
		private static Rect getExtent(Point[] points)
		{
			var extent = new Rect(0, 0, 0, 0);

			double minX = double.MaxValue;
			double maxX = double.MinValue;
			double minY = double.MaxValue;
			double maxY = double.MinValue;

			for (int i = 0; i < points.Length; ++i)
			{
				double x = points[i].X;
				double y = points[i].Y;
				if (x < minX)
				{
					minX = x;
				}

				if (x > maxX)
				{
					maxX = x;
				}

				if (y < minY)
				{
					minY = y;
				}

				if (y > maxY)
				{
					maxY = y;
				}
			}

			extent.X = minX;
			extent.Width = maxX - minX;
			extent.Y = minY;
			extent.Height = maxY - minY;

			return extent;
		}

		/// <summary>
		/// Gets the name of an element available from that element or from one of it's parents.
		/// </summary>
		/// <param name="element">The element to get the name for.</param>
		/// <returns>The name found, or 'Untitled layer' if there is none.</returns>
		private static string getName(Element element)
		{
			for (Element current = element; current != null; current = current.Parent)
			{
				if (current is Feature feature)
				{
					if (!string.IsNullOrWhiteSpace(feature.Name))
					{
						if (feature is Document)
						{
							break;
						}

						return feature.Name;
					}
				}
			}

			return "Untitled layer";
		}

		/// <summary>
		/// Extracts bounds from coordinate list.
		/// </summary>
		internal static LatLonBox getBoundsFromCoords(CoordinateCollection coordinates)
		{
			if (coordinates == null)
			{
				return null;
			}

			var bounds = new LatLonBox
			{
				East = double.MinValue,
				West = double.MaxValue,
				South = double.MaxValue,
				North = double.MinValue
			};

			//Grab any extreme bounds of the points. This will be an overestimate.
			foreach (Vector bound in coordinates)
			{
				bounds.East = Math.Max(bound.Longitude + 1000, (double)bounds.East);
				bounds.West = Math.Min(bound.Longitude + 1000, (double)bounds.West);

				bounds.North = Math.Max(bound.Latitude + 1000, (double)bounds.North);
				bounds.South = Math.Min(bound.Latitude + 1000, (double)bounds.South);
			}

			bounds.East = bounds.East - 1000;
			bounds.West = bounds.West - 1000;
			bounds.North = bounds.North - 1000;
			bounds.South = bounds.South - 1000;

			return bounds;
		}

		/// <summary>
		/// Loads the image for a given kml file name and overlay.
		/// </summary>
		/// <param name="kmlFilename">Kml filename to load.</param>
		/// <param name="overlay">The overlay to get the image for.</param>
		/// <returns>BitmapSource for the given overlay.</returns>
		private static BitmapSource loadKMLImage(string kmlFilename, GroundOverlay overlay)
		{
			if (string.IsNullOrEmpty(kmlFilename))
			{
				throw new ArgumentException($"'{nameof(kmlFilename)}' cannot be null or empty.", nameof(kmlFilename));
			}

			if (overlay == null)
			{
				throw new ArgumentNullException(nameof(overlay));
			}

			string filename;
			if (KML_Import.IsKMZ(kmlFilename))
			{
				using (ZipFile zip = ZipFile.Read(kmlFilename))
				{
					ZipEntry entry = zip.Entries.FirstOrDefault(e => e.FileName == overlay.Icon.Href.ToString());

					if (entry == null)
					{
						throw new FileNotFoundException(Translation._("Unable to find the file {0} specified in the KMZ.", overlay.Icon.Href) + Environment.NewLine + Translation._("Please check your file."));
					}

					using (Stream zippedStream = entry.OpenReader())
					{
						var ms = new MemoryStream();
						zippedStream.CopyTo(ms);
						ms.Position = 0;
						return BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
					}
				}
			}
			else
			{
				filename = Path.Combine(Path.GetFullPath(Path.GetDirectoryName(kmlFilename)), overlay.Icon.Href.ToString());
			}

			if (overlay.Icon.Href.IsAbsoluteUri && File.Exists(overlay.Icon.Href.LocalPath))
			{
				return new BitmapImage(overlay.Icon.Href);
			}
			else if (File.Exists(filename))
			{
				return new BitmapImage(new Uri(filename));
			}
			else
			{
				try
				{
					using (var client = new HttpClient())
					{
						Task<Stream> getstream = client.GetStreamAsync(overlay.Icon.Href);
						return BitmapFrame.Create(getstream.Result, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
					}
				}
				catch (Exception ex)
				{
					CommonLib.Telemetry.TrackException(ex);
					throw new FileNotFoundException(Translation._("Unable to load one of the images referenced in the KML({0}).{1} Does this file exist?", overlay.Icon.Href, Environment.NewLine));
				}
			}
		}

		public override GeoImage Clone()
		{
			return new KMLImage { Name = Name, UtmNS = UtmNS, UtmZone = UtmZone, Bitmap = Bitmap, Extent = Extent };
		}
	}
}
