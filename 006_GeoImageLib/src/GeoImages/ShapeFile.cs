/*
 * GeoImage variant with no behaviour of its own beyond Clone, which copies the five base
 * properties and shares the same bitmap object.
 */
using CommonLib.Models;
using System.Windows;
using ProjNet.CoordinateSystems;
using ProjNet.IO.CoordinateSystems;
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
