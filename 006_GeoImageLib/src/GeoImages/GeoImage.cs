/*
 * Abstract base for a georeferenced raster: a named bitmap with an extent, a UTM zone and a
 * hemisphere letter, where each subclass supplies its own Clone.
 */
using CommonLib.Models;
using System.Windows;
using ProjNet.CoordinateSystems;
using ProjNet.IO.CoordinateSystems;
using System.Windows.Media.Imaging;
using NGettext.Wpf;
using CommonLib.HelperCode;

namespace GeoImageLib.GeoImages;

public abstract class GeoImage : IHasUtmZoneUtmNS, IHasUtmZone, IHasUtmNS
{
	public string Name { get; set; }
	public BitmapSource Bitmap { get; set; }
	public virtual Rect Extent { get; set; }
	public string UtmNS { get; set; }
	public int UtmZone { get; set; }

	public abstract GeoImage Clone();
}
