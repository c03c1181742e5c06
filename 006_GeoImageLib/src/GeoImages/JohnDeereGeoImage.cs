/*
 * Turns an image JSON fetched through the REST client into a georeferenced bitmap. The base64
 * payload is decoded into a frozen bitmap, and the latitude/longitude extent is projected to UTM
 * corner points. Create is the entry point, createBitmapImage decodes the bytes, and Clone copies
 * the name, bitmap, extent and UTM fields into a new instance.
 */
using System;
using System.IO;
using System.Windows;
using Newtonsoft.Json;
using System.Windows.Media.Imaging;
using CommonLib.HelperCode;
using CommonLib.Models;
using JohnDeereInterface;

namespace GeoImageLib.GeoImages
{
	public class JohnDeereGeoImage : GeoImage
	{
		/// <summary>
		/// Creates a new JohnDeereGeoImage from the image and extent returned by a John Deere REST client.
		/// </summary>
		/// <returns>The created JohnDeereGeoImage.</returns>
		/// <param name="url">Image URL.</param>
		/// <param name="_jdClient">REST client used to fetch the image JSON.</param>
		public static JohnDeereGeoImage Create(string url, IJdRestClient _jdClient)
		{
			dynamic renderData = JsonConvert.DeserializeObject(_jdClient.GetJSON(url, false, "application/vnd.deere.axiom.v3.image+json"));
			var src = (string)renderData.image.value;
			// Decodes only what follows the first comma, which drops a data-URI style prefix. With
			// no comma, IndexOf gives -1, so the whole string is decoded. Trailing NUL characters
			// are trimmed first.
			var bitmapImage = createBitmapImage(Convert.FromBase64String(src.Substring(src.IndexOf(',') + 1).Trim('\0')));
			// The north-west corner (maximum latitude, minimum longitude) becomes the upper left.
			// The south-east corner becomes the lower right.
			Point upperLeft = CoordsConvert.ConvertLlToUtm(Convert.ToDouble(renderData.extent.value.maximumLatitude),
			                                              Convert.ToDouble(renderData.extent.value.minimumLongitude));

			Point lowerRight = CoordsConvert.ConvertLlToUtm(Convert.ToDouble(renderData.extent.value.minimumLatitude),
			                                               Convert.ToDouble(renderData.extent.value.maximumLongitude));

			// Freezing makes the bitmap immutable, so other threads can use it.
			bitmapImage.Freeze();

			double minimumLatitude = renderData.extent.value.minimumLatitude;
			double minimumLongitude = renderData.extent.value.minimumLongitude;

			// Zone and hemisphere come from the south-west corner; for example, a minimum latitude
			// of -0.5 gives "S".
			var utmZone = CoordsConvert.GetUtmZone(minimumLatitude, minimumLongitude);

			return new JohnDeereGeoImage(bitmapImage, new Rect(upperLeft, lowerRight), minimumLatitude >= 0 ? "N" : "S", utmZone);

		}

		static BitmapImage createBitmapImage(byte[] data)
		{
			var bitmapImage = new BitmapImage();
			bitmapImage.BeginInit();
			// OnLoad reads the whole stream during EndInit, so the image no longer depends on the
			// MemoryStream afterwards.
			bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
			bitmapImage.StreamSource = new MemoryStream(data);
			bitmapImage.EndInit();

			return bitmapImage;
		}

		public JohnDeereGeoImage()
		{
		}

		public JohnDeereGeoImage(BitmapImage bitmapImage, Rect rect, string utmNS, int utmZone = -1)
		{
			Bitmap = bitmapImage;
			Extent = rect;
			UtmNS = utmNS;
			UtmZone = utmZone;
		}

		public override GeoImage Clone()
		{
			return new JohnDeereGeoImage
			{
				Name = this.Name,
				Bitmap = Bitmap,
				Extent = Extent,
				UtmNS = UtmNS,
				UtmZone = UtmZone
			};
		}
	}

}
