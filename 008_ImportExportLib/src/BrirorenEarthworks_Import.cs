/*
 * Reads a grid file in the format the exporter writes and turns each grid it finds into a raster
 * layer. The XML is deserialized off the calling thread. The UTM zone and hemisphere come from the
 * first grid present, checked in the order cut/fill, plane of best fit, elevation. The working UTM
 * zone is then checked or set, and every raster is reprojected into the zone that is current
 * afterwards.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using CommonLib;
using CommonLib.HelperCode;
using ImportExportLib.DotSpatial;
using ImportExportLib.Models;
using MapLib;
using NGettext.Wpf;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    public class BrirorenEarthworks_Import : ImportBase, IImportSingleFile
    {
        public BrirorenEarthworks_Import() : base(() => _("Briroren Earthworks Grid"), "BrirorenEarthworks", false, true) { }

        public static string DefaultExtension => BrirorenEarthworks_Export.DefaultExtension;
        public static string DefaultFileDialogFilter => BrirorenEarthworks_Export.DefaultFileDialogFilter;
        public string Extension => DefaultExtension;
        public string FileDialogFilter => DefaultFileDialogFilter;
        public override string Description => _("Supports importing surfaces");


        internal override async Task<ImportResults> ImportInternal(string path, Tracker tracker, ProgressChangedEventHandler progressChanged = default, CancellationToken cancellationToken = default) {
            using FileStream stream = File.OpenRead(path);
            // The stream is disposed only when the method returns, so it stays open while the
            // deserialization task reads it.
            BrirorenEarthworksGrid report = await Task.Run(() => stream.Deserialize<BrirorenEarthworksGrid>(progressChanged));
            // A file in which all three grids are null has nothing to import.
            if ((report.CutFillGrid??report.PlaneOfBestFitGrid??report.ElevationGrid)==null) {
                return ImportResults.Error(_("No data could be found"));
            }

            int utmZone = (report.CutFillGrid ?? report.PlaneOfBestFitGrid ?? report.ElevationGrid).UtmZone;
            // Each grid's UtmNS is checked in the same priority order. A null UtmNS on a present
            // grid falls through to the next grid.
            string utmNs = report.CutFillGrid?.UtmNS ?? report.PlaneOfBestFitGrid?.UtmNS ?? report.ElevationGrid.UtmNS;
            if (!UTMManager.IsUtmZone(utmZone)) {
                return ImportResults.Error(_("The data appears to be invalid, it has no UTM information"));
            }
            // Returns false when the file's zone cannot be reconciled with the current data.
            // Otherwise the manager's zone may now differ from the file's zone.
            if (!UtmManager.SetUTMZoneIfRequired(utmZone,utmNs)) {
                return ImportResults.Error(_("Can't import the grids, it's too far away from current data"));
            }
            // Fixed slots are filled in the order cut/fill, elevation, plane of best fit, and the
            // null slots are then dropped. A file holding two grids therefore yields two rasters.
            RasterStoreFast[] rasters = new RasterStoreFast[3] {
                report.CutFillGrid?.ToRasterStore("Serialized Grid", SurfaceLayerTypesV2.WorkingDataCutFill), 
                report.ElevationGrid?.ToRasterStore("Serialized Grid", SurfaceLayerTypesV2.WorkingDataElevation), 
                report.PlaneOfBestFitGrid?.ToRasterStore("Serialized Grid", SurfaceLayerTypesV2.WorkingDataPlaneOfBestFit)
            }.Where(r => r != null).ToArray();

            foreach (RasterStoreFast raster in rasters)
            {
                // Reprojects into the manager's current zone rather than the file's, which matters
                // when existing data had already fixed a different zone.
                raster.ReprojectRaster(UtmManager.UTMZone, UtmManager.UTMNS);
            }
            ImportResults results = new ImportResults {
                Rasters = rasters.Select(raster => new ImportRasterLayer(raster.LayerType, raster)).ToList()
            };
            return results;
        }
    }
}
