/*
 * Uploads surface rasters to a John Deere Operations Center field as map layers, each with a PNG
 * image, a latitude/longitude extent and a ten-band legend. InvalidMessage requires at least one
 * raster. Export then builds one map layer summary from every raster and sends it in a single
 * UploadLayers call to the field's mapLayerSummaries link. JdFieldInfo and JDApi must be set
 * before Export runs, and the four-argument overload sets both. Warning, Error, JDApi and
 * JdFieldInfo raise PropertyChanged only when their value actually changes.
 */
using CommonLib;
using CommonLib.HelperCode;
using ImportExportLib.JDAdaptHelpers;
using ImportExportLib.JDAdaptHelpers.jdCalls;
using ImportExportLib.JDApiHelper;
using JdEicHelpers;
using JohnDeereInterface;
using JohnDeereInterface.Jd.JdStructures;
using JohnDeereInterface.JdEnums;
using JohnDeereInterface.JdStructures;
using MapLib;
using Newtonsoft.Json;
using PropertyChanged;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    public class UploadToJD_Layer_Export : INotifyPropertyChanged, IExport, IExportJohnDeereOperationsCenter
    {
        #region Supported Data Types

        /// <summary>
        /// Only images are accepted here; rasters, linework, guidance lines, markers and survey
        /// points are all reported as unsupported.
        /// </summary>
        public bool SupportsRasters => false;
        public bool SupportsImages => true;

        public IEnumerable<SurfaceLayerTypesV2> SupportedRasters => IExportHelpers.AllRasterTypes;
        public bool SupportsLinework => false;
        public bool SupportsGuideLines => false;
        public bool SupportsMarkers => false;
        public bool SupportsSurvey => false;

        public string Name => _("John Deere Operations Center: Surfaces");
        public string Description => _("Allows uploading of surfaces (only) to John Deere Operations Center. "
            + "You will get prompted with where to upload after you click upload in the next step.");
        public string RequiredDescription => _("Requires either a surface.");

        public string Warning
        {
            get => warning;
            set
            {
                // Equal values return early, so bound views get no redundant change notifications.
                if (string.Equals(warning, value)) { return; }
                warning = value;
                OnPropertyChanged(nameof(Warning));
            }
        }
        private string warning;

        public string Error
        {
            get => error;
            set
            {
                if (string.Equals(error, value)) { return; }
                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }
        private string error;
        #endregion

        public JdApiCalls JDApi
        {
            get => jDApi;
            set
            {
                if (Equals(jDApi, value)) { return; }
                jDApi = value;
                OnPropertyChanged(nameof(JDApi));
            }
        }
        private JdApiCalls jDApi;

        public JdFieldItem JdFieldInfo
        {
            get => jdFieldInfo;
            set
            {
                if (Equals(jdFieldInfo, value)) { return; }
                jdFieldInfo = value;
                OnPropertyChanged(nameof(JdFieldInfo));
            }
        }
        private JdFieldItem jdFieldInfo;

        public string InvalidMessage(IEnumerable<RasterStoreFast> rastersOrImages, IEnumerable<PointLabel> pointLabels, IEnumerable<LineworkPath> linework, IEnumerable<LineworkPath> guidanceLines, IEnumerable<XYZPoint> surveyPoints, int utmZone, string utmNS)
        {
            // The shared sanity check runs first, so its message takes priority over the
            // empty-selection message below.
            var r = this.IsValidSanityCheck(rastersOrImages, pointLabels, linework, guidanceLines, surveyPoints, utmZone);
            if (r != null) { return r; }
            if (rastersOrImages == null || !rastersOrImages.Any()) { return _("There aren't any rastersOrImages selected to be uploaded"); }
            return null;
        }

        public bool Export(string fileName, IEnumerable<RasterStoreFast> rastersOrImages, IEnumerable<PointLabel> markers = null, IEnumerable<LineworkPath> linework = null, IEnumerable<LineworkPath> guidanceLines = null,
            IEnumerable<XYZPoint> surveyPoints = null, int utmZone = 0, string utmNS = null, ProgressChangedEventHandler progressChanged = null, System.Threading.CancellationToken token = new System.Threading.CancellationToken())
        {
            // The telemetry scope records the field name and path and the item counts, and every
            // early exit sets Success to false before leaving.
            using (var trans = Telemetry.TrackFunction("JD", "Upload_LayerImage", token,
                ("layers", JdFieldInfo?.Name), ("fileName", fileName), ("Raster count", rastersOrImages?.Count()),
                ("SelectedFieldFullPath", ImportExportLib.JDApiHelper.JDApiHelper.ReadFieldFullPath(JdFieldInfo)),
                ("Linework count", linework?.Count()), ("GuidanceLines count", guidanceLines?.Count()), ("SurveyPoints count", surveyPoints?.Count())))
            {
                if (!this.IsValid(rastersOrImages, markers, linework, guidanceLines, surveyPoints, utmZone, utmNS)) { trans.Success = false; return false; }
                if (JdFieldInfo == null) { trans.Success = false; throw new InvalidDataException("JdFieldInfo was unset."); }
                if (JDApi == null) { trans.Success = false; throw new InvalidDataException("JDApi was unset."); }

                // The field's mapLayerSummaries link is the upload target, so a field without that
                // link cannot receive layers.
                var createRes = JdFieldInfo.Links.Where(l => l.Rel == "mapLayerSummaries").FirstOrDefault();
                if (createRes == null) { trans.Success = false; throw new InvalidDataException("JdFieldInfo has no mapLayerSummaries link."); }
                trans.AddParameter("link", createRes.Uri);

                JdMapLayerSummaryItem mapSumItem = JDApiHelper.JDApiHelper.CreateJdMapLayerSummaryItem();

                

                // This is the color table of the first elevation-model raster; every elevation
                // raster below is given it so all of them share one palette. It is null when no
                // raster is an elevation model.
                var cct = rastersOrImages.FirstOrDefault(r => r.LayerType.SurfaceLayerTypeIsElevationModel())?.ContinuousColorTable;
                // upload raster image as layers
                foreach (RasterStoreFast item in rastersOrImages)
                {
                    JdMapLayerItem mapLayerItem = new JdMapLayerItem();
                    // For example, file name "Farm" and raster "Elevation" give the layer name
                    // "Farm(Elevation)".
                    var layerName = fileName + "(" + item.RasterName + ")";
                    mapLayerItem.title = layerName;

                    // The projected envelope is converted with the raster's own UTM zone; Y and
                    // Height become latitude, and X and Width become longitude.
                    var ll = item.Envelope.ConvertToLL(item.UTMZone, item.UTMNS);
                    mapLayerItem.extent = new JdMapExtentItem
                    {
                        maximumLatitude = ll.Y + ll.Height,
                        maximumLongitude = ll.X + ll.Width,
                        minimumLatitude = ll.Y,
                        minimumLongitude = ll.X
                    };

                    if (item.LayerType.SurfaceLayerTypeIsElevationModel())
                    {
                        // Each elevation raster gets the net Z range of the whole selection, so
                        // their legends share one scale. This changes the statistics and color
                        // table of the raster objects passed in.
                        item.ZStatistics.Minimum = RasterMorphs.CalcNetZRange(rastersOrImages, true).Item1;
                        item.ZStatistics.Maximum = RasterMorphs.CalcNetZRange(rastersOrImages, true).Item2;
                        item.ContinuousColorTable = cct;
                        item.ColorTableList = null;
                    }
                    var max = (double)item.ZStatistics.Maximum;
                    var min = (double)item.ZStatistics.Minimum;

                    mapLayerItem.legends = new JdMapLayerItem.Legends { unitId = "Data", ranges = new List<JdMapLayerItem.Legends.Range>() };
                    var itemColorTable = item.ContinuousColorTable;
                    // RGB layers and rasters with no Z statistics keep an empty list of legend
                    // ranges.
                    if (item.LayerType != SurfaceLayerTypesV2.RGB && item.ZStatistics.Count > 0)
                    {
                        // The range is split into ten equal bands. For example, min 100 and max
                        // 150 give bands 5 wide: [100,105), [105,110) up to [145,150].
                        var Range = max - min;
                        int nrCategories = 10;
                        var Categories = new double[nrCategories, 3];
                        for (int cati = 0; cati < nrCategories; cati++)
                        {
                            var Clow = min + (Range / nrCategories) * cati;
                            var Chigh = min + (Range / nrCategories) * (cati + 1);
                            Categories[cati, 0] = Clow;
                            Categories[cati, 1] = Chigh;
                            Categories[cati, 2] = 0; //housekeeping
                        }
                        // Only non-null cells are counted, and this total is the denominator for
                        // each band's percent.
                        double othercat = 0; // how many data points have a value
                        for (int rn = 0; rn < item.Grid.GetLength(0); rn++)
                        {
                            for (int c = 0; c < item.Grid.GetLength(1); c++)
                            {
                                var val = item.Grid[rn, c];
                                if (val != item.NullValue)
                                {
                                    othercat += 1;
                                    for (int catn = 0; catn < nrCategories; catn++)
                                    {
                                        // Bands are half-open except the last, which also takes
                                        // values equal to max, so in the example above 150 lands
                                        // in band 9 and is counted once.
                                        if (val >= Categories[catn, 0] && (val < Categories[catn, 1] || (catn == nrCategories - 1 && val <= max)))
                                        {
                                            Categories[catn, 2] += 1; //count number of data that fits
                                        }
                                    }
                                }
                            }
                        }

                        for (int catn = 0; catn < nrCategories; catn++)
                        {

                            var legend = new JdMapLayerItem.Legends.Range();

                            // Band catn averages table entries catn*25 through catn*25+24, so each
                            // color channel needs at least 250 entries or GetRange throws.
                            int colorsPerCategory = 25;
                            var reds = itemColorTable.ColorTableRed.ToList().GetRange(catn * colorsPerCategory, colorsPerCategory);
                            var greens = itemColorTable.ColorTableGreen.ToList().GetRange(catn * colorsPerCategory, colorsPerCategory);
                            var blues = itemColorTable.ColorTableBlue.ToList().GetRange(catn * colorsPerCategory, colorsPerCategory);
                            // The byte casts truncate the channel averages, so an average of 127.9
                            // becomes 127.
                            Color color = Color.FromRgb((byte)reds.Average(r => r), (byte)greens.Average(g => g), (byte)blues.Average(b => b));

                            // Band edges are converted from meters to the chosen length unit and
                            // rounded to two decimals.
                            legend.label = Math.Round(Units.Meters2ChosenLengthUnits(Categories[catn, 0]), 2).ToString() + " to " + Math.Round(Units.Meters2ChosenLengthUnits(Categories[catn, 1]), 2).ToString() + Units.CurrentLengthUnitAbbreviation();
                            // The color is written as #RRGGBB; for example, R=255, G=128, B=0
                            // gives "#FF8000".
                            legend.hexColor = "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
                            // This is the band's share of the non-null cells, rounded to three
                            // decimals; for example, 120 of 1000 cells gives 0.12.
                            legend.percent = Math.Round(Categories[catn, 2] / (double)othercat, 3);
                            mapLayerItem.legends.ranges.Add(legend);
                        }
                    }

                    mapLayerItem.resource = new JdMapLayerItem.LayerResource
                    {
                        metadata = new List<JdMapLayerItem.LayerResource.Metadata>()
                    };
                    // The metadata entry names the image file after the layer.
                    mapLayerItem.resource.metadata.Add(new JdMapLayerItem.LayerResource.Metadata { name = layerName, value = $"{layerName}.png" });

                    mapLayerItem.resource.mimeType = "image/png";
                   
                    // Only the bitmap stream is used, and the four out values are discarded. The
                    // stream is disposed once its bytes have been base64 encoded.
                    using (var resStream = item.GetLlBitmapFromRasterStore(out var _, out var _, out var _, out var _))
                    {
                        mapLayerItem.resource.rawDataBase64 = Convert.ToBase64String(resStream.ToArray());
                    }

                    mapSumItem.mapLayers.Add(mapLayerItem);
                }

                // The timestamp is local time, not UTC.
                mapSumItem.dateCreated = DateTime.Now;
                mapSumItem.text = "Created in " + CommonLib.Telemetry.ApplicationName.Description();

                string TwoStep2DataTypeId = "48600657-ec4d-4b3d-bec0-f23d67d9b9a9";

                // All layers go up together in one call, and true is returned once this call
                // returns.
                JDApi.Resources.UploadLayers(createRes.Uri, mapSumItem, TwoStep2DataTypeId);


                return true;
            }
        }

        public bool Export(string fileName, IEnumerable<RasterStoreFast> rasters, JdFieldItem jdFieldInfo, JdApiCalls jdApi)
        {
            // Both values stay on the instance, so later calls on the same object reuse them
            // unless they are set again.
            JdFieldInfo = jdFieldInfo;
            JDApi = jdApi;
            return Export(fileName, rasters);
        }


        public void ExportToTempFolder(IEnumerable<RasterStoreFast> rasters = null, IEnumerable<PointLabel> markers = null,
            IEnumerable<LineworkPath> lineworks = null, IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null,
            int utmZone = -1, string utmNS = null)
        {
            throw new NotImplementedException();
        }
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call skips raising the event when nothing is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
