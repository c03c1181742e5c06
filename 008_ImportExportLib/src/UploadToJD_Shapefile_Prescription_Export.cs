/*
 * Uploads a prescription shapefile to a John Deere Operations Center field as a map layer. The
 * calls must come in order. ExportToTempFolder rebuilds the temp folder, writes the shapefile
 * through the inherited Export at TempFileName, and stores the zones in the static ZonesForUpload.
 * The Export overload taking field and API objects then sets them and calls the upload Export.
 * That method builds a map layer summary with an extent, a legend from ZonesForUpload and a zip of
 * the temp folder, and sends it.
 */
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using CommonLib.HelperCode;
using ImportExportLib.DotSpatial;
using ImportExportLib.JDApiHelper;
using JohnDeereInterface;
using JohnDeereInterface.Jd.JdStructures;
using MapLib;
using NGettext.Wpf;
using Newtonsoft.Json;
using PropertyChanged;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ImportExportLib
{
    [AddINotifyPropertyChangedInterface]
    public class UploadToJD_Shapefile_Prescription_Export : Shapefile_Prescription_Export, IExportJohnDeereOperationsCenter
    {
        public UploadToJD_Shapefile_Prescription_Export()
        {
            CacheUtil.RestoreFromCache(this);
        }

        public override string Name => Translation._("John Deere Operations Center: Shapefile RX (Prescription)");

        public override string Description => Translation._("Upload surface as prescription file");

        /// <summary>
        /// A fixed name inside the upload temp folder, so ExportToTempFolder writes the same file
        /// that Export checks for.
        /// </summary>
        public string TempFileName => Path.Combine(GlobalProperties.ShapefilePrescriptionUploadTempFolder, $"shapefilePrescription.shp");

        private JDAdaptHelpers.jdCalls.JdApiCalls pJDApi;

        public JDAdaptHelpers.jdCalls.JdApiCalls JDApi
        {
            get => pJDApi;
            set
            {
                if (Equals(pJDApi, value))
                { return; }
                pJDApi = value;
            }
        }

        private JdFieldItem pJdFieldInfo;

        public JdFieldItem JdFieldInfo
        {
            get => pJdFieldInfo;
            set
            {
                if (Equals(pJdFieldInfo, value))
                { return; }
                pJdFieldInfo = value;
            }
        }

        /// <summary>
        /// Static, so it is shared by all instances. Export reads whatever zones the last
        /// ExportToTempFolder stored, and the value is null after a failed temp export.
        /// </summary>
        public static IList<ZoneInfo> ZonesForUpload { get; set; }

        public bool Export(string fileName, RasterStoreFast raster, JdFieldItem jdFieldInfo, JDAdaptHelpers.jdCalls.JdApiCalls jdApi)
        {
            JdFieldInfo = jdFieldInfo;
            JDApi = jdApi;
            // Delegates with the default cancellation token once the field and API objects are
            // set.
            return Export(fileName, raster);
        }

        public bool Export(string fileName, RasterStoreFast raster, System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
        {

            using (var tracker = CommonLib.Telemetry.TrackFunction("JD", "Upload_ShapefileRX", token, ("layers", raster.LayerType), ("fileName", fileName), ("SelectedFieldFullPath", JDApiHelper.JDApiHelper.ReadFieldFullPath(JdFieldInfo))))
            {
                // The shapefile must already be in the temp folder from ExportToTempFolder.
                // Otherwise Error is set and false is returned without contacting the API.
                if (!File.Exists(TempFileName))
                {
                    Error = Translation._("Failed to create shapefile");
                    tracker.Success = false;
                    return false;
                }

                // A missing field or API object throws instead of returning false, after marking
                // the telemetry as failed.
                if (JdFieldInfo == null)
                {
                    tracker.Success = false;
                    throw new InvalidDataException("JdFieldInfo was unset.");
                }
                if (JDApi == null)
                {
                    tracker.Success = false;
                    throw new InvalidDataException("JDApi was unset.");
                }

                // The upload URI comes from the field's link whose Rel is mapLayerSummaries; the
                // first match is used.
                JdLink jdLink = JdFieldInfo.Links.Where(l => l.Rel == "mapLayerSummaries").FirstOrDefault();
                if (jdLink == null)
                {
                    tracker.Success = false;
                    throw new InvalidDataException("JdFieldInfo has no mapLayerSummaries link.");
                }
                tracker.AddParameter("link", jdLink.Uri);

                JdMapLayerSummaryItem jdMapLayerSummaryItem = JDApiHelper.JDApiHelper.CreateJdMapLayerSummaryItem();
                JdMapLayerItem jdMapLayerItem = new JdMapLayerItem();

                jdMapLayerItem.title = fileName;

                jdMapLayerItem.filename = fileName;

                // The raster envelope is converted from its own UTM zone to latitude/longitude. X
                // and Y are the minimum longitude and latitude, and adding width and height gives
                // the maxima.
                var extent = raster.Envelope.ConvertToLL(raster.UTMZone, raster.UTMNS);

                jdMapLayerItem.extent = new JdMapExtentItem
                {
                    maximumLatitude = extent.Y + extent.Height,
                    maximumLongitude = extent.X + extent.Width,
                    minimumLatitude = extent.Y,
                    minimumLongitude = extent.X
                };

                jdMapLayerItem.legends = new JdMapLayerItem.Legends()
                {
                    unitId = "Data",
                    ranges = new List<JdMapLayerItem.Legends.Range>()
                };


                // Each zone's percent is its share of the summed area, rounded to three decimals;
                // areas 30 and 70 give 0.3 and 0.7. A null ZonesForUpload makes this loop throw.
                foreach (var rawZone in ZonesForUpload)
                {
                    var zone = new JdMapLayerItem.Legends.Range
                    {
                        label = rawZone.Value,
                        hexColor = rawZone.HexColorString,
                        percent = Math.Round(rawZone.Area / ZonesForUpload.Sum(z => z.Area), 3)
                    };
                    jdMapLayerItem.legends.ranges.Add(zone);
                }

                var layerResource = new JdMapLayerItem.LayerResource()
                {
                    metadata = new List<JdMapLayerItem.LayerResource.Metadata>()
                };
                // The metadata entry named fileName points at the same zip name that
                // newZipFileName uses below.
                layerResource.metadata.Add(new JdMapLayerItem.LayerResource.Metadata()
                {
                    name = fileName,
                    value = fileName + ".zip"
                });

                layerResource.mimeType = "application/zip";

                var newZipFileName = Path.Combine(GlobalProperties.ShapefilePrescriptionUploadTempFolder, fileName + ".zip");
                using (Ionic.Zip.ZipFile archive = new Ionic.Zip.ZipFile())
                {
                    // The file list is read before the zip is saved, so the archive holds the
                    // shapefile parts already in the temp folder and not the zip itself. Every
                    // file is placed under an Rx folder inside the zip.
                    DirectoryInfo d = new DirectoryInfo(GlobalProperties.ShapefilePrescriptionUploadTempFolder);
                    FileInfo[] Files = d.GetFiles("*.*", SearchOption.TopDirectoryOnly);
                    var name = "Rx";
                    _ = archive.AddDirectoryByName(name);
                    for (int i = 0; i < Files.Length; i++)
                    {
                        _ = archive.AddFile(Files[i].FullName, name);
                    }

                    archive.Save(newZipFileName);
                }

                // The whole zip is read into memory and sent Base64-encoded in the resource,
                // matching the application/zip mime type.
                using (FileStream fs = new FileStream(newZipFileName, FileMode.Open, FileAccess.Read))
                {
                    byte[] inFile = new byte[fs.Length];
                    fs.Read(inFile, 0, System.Convert.ToInt32(fs.Length));
                    layerResource.rawDataBase64 = System.Convert.ToBase64String(inFile);
                }

                jdMapLayerItem.resource = layerResource;   

                jdMapLayerSummaryItem.mapLayers.Add(jdMapLayerItem);

                // Local time of the upload.
                jdMapLayerSummaryItem.dateCreated = DateTime.Now;
                jdMapLayerSummaryItem.text = "Created in " + CommonLib.Telemetry.ApplicationName.Description();

                string orgId = "YOUR_ORGANIZATION_ID";
                // True is returned once UploadLayers returns without throwing.
                JDApi.Resources.UploadLayers(jdLink.Uri, jdMapLayerSummaryItem, orgId);
                return true;
            }
        }

        public void ExportToTempFolder(IEnumerable<RasterStoreFast> rasters = null, IEnumerable<PointLabel> markers = null, IEnumerable<LineworkPath> lineworks = null, IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null, int utmZone = -1, string utmNS = null)
        {
            // Deleting and recreating the folder leaves only this export's files, which the upload
            // then zips wholesale.
            if (Directory.Exists(GlobalProperties.ShapefilePrescriptionUploadTempFolder))
            {
                Directory.Delete(GlobalProperties.ShapefilePrescriptionUploadTempFolder, true);
            }
            Directory.CreateDirectory(GlobalProperties.ShapefilePrescriptionUploadTempFolder);
            // Resolves to the inherited Export taking these collections, which writes the
            // shapefile at TempFileName.
            if (!Export(TempFileName, rasters, markers, lineworks, guidanceLines, surveyPoints, utmZone, utmNS))
            {
                // The shared zones are cleared before throwing, so a later upload cannot build its
                // legend from zones of an earlier export.
                ZonesForUpload = null;
                throw new NotImplementedException("Failed to create shapefile RX");
            }
            // Zones is inherited; its value after the successful export is kept for the upload's
            // legend.
            ZonesForUpload = Zones;
        }
    }
}
