/*
 * Raster image formats that can be named: TIFF, PNG, GIF, JPEG and BMP.
 */
namespace GeoImageLib.Vec2Image;

public enum ImageFormat
{
	TIFF,
	PNG,
	GIF,
	JPEG,
	BMP
}
