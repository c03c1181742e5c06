/*
 * Holds one map layer offered for export, with its data, display details, selection state and
 * raster options. The raster type also controls the depressions-image option. The extension
 * methods pick marker layers, or their point labels, out of a layer sequence.
 */
using CommonLib.HelperCode;
using MapLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace WelveRix.Views.WizardPages
{
    public class ExportLayer : NotifyPropertyChanged
    {
        private SurfaceLayerTypesV2 _rasterLayerType;
        public String Name { get; set; }
        public String ToolTip { get; set; }
        public Object Data { get; set; }
        public Image Icon { get; set; }

        private bool _isSelected;
        public bool IsSelected { get { return _isSelected; } set { setValue(ref _isSelected, value); } }
        public bool DataIsLinework { get; set; } = false;
        private bool _isGuidanceLine = false;
        public bool IsGuidanceLine { get { return _isGuidanceLine; } set { setValue(ref _isGuidanceLine, value); } }

        public SurfaceLayerTypesV2 RasterLayerType
        {
            get => _rasterLayerType;
            // Notifying InclDepressionsImage as well keeps bindings in step, because its getter
            // depends on this value.
            set => setValue(ref _rasterLayerType, value, nameof(RasterLayerType), nameof(InclDepressionsImage));
        }

        /// <summary>
        /// note: raw, private underlying bool-- the actual property InclDepressionsImage (which is the one that should always be called) watches *both* this underlying raw value and RasterLayerType, and returns false whenever RasterLayerType is not an Elevation Model
        /// </summary>
        private bool _inclDepressionsImage = false;
        /// <summary>
        /// note: the actual property InclDepressionsImage is the one that watches *both* the underlying value _inclDepressionsImage and RasterLayerType, and returns false whenever RasterLayerType is not an Elevation Model
        /// </summary>
        public bool InclDepressionsImage { 
            // For example, if the option is set to true while the type is not an elevation model,
            // it reads false. Changing the type back to an elevation model makes it read true
            // again without setting it a second time.
            get => _inclDepressionsImage && TCI.SurfaceLayerTypeIsElevationModel(RasterLayerType);
            set => setValue(ref _inclDepressionsImage, value);
        }
    }

    public static class ExportLayerHelpers
    {
        /// <summary>
        /// Both helpers are lazy and never look at IsSelected, so callers must pass only the layers
        /// they want.
        /// </summary>
        public static IEnumerable<ExportLayer> GetMarkerLayers(this IEnumerable<ExportLayer> layers)
        {
            return layers.Where(l => l.Data is PointLabel);
        }
       
        public static IEnumerable<PointLabel> GetMarkers(this IEnumerable<ExportLayer> selectedLayers)
        {
            return selectedLayers.Select(l => l.Data).OfType<PointLabel>();
        }
    }
}
