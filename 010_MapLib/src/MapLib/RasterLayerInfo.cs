/*
 * Plain property bag for one raster layer: grower, farm, field, layer and season labels, a
 * location and area, plus the source file, channel index and pixel dimensions.
 */
using System.Windows;

namespace MapLib
{
    public class RasterLayerInfo
    {
        public string Grower { get; set; }
        public string Farm { get; set; }
        public string Field { get; set; }
        public string LayerName { get; set; }
        public string Season { get; set; }
        public Point Location { get; set; }
        public uint Area { get; set; }

        public string Filename { get; set; }
        public int ChannelIndex { get; set; }
        public double PixelWidth { get; set; }
        public double PixelHeight { get; set; }       
    }
}
