/*
 * Downloads web-map tiles covering a UTM rectangle and merges them into one UTM-projected image.
 * Get converts the extent to latitude/longitude, works out which tiles cover it at the given zoom,
 * creates one SatelliteImagery per tile, and fetches the tiles in parallel, either straight from
 * their URL or through a disk cache keyed by zoom and tile indices. Failed tiles are dropped. The
 * rest are drawn onto one lat/lon canvas, which BitmapHelpers.TransformLlBitmapToUtm then
 * reprojects. The result is an array holding one image, or an empty array when nothing loaded or
 * the merge failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommonLib;
using CommonLib.HelperCode;
using NGettext.Wpf;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;
namespace GeoImageLib.GeoImages;

public class SatelliteImagery : GeoImage
{
	private static readonly string DEVOPSKEY = "subscription-key=YOUR_SUBSCRIPTION_KEY";

	protected int Zoom
	{
		get;
		private set;
	}

	protected int Y { get; set; }
	protected int X { get; set; }
	/// <summary>
	/// Built from Zoom, X and Y each time it is read, so a tile has a usable address only after Get
	/// has set all three.
	/// </summary>
	public string Url => $"{SatelliteTiles.TileServer.Root}/map/tile?api-version=2.1&tilesetId=microsoft.imagery&zoom={Zoom}&x={X}&y={Y}&{DEVOPSKEY}";

	public static async Task<SatelliteImagery[]> Get(Rect extentUTM, int utmZone, string utmNS, string name = null, bool useCache = true, int zoom = 17, System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
	{
		using (var tracker = Telemetry.TrackFunction("Loading Sat Imagery", ("extent", extentUTM), ("utmZone", utmZone), ("utmNS", utmNS), ("zoom", zoom)))
		{
			var extentLL = extentUTM.ConvertToLL(utmZone, utmNS);
			double n = Math.Pow(2.0, zoom);
			// Taking the min and max over all four corners means the code never has to know which
			// corner is north, even though tile Y grows toward the south.
			var points = new Point[4]
			{
			extentLL.TopLeft,
			extentLL.BottomLeft,
			extentLL.TopRight,
			extentLL.BottomRight
			};
			double minTileX = double.MaxValue;
			double maxTileX = double.MinValue;
			double minTileY = double.MaxValue;
			double maxTileY = double.MinValue;
			foreach (Point point in points)
			{
				double y = point.Y;
				double x = point.X;
				double sinLatitude = Math.Sin(y * System.Math.PI / 180.0);
				// Fractional Web Mercator tile coordinates. At latitude 0 and longitude 0,
				// sinLatitude is 0 and the log term is 0, so tileX and tileY both equal n/2, which
				// is 65536 at zoom 17.
				double tileY = (0.5 - Math.Log((1.0 + sinLatitude) / (1.0 - sinLatitude)) / (System.Math.PI * 4.0)) * n;
				double tileX = (x + 180.0) / 360.0 * n;
				minTileX = Math.Min(minTileX, tileX);
				minTileY = Math.Min(minTileY, tileY);
				maxTileX = Math.Max(maxTileX, tileX);
				maxTileY = Math.Max(maxTileY, tileY);
			}
			var tiles = new List<SatelliteImagery>();
			// Running from the floor of the minimum to the ceiling of the maximum, exclusive,
			// covers every tile that is partly touched: 10.3 to 12.7 gives columns 10, 11 and 12,
			// while a maximum of exactly 12.0 stops at 11.
			for (int i = (int)Math.Floor(minTileX); i < (int)Math.Ceiling(maxTileX); i++)
			{
				for (int j = (int)Math.Floor(minTileY); j < (int)Math.Ceiling(maxTileY); j++)
				{
					double westLongitude = i / n * 360.0 - 180.0;
					double eastLongitude = (i + 1) / n * 360.0 - 180.0;
					// Inverse of the projection above, for the tile's north edge (row j) and south
					// edge (row j+1). With j = n/2 the exponent is 0, northExp is 1 and the
					// latitude comes out as 0.
					double northExp = Math.Exp(((0.0 - j) / n + 0.5) * (System.Math.PI * 4.0));
					double southExp = Math.Exp(((0.0 - (j + 1)) / n + 0.5) * (System.Math.PI * 4.0));
					double northLatitude = CommonLib.HelperCode.GeoCalcs.Rad2Deg(Math.Asin((northExp - 1.0) / (northExp + 1.0)));
					double southLatitude = CommonLib.HelperCode.GeoCalcs.Rad2Deg(Math.Asin((southExp - 1.0) / (southExp + 1.0)));
					// A Rect built from two corner points normalises itself, so X is the west
					// longitude, Y is the south latitude, and the height is north minus south, all
					// in degrees.
					var tile = new SatelliteImagery
					{
						X = i,
						Y = j,
						Zoom = zoom,
						UtmNS = utmNS,
						UtmZone = utmZone,
						Extent = new Rect(new Point(westLongitude, northLatitude), new Point(eastLongitude, southLatitude))
					};
					tiles.Add(tile);
					if (name != null)
					{
						tile.Name = $"{name} [x:{i},y:{j}]";
					}
				}
			}
			tracker.AddParameter("Image no.", tiles.Count);
			List<SatelliteImagery> imagesFinal = new List<SatelliteImagery>();
			// Fetches run at the same time, so the lock serialises additions to imagesFinal. A
			// tile whose bitmap comes back null is left out, and cancellation after a fetch throws
			// out of Get.
			await tiles.ParallelForEachAsync(async delegate (SatelliteImagery image)
			{
				await Task.Run(async () =>
				{
					image.Bitmap = await (useCache ? tryGetImageFromCacheAsync(image, token) : BitmapHelpers.GetBitmapSourceFromURLAsync(image.Url, token));
					token.ThrowIfCancellationRequested();
					if (image.Bitmap != null)
					{
						lock (imagesFinal)
						{
							imagesFinal.Add(image);
						}
					}
				}, token);
			}, 250);
			tracker.AddParameter("Failed images", tiles.Count - imagesFinal.Count);
			tracker.TrackTime("Completed loading images");
			if (!imagesFinal.Any())
			{
				return imagesFinal.ToArray();
			}
			Rect rect = imagesFinal.Select((SatelliteImagery t) => t.Extent).Union();
			// The pixel size in degrees comes from the first tile alone and is applied to the
			// whole mosaic, so all tiles are expected to share one size.
			double pixelWidthDegrees = imagesFinal.First().Extent.Width / imagesFinal.First().Bitmap.PixelWidth;
			double pixelHeightDegrees = imagesFinal.First().Extent.Height / imagesFinal.First().Bitmap.PixelHeight;
			// The canvas size is the union size in pixels, passed through RoundToNearest with 256.
			// With 256-pixel tiles, a union three tiles wide gives 768.
			int bitmapWidth = (rect.Width / pixelWidthDegrees).RoundToNearest(256);
			int bitmapHeight = (rect.Height / pixelHeightDegrees).RoundToNearest(256);
			try
			{
				using System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(bitmapWidth, bitmapHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
				{
					graphics.Clear(System.Drawing.Color.FromArgb(0, System.Drawing.Color.White));
					foreach (SatelliteImagery image in imagesFinal)
					{
						// The column offset is the distance from the union's west edge. The row
						// offset is the union's north edge minus the tile's north edge, in pixels,
						// because bitmap rows run from north to south.
						Rectangle tileRect = new Rectangle(((image.Extent.X - rect.X) / pixelWidthDegrees).RoundToNearest(), ((rect.Y - image.Extent.Y + rect.Height - image.Extent.Height) / pixelHeightDegrees).RoundToNearest(), (image.Extent.Width / pixelWidthDegrees).RoundToNearest(), (image.Extent.Height / pixelHeightDegrees).RoundToNearest());
						using var tileBitmap = image.Bitmap.ToBitmap();
						graphics.DrawImage(tileBitmap, tileRect);
					}
					(BitmapSource, Rect) tuple = BitmapHelpers.TransformLlBitmapToUtm(bitmap, rect, utmZone, utmNS);
					BitmapSource utmBitmap = tuple.Item1;
					Rect utmExtent = tuple.Item2;
					return new SatelliteImagery[1]
					{
					new SatelliteImagery
					{
						Bitmap = utmBitmap,
						Extent = utmExtent,
						UtmNS = utmNS,
						UtmZone = utmZone
					}
					};
				}
			}
			catch (Exception ex)
			{
				// Failures in allocating, drawing or reprojecting, such as a canvas that is too
				// large, are logged with the lat/lon extent and pixel sizes, shown to the user,
				// and turned into an empty result.
				Telemetry.TrackException(ex, true, ("extentActualLL.X", rect.X), ("extentActualLL.Y", rect.Y), ("extentActualLL.Width", rect.Width), ("extentActualLL.Height", rect.Height), ("pixelSizeEastWest", pixelWidthDegrees), ("pixelSizeNorthSouth", pixelHeightDegrees));
				MessageBoxHelper.Show(Translation._("Error occurred while creating satellite image.") + System.Environment.NewLine + Translation._("It might be too big or have unexpected location data.") + System.Environment.NewLine + Translation._("If it keeps happening, please send us a report.") + System.Environment.NewLine + Translation._("Details: ") + ex.Message, Translation._("Alert"));
				return new SatelliteImagery[0];
			}
		}
	}

	/// <summary>
	/// Returns the cached tile when it loads, otherwise downloads it with retries and writes it to
	/// the cache. Returns null only when the download fails.
	/// </summary>
	private static async Task<BitmapSource> tryGetImageFromCacheAsync(SatelliteImagery image, System.Threading.CancellationToken token)
	{
		// Stays empty if building the path throws, which skips both the cache read and the write.
		// If CreateDirectory fails, the name is already set, so the file check and the save simply
		// fail without an error.
		string cacheFileName = string.Empty;
		try
		{
			string cacheFolder = Path.Combine(GlobalProperties.CommonDataFolder, "SatelliteImagery", $"Zoom {image.Zoom}");
			cacheFileName = cacheFolder + $"\\{image.X},{image.Y}.png";
			Directory.CreateDirectory(cacheFolder);
		}
		catch
		{
		}
		if (File.Exists(cacheFileName))
		{
			try
			{
				return BitmapHelpers.LoadImage(cacheFileName);
			}
			catch
			{
			}
		}
		BitmapSource bitmapSource;
		try
		{
			// The retry policy lives in RunWith.RetryOnAsync. Any exception left after the retries
			// marks this tile as failed for the caller.
			bitmapSource = await RunWith.RetryOnAsync<BitmapSource, Exception>(() => BitmapHelpers.GetBitmapSourceFromURLAsync(image.Url, token), 100, 30u);
		}
		catch (Exception)
		{
			return null;
		}
		if (!string.IsNullOrEmpty(cacheFileName))
		{
			try
			{
				bitmapSource.Save(cacheFileName);
			}
			catch
			{
			}
		}
		return bitmapSource;
	}

	public override GeoImage Clone()
	{
		return new SatelliteImagery
		{
			Name = Name,
			UtmNS = UtmNS,
			UtmZone = UtmZone,
			Bitmap = Bitmap,
			Extent = Extent,
			X = X,
			Y = Y,
			Zoom = Zoom
		};
	}
}
