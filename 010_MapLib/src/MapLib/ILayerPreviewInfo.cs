/*
 * Describes a layer for preview and selection by its grower, farm, field, season, layer names,
 * file, index, pixel size and selected state, with change notification.
 */
using CommonLib;
using CommonLib.Models;
using NGettext;
using VelroRa.HelperCode.FileComponents;
using System.ComponentModel;

namespace MapLib
{
    public interface ILayerPreviewInfo : INotifyPropertyChanged
    {
        string GrowerName { get; set; }
        string FarmName { get; set; }
        string LayerName { get; set; }
        string LayerDisplayName { get; set; }
        string FieldName { get; set; }
        string SeasonName { get; set; }
        string Filename { get; set; }
        /// <summary>
        /// Only getter here, so callers can read it but not assign it.
        /// </summary>
        string FilenameShort { get; }
        int LayerIndex { get; set; }
        double PixelSize { get; set; }
        bool IsSelected { get; set; }
    }
}
