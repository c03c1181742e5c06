/*
 * An imported surface that pairs a raster with a layer type. It is named after the type's
 * description or the translated word Surface, and its extent is the raster's envelope.
 */
using System.Windows;
using CommonLib.HelperCode;
using MapLib;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
  public class ImportRasterLayer : ImportLayer
  {
    public ImportRasterLayer() { }

    public ImportRasterLayer(SurfaceLayerTypesV2 layerType) : base(layerType.Description())
    {
      RasterType = layerType;
    }

    /// <summary>
    /// This constructor leaves RasterType at its default value.
    /// </summary>
    public ImportRasterLayer(RasterStoreFast raster) :base(_("Surface"))
    {
      Raster = raster;
    }

    public ImportRasterLayer(SurfaceLayerTypesV2 layerType, RasterStoreFast raster) :base(layerType.Description())
    {
      RasterType = layerType;
      Raster = raster;
      // The raster's own LayerType is overwritten here so that the raster and this layer agree on
      // the type.
      raster.LayerType = layerType;
    }

    private RasterStoreFast _raster;

    public RasterStoreFast Raster
    {
      get => _raster;
      internal set
      {
        if(Equals(_raster, value))
          return;
        _raster = value;
      }
    }

    private SurfaceLayerTypesV2 _rasterType;
    public SurfaceLayerTypesV2 RasterType
    {
      get => _rasterType;
      set
      {
        if(_rasterType == value)
          return;
        _rasterType = value;
      }
    }

    public override Rect Extent => Raster.Envelope;
  }
}
