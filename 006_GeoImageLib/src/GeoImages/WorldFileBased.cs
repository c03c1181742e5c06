/*
 * Builds a UTM-referenced GeoImage from a raster file and its world file, optionally refined by a
 * .prj file. Create loads the bitmap and the world file, derives the southern edge and positive
 * pixel scales, and then settles the UTM zone. The zone comes from the .prj projection when one
 * exists; when the world file origin looks like latitude/longitude, the bitmap is also reprojected
 * to UTM; otherwise the caller's zone is kept. Extent is computed from the stored minimum corner,
 * pixel counts and scales rather than stored directly.
 */
using System;
using CommonLib.Models;
using System.IO;
using System.Linq;
using System.Windows;
using ProjNet.CoordinateSystems;
using ProjNet.IO.CoordinateSystems;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NGettext.Wpf;
using CommonLib.HelperCode;

namespace GeoImageLib.GeoImages;

internal class WorldFileBased : GeoImage
{
	public double MinimumXCoord { get; set; }

	public double MinimumYCoord { get; set; }

	/// <summary>
	/// Positive for a north-up image, because Create stores the negated world-file Y scale.
	/// </summary>
	public double Height => ImagePixelHeight * ImageYScale;

	public double Width => ImagePixelWidth * ImageXScale;

	public int ImagePixelWidth { get; set; }

	public int ImagePixelHeight { get; set; }

	public double ImageXScale { get; set; }

	public double ImageYScale { get; set; }

	public override Rect Extent => new Rect(MinimumXCoord, MinimumYCoord, Math.Abs(Width), Height);

	public static WorldFileBased Create(string filename, int utmZone, string utmNs)
	{
		if (string.IsNullOrWhiteSpace(filename))
		{
			throw new ArgumentException($"Parameter was null or empty", "filename");
		}
		if (!File.Exists(filename))
		{
			throw new FileNotFoundException("File doesn't exist (" + filename + ")");
		}
		var filenames = WorldFile.GetWorldFilePathFromImagePath(filename);
		// The first candidate that exists on disk wins, taking the table's extensions before .wld
		// and .world.
		string worldFilename = filenames.FirstOrDefault((string f) => File.Exists(f));
		if (worldFilename == null)
		{
			throw new GeoImageException(Translation._("The file you have specified does not appear to have internal georeference info or an accompanying World File. expected to find one of: ({0})", string.Join(", ", filenames)));
		}
		var writeableBitmap = loadImage(filename);
		WorldFile worldFile = WorldFile.Load(worldFilename);
		// The world-file Y origin is the top edge and its Y scale is negative, so the south edge
		// is the origin plus rows times scale: origin 5000, scale -0.5 and 1000 rows give 4500,
		// and ImageYScale becomes 0.5, for a height of 500.
		var worldFileBased = new WorldFileBased
		{
			ImagePixelHeight = writeableBitmap.PixelHeight,
			ImagePixelWidth = writeableBitmap.PixelWidth,
			ImageXScale = worldFile.XScale,
			ImageYScale = -1.0 * worldFile.YScale,
			MinimumXCoord = worldFile.XOrigin,
			MinimumYCoord = worldFile.YOrigin + writeableBitmap.PixelHeight * worldFile.YScale,
			UtmZone = utmZone,
			UtmNS = utmNs,
			Bitmap = writeableBitmap,
			Name = Path.GetFileNameWithoutExtension(filename)
		};
		string prjFilename = Path.ChangeExtension(filename, ".prj");
		if (File.Exists(prjFilename))
		{
			// A .prj that parses to anything other than a projected system throws
			// NotImplementedException.
			ProjectedCoordinateSystem projectedCoordinateSystem = CoordinateSystemWktReader.Parse(File.ReadAllText(prjFilename)) as ProjectedCoordinateSystem;
			if (projectedCoordinateSystem == null)
			{
				throw new NotImplementedException(Translation._("Maybe this file has a worldfile in spherical coordinates? Tell Dana to make this program able to deal with such animals"));
			}
			string geographicSystemName = projectedCoordinateSystem.GeographicCoordinateSystem.Name.ToUpperInvariant();
			// A zone is read only from WGS84 transverse Mercator. Any other projected system
			// leaves the caller's zone in place for the checks at the end.
			if ((geographicSystemName == "GCS_WGS_1984" || geographicSystemName == "WGS84_/_GEOGRAPHIC" || geographicSystemName == "GCS_GEOGRAPHIC COORDINATE SYSTEM") && projectedCoordinateSystem.Projection.ClassName.ToUpperInvariant() == "TRANSVERSE_MERCATOR")
			{
				if (projectedCoordinateSystem.Authority.ToUpperInvariant() == "EPSG")
				{
					worldFileBased.UtmZone = CommonLib.HelperCode.CoordsConvert.GetUtmZoneFromSRID((int)projectedCoordinateSystem.AuthorityCode);
					worldFileBased.UtmNS = CommonLib.HelperCode.CoordsConvert.GetUtmNSFromSRID((int)projectedCoordinateSystem.AuthorityCode);
				}
				else if (projectedCoordinateSystem.Authority == "")
				{
					// A false northing of 10,000,000 is the UTM southern-hemisphere offset, so it
					// marks S; any other value is taken as N.
					worldFileBased.UtmNS = ((projectedCoordinateSystem.Projection.GetParameter("false_northing").Value == 10000000.0) ? "S" : "N");
					ProjectionParameter projectionParameter = projectedCoordinateSystem.Projection.GetParameter("central_meridian");
					// Zone from the central meridian, with halves rounded away from zero: -117
					// gives -19.5, rounded to -20, so 31 - 20 = 11; 9 gives 1.5, rounded to 2, so
					// 30 + 2 = 32.
					worldFileBased.UtmZone = ((projectionParameter.Value > 0.0) ? (30 + (int)Math.Round(projectionParameter.Value / 6.0, 0, MidpointRounding.AwayFromZero)) : (31 + (int)Math.Round(projectionParameter.Value / 6.0, 0, MidpointRounding.AwayFromZero)));
				}
				else
				{
					throw new InvalidOperationException(Translation._("Can't figure out which zone it's meant to be in. Ask Dana to look at this"));
				}
			}
		}
		else if (worldFile.XOrigin >= -180.0 && worldFile.XOrigin < 180.0 && worldFile.YOrigin >= -90.0 && worldFile.YOrigin < 90.0)
		{
			// A valid caller zone is kept, so the image is projected into that zone rather than
			// the zone of its own origin.
			if (!CommonLib.HelperCode.CoordsConvert.IsUtmZone(worldFileBased.UtmZone))
			{
				worldFileBased.UtmZone = CommonLib.HelperCode.CoordsConvert.GetUtmZone(worldFile.YOrigin, worldFile.XOrigin);
				worldFileBased.UtmNS = CommonLib.HelperCode.CoordsConvert.GetUtmNS(worldFile.YOrigin, worldFile.XOrigin);
			}
			double height = worldFileBased.ImagePixelHeight * worldFileBased.ImageYScale;
			var extent = new Rect(worldFile.XOrigin, worldFile.YOrigin - height, Math.Abs(worldFileBased.ImagePixelWidth * worldFileBased.ImageXScale), height);
			var tuple = BitmapHelpers.TransformLlBitmapToUtm(writeableBitmap, extent, worldFileBased.UtmZone, worldFileBased.UtmNS);
			var utmBitmap = tuple.Item1;
			var utmExtent = tuple.Item2;
			// The bitmap, minimum corner and scales are all replaced from the reprojected result,
			// so Extent reports UTM metres instead of degrees.
			worldFileBased.Bitmap = utmBitmap;
			worldFileBased.MinimumXCoord = utmExtent.X;
			worldFileBased.MinimumYCoord = utmExtent.Y;
			worldFileBased.ImagePixelWidth = utmBitmap.PixelWidth;
			worldFileBased.ImageXScale = utmExtent.Width / utmBitmap.PixelWidth;
			worldFileBased.ImagePixelHeight = utmBitmap.PixelHeight;
			worldFileBased.ImageYScale = utmExtent.Height / utmBitmap.PixelHeight;
		}
		if (!CommonLib.HelperCode.CoordsConvert.IsUtmZone(worldFileBased.UtmZone))
		{
			throw new InvalidOperationException(Translation._("There was an issue parsing the geo reference information for this worldfile. Please send to support for analysis."));
		}
		// A valid caller zone that differs from the detected zone is refused. A caller zone that
		// IsUtmZone rejects accepts whatever zone was detected.
		if (worldFileBased.UtmZone != utmZone && CommonLib.HelperCode.CoordsConvert.IsUtmZone(utmZone))
		{
			throw new InvalidOperationException(Translation._("The file '{0}' seems to be quite far from your existing surface (it's in a different UTM zone). Please tell the support staff if you want this to be supported", filename));
		}
		return worldFileBased;
	}

	/// <summary>
	/// Decodes the image into a frozen WriteableBitmap; freezing makes it read-only and usable from
	/// other threads.
	/// </summary>
	private static WriteableBitmap loadImage(string filename)
	{
		if (string.IsNullOrWhiteSpace(filename))
		{
			throw new ArgumentException($"Parameter was null or empty", "filename");
		}
		if (!File.Exists(filename))
		{
			throw new FileNotFoundException("File doesn't exist (" + filename + ")");
		}
		WriteableBitmap writeableBitmap;
		if (Path.GetExtension(filename).ToUpperInvariant() == ".TIFF" || Path.GetExtension(filename).ToUpperInvariant() == ".TIF")
		{
			using (var fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				// TIFFs are decoded with OnLoad so the pixels are read before the stream closes;
				// only the first frame is kept.
				writeableBitmap = new WriteableBitmap(new TiffBitmapDecoder(fileStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0]);
			}
		}
		else
		{
			BitmapImage bitmapImage = new BitmapImage();
			bitmapImage.BeginInit();
			bitmapImage.UriSource = new Uri(filename, UriKind.RelativeOrAbsolute);
			bitmapImage.EndInit();
			writeableBitmap = new WriteableBitmap(bitmapImage);
		}
		writeableBitmap.Freeze();
		return writeableBitmap;
	}

	/// <summary>
	/// Copies the stored fields, from which Extent follows; the bitmap object is shared.
	/// </summary>
	public override GeoImage Clone()
	{
		return new WorldFileBased
		{
			Name = Name,
			Bitmap = Bitmap,
			MinimumXCoord = MinimumXCoord,
			MinimumYCoord = MinimumYCoord,
			ImagePixelWidth = ImagePixelWidth,
			ImagePixelHeight = ImagePixelHeight,
			ImageXScale = ImageXScale,
			ImageYScale = ImageYScale,
			UtmNS = UtmNS,
			UtmZone = UtmZone
		};
	}
}
