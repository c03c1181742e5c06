/*
 * Converters used by the export wizard. TrueIf takes an export layer as the bound value and an
 * export format as the converter parameter. It decides whether the format can accept the layer,
 * based on the layer's data type and the format's support flags. UploadIconVisible shows or
 * collapses an icon depending on whether the bound export format implements the John Deere
 * Operations Center interface.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows.Data;

using CommonLib.HelperCode;
using ImportExportLib;
using MapLib;
using System.Windows;
using WelveRix.Views;

namespace WelveRix.Views.WizardPages
{
    /// <summary>
    /// when this occupies the ValidIcon, it will actually perform a conversion that checks to make sure that the writer/exportType can use this exportlayer
    /// </summary>
    [ValueConversion(typeof(ExportLayer), typeof(bool))]
    public class TrueIf : IValueConverter
    {
        public static TrueIf LayerIsPermitted { get; } = new TrueIf();

        /// <summary>
        /// A missing format or layer yields false, which leaves the layer disabled.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var exportType = parameter as IExport;
            if (exportType == null)
            {
                return false;
            }

            var layer = value as ExportLayer;
            if (layer == null)
                return false;
            return ShouldLayerBeEnabled(layer, exportType);
        }

        /// <summary>
        /// The checks run in a fixed order, and the first one that matches decides the result. The
        /// linework flag is tested before any data type, so a linework layer never reaches the
        /// raster or marker rules. Data that matches no rule, or null data, is rejected.
        /// </summary>
        public static bool ShouldLayerBeEnabled(ExportLayer layer, IExport exportType)
        {
            if (layer.Data == null)
                return false;

            if (layer.DataIsLinework)
            {
                //prevent export of the boundary layer to an iDitch project
                if (exportType is iDitchProject_Export && layer.Name == WizardPageExport_Vellezo._boundaryLayerName)
                    return false;

                return exportType.SupportsGuideLines || exportType.SupportsLinework;
            }

            if (layer.Data is RasterStoreFast)
            {
                // Edited DEM grids need explicit support in SupportedRasters, even when the format
                // has SupportsRasters set. Any other raster is accepted by formats that support
                // either rasters or images.
                if (layer.RasterLayerType == SurfaceLayerTypesV2.EditedDemGrid)
                    return exportType.SupportedRasters.Contains(SurfaceLayerTypesV2.EditedDemGrid);

                return exportType.SupportsRasters || exportType.SupportsImages;
            }

            if (layer.Data is PointLabel)
            {
                return exportType.SupportsMarkers;
            }

            if (layer.Data is ObservableCollection<XYZPoint>)
            {
                return exportType.SupportsSurvey;
            }

            // Data that can only be written as KML is accepted only by the KML exporter.
            if (layer.Data is IExportToKml)
            {
                return exportType is KML_Export;
            }

            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException("ConvertBack");
        }
    }

    public class UploadIconVisible : IValueConverter
    {
        /// <summary>
        /// IfUpload is visible for upload formats and IfNoUpload for the others, so a null or
        /// non-export value shows only the IfNoUpload icon.
        /// </summary>
        public static UploadIconVisible IfUpload = new UploadIconVisible(CommonLib.HelperCode.TrueIf.IsTrue);
        public static UploadIconVisible IfNoUpload = new UploadIconVisible(CommonLib.HelperCode.TrueIf.IsFalse);

        private readonly CommonLib.HelperCode.TrueIf _converter;

        UploadIconVisible(CommonLib.HelperCode.TrueIf converter)
        {
            _converter = converter;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var isUpload = false;
            // The interface is matched by its simple name rather than its type, so any interface
            // with the same name in another namespace or assembly also counts as an upload format.
            var exportType = value as IExport;
           
            if (exportType != null)
                isUpload = exportType.GetType().GetInterfaces().Any(i => i.Name == typeof(IExportJohnDeereOperationsCenter).Name);

            return _converter.Convert(isUpload, parameter) ? Visibility.Visible : Visibility.Collapsed;            
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
