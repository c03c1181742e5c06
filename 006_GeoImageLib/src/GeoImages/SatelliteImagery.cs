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
	public string Url => $"{SatelliteTiles.TileServer.Root}/map/tile?api-version=2.1&tilesetId=microsoft.imagery&zoom={Zoom}&x={X}&y={Y}&{DEVOPSKEY}";

	public static async Task<SatelliteImagery[]> Get(Rect extentUTM, int utmZone, string utmNS, string name = null, bool useCache = true, int zoom = 17, System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
	{
		using (var tracker = Telemetry.TrackFunction("Loading Sat Imagery", ("extent", extentUTM), ("utmZone", utmZone), ("utmNS", utmNS), ("zoom", zoom)))
		{
			var extentLL = extentUTM.ConvertToLL(utmZone, utmNS);
			double n = Math.Pow(2.0, zoom);
			double num = n;
			var points = new Point[4]
			{
			extentLL.TopLeft,
			extentLL.BottomLeft,
			extentLL.TopRight,
			extentLL.BottomRight
			};
			double num2 = double.MaxValue;
			double num3 = double.MinValue;
			double num4 = double.MaxValue;
			double num5 = double.MinValue;
			Point[] array = points;
			foreach (Point point in array)
			{
				double y = point.Y;
				double x = point.X;
				double num6 = Math.Sin(y * System.Math.PI / 180.0);
				double num7 = (0.5 - Math.Log((1.0 + num6) / (1.0 - num6)) / (System.Math.PI * 4.0)) * num;
				double num8 = (x + 180.0) / 360.0 * n;
				num2 = Math.Min(num2, num8);
				num4 = Math.Min(num4, num7);
				num3 = Math.Max(num3, num8);
				num5 = Math.Max(num5, num7);
			}
			var list = new List<SatelliteImagery>();
			for (int i = (int)Math.Floor(num2); i < (int)Math.Ceiling(num3); i++)
			{
				for (int j = (int)Math.Floor(num4); j < (int)Math.Ceiling(num5); j++)
				{
					double x2 = i / n * 360.0 - 180.0;
					double x3 = (i + 1) / n * 360.0 - 180.0;
					double y2 = Math.Exp(((0.0 - j) / num + 0.5) * (System.Math.PI * 4.0));
					double y3 = Math.Exp(((0.0 - (j + 1)) / num + 0.5) * (System.Math.PI * 4.0));
					double y4 = CommonLib.HelperCode.GeoCalcs.Rad2Deg(Math.Asin((y2 - 1.0) / (y2 + 1.0)));
					double y5 = CommonLib.HelperCode.GeoCalcs.Rad2Deg(Math.Asin((y3 - 1.0) / (y3 + 1.0)));
					var item = new SatelliteImagery
					{
						X = i,
						Y = j,
						Zoom = zoom,
						UtmNS = utmNS,
						UtmZone = utmZone,
						Extent = new Rect(new Point(x2, y4), new Point(x3, y5))
					};
					list.Add(item);
					if (name != null)
					{
						item.Name = $"{name} [x:{i},y:{j}]";
					}
				}
			}
			tracker.AddParameter("Image no.", list.Count);
			List<SatelliteImagery> imagesFinal = new List<SatelliteImagery>();
			await list.ParallelForEachAsync(async delegate (SatelliteImagery image)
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
			tracker.AddParameter("Failed images", list.Count - imagesFinal.Count);
			tracker.TrackTime("Completed loading images");
			if (!imagesFinal.Any())
			{
				return imagesFinal.ToArray();
			}
			Rect rect = imagesFinal.Select((SatelliteImagery t) => t.Extent).Union();
			double num9 = imagesFinal.First().Extent.Width / imagesFinal.First().Bitmap.PixelWidth;
			double num10 = imagesFinal.First().Extent.Height / imagesFinal.First().Bitmap.PixelHeight;
			int num11 = (rect.Width / num9).RoundToNearest(256);
			int num12 = (rect.Height / num10).RoundToNearest(256);
			try
			{
				using System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(num11, num12, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
				{
					graphics.Clear(System.Drawing.Color.FromArgb(0, System.Drawing.Color.White));
					foreach (SatelliteImagery item2 in imagesFinal)
					{
						Rectangle rect2 = new Rectangle(((item2.Extent.X - rect.X) / num9).RoundToNearest(), ((rect.Y - item2.Extent.Y + rect.Height - item2.Extent.Height) / num10).RoundToNearest(), (item2.Extent.Width / num9).RoundToNearest(), (item2.Extent.Height / num10).RoundToNearest());
						using var tileBitmap = item2.Bitmap.ToBitmap();
						graphics.DrawImage(tileBitmap, rect2);
					}
					(BitmapSource, Rect) tuple = BitmapHelpers.TransformLlBitmapToUtm(bitmap, rect, utmZone, utmNS);
					BitmapSource item3 = tuple.Item1;
					Rect item4 = tuple.Item2;
					return new SatelliteImagery[1]
					{
					new SatelliteImagery
					{
						Bitmap = item3,
						Extent = item4,
						UtmNS = utmNS,
						UtmZone = utmZone
					}
					};
				}
			}
			catch (Exception ex)
			{
				Telemetry.TrackException(ex, true, ("extentActualLL.X", rect.X), ("extentActualLL.Y", rect.Y), ("extentActualLL.Width", rect.Width), ("extentActualLL.Height", rect.Height), ("pixelSizeEastWest", num9), ("pixelSizeNorthSouth", num10));
				MessageBoxHelper.Show(Translation._("Error occurred while creating satellite image.") + System.Environment.NewLine + Translation._("It might be too big or have unexpected location data.") + System.Environment.NewLine + Translation._("If it keeps happening, please send us a report.") + System.Environment.NewLine + Translation._("Details: ") + ex.Message, Translation._("Alert"));
				return new SatelliteImagery[0];
			}
		}
	}

	private static async Task<BitmapSource> tryGetImageFromCacheAsync(SatelliteImagery image, System.Threading.CancellationToken token)
	{
		string cacheFileName = string.Empty;
		try
		{
			string text = Path.Combine(GlobalProperties.CommonDataFolder, "SatelliteImagery", $"Zoom {image.Zoom}");
			cacheFileName = text + $"\\{image.X},{image.Y}.png";
			Directory.CreateDirectory(text);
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
