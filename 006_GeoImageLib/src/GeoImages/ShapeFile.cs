using CommonLib.Models;
using System.Windows;
using GeoAPI;
using ProjNet.CoordinateSystems;
using ProjNet.Converters.WellKnownText;
using NGettext.Wpf;
using CommonLib.HelperCode;

namespace GeoImageLib.GeoImages;

internal class ShapeFile : GeoImage
{
	public override GeoImage Clone()
	{
		return new ShapeFile
		{
			Name = Name,
			Bitmap = Bitmap,
			Extent = Extent,
			UtmNS = UtmNS,
			UtmZone = UtmZone
		};
	}
}
