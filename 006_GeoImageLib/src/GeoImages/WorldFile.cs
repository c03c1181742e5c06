/*
 * Reads the six-number world file that georeferences a raster image, and finds that file beside
 * the image. The extension table maps each image type to its usual world-file extensions. It
 * drives both the generation of candidate paths and CanProcess, and both match extensions
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using CommonLib.HelperCode;
using NGettext.Wpf;

namespace GeoImageLib.GeoImages;

public class WorldFile
{
	private static readonly Dictionary<string, string[]> KNOWNIMAGEEXTENSIONS = new Dictionary<string, string[]>
	{
		{
			".tiff",
			new string[1] { ".tfw" }
		},
		{
			".tif",
			new string[1] { ".tfw" }
		},
		{
			".jpg",
			new string[2] { ".jgw", ".jpw" }
		},
		{
			".jpeg",
			new string[2] { ".jgw", ".jpw" }
		},
		{
			".png",
			new string[2] { ".pnw", ".pgw" }
		},
		{
			".gif",
			new string[1] { ".gfw" }
		},
		{
			".bmp",
			new string[1] { ".bpw" }
		}
	};

	public double XScale { get; private set; }

	public double YRotation { get; private set; }

	public double XRotation { get; private set; }

	public double YScale { get; private set; }

	public double XOrigin { get; private set; }

	public double YOrigin { get; private set; }

	public static WorldFile Load(string filename)
	{
		return ParseWorldFile(File.ReadAllLines(filename));
	}

	/// <summary>
	/// Lines are read in standard world-file order: x pixel size, the two rotation terms, y pixel
	/// size, then the x and y of the upper-left pixel. The invariant culture means the decimal
	/// separator is a period. Fewer than six lines throws, and extra lines are ignored.
	/// </summary>
	public static WorldFile ParseWorldFile(string[] worldFileLines)
	{
		return new WorldFile
		{
			XScale = Convert.ToDouble(worldFileLines[0], CultureInfo.InvariantCulture),
			YRotation = Convert.ToDouble(worldFileLines[1], CultureInfo.InvariantCulture),
			XRotation = Convert.ToDouble(worldFileLines[2], CultureInfo.InvariantCulture),
			YScale = Convert.ToDouble(worldFileLines[3], CultureInfo.InvariantCulture),
			XOrigin = Convert.ToDouble(worldFileLines[4], CultureInfo.InvariantCulture),
			YOrigin = Convert.ToDouble(worldFileLines[5], CultureInfo.InvariantCulture)
		};
	}

	/// <summary>
	/// Returns null, not an empty sequence, for an extension missing from the table. Otherwise it
	/// returns a lazy list of paths in the same folder; for photo.JPG that is photo.jgw, photo.jpw,
	/// photo.wld and photo.world.
	/// </summary>
	public static IEnumerable<string> GetWorldFilePathFromImagePath(string filename)
	{
		string text = Path.GetExtension(filename).ToLowerInvariant();
		if (!KNOWNIMAGEEXTENSIONS.ContainsKey(text))
		{
			return null;
		}
		return from extensionForWorldFile in KNOWNIMAGEEXTENSIONS[text].Concat(new string[2] { ".wld", ".world" })
			select Path.ChangeExtension(filename, extensionForWorldFile);
	}

	public static bool CanProcess(string filename)
	{
		string key = Path.GetExtension(filename).ToLowerInvariant();
		return KNOWNIMAGEEXTENSIONS.ContainsKey(key);
	}
}
