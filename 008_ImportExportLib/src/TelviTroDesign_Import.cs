/*
 * Parses a comma-separated text file into two rasters. The first line must match a fixed
 * seven-column header, and data rows start at the third non-empty line. Rows with usable
 * coordinates and three numbers become points, and a Code field starting with 1SPACING changes the
 * grid spacing. The mean of the points sets or checks the UTM zone, and the points are converted
 * to UTM. The fourth-column and cut/fill values are then passed to SurfaceCreation, and its first
 * two results are tagged as plane of best fit and cut/fill.
 */
using CommonLib;
using CommonLib.HelperCode;
using MapLib;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using static NGettext.Wpf.Translation;

namespace ImportExportLib {
    public class TelviTroDesign_Import: ImportBase, IImportSingleFile {
        public TelviTroDesign_Import(): base(()=>_("TelviTro Design"), "TelviTroDesign", false, true, false, false) {
        }

        public static string DefaultExtension => ".agd";
        public static string DefaultFileDialogFilter => "AGPS Design File export (.agd)|*.agd";

        public string Extension => DefaultExtension;
        public string FileDialogFilter => DefaultFileDialogFilter;

        public override string Description => _("Brings in an AGPS file's surfaces. Will bring in a design and cut/fill which will be used to work out the elevation surface");

        internal override async Task<ImportResults> ImportInternal(string path, Tracker tracker, ProgressChangedEventHandler progressChanged = default, CancellationToken cancellationToken = default) {
            // This default is used unless a 1SPACING code in the data replaces it.
            double spacing = 15;

            string fileContents = await FileHelpers.ReadAllTextAsync(path);
            if (string.IsNullOrEmpty(fileContents)) {
                tracker.Success = false;
                return ImportResults.Error(_("What? - The file {0} was empty!", path));
            }
            // Splits on every newline style and drops empty entries, so blank lines vanish and
            // line indexes count only non-empty lines.
            string[] lines = fileContents.Split(new[] { Environment.NewLine, "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
            if(!headerLineIsWellFormed(lines[0])) {
                tracker.Success = false;
                return ImportResults.Error(_("The file {0} did not have an appropriate header line!", path)+" - '"+lines[0]+"'");                
            }
            int lineCound = lines.Length; 
            // With two or fewer lines nothing is left to read, because the loop below starts at
            // index 2 and never reads the second line.
            if(lineCound <= 2) {
                tracker.Success = false;
                return ImportResults.Error(_("The file {0} does not have any non MB data lines! - Number of lines = {1}", path, lineCound));                     
            }
            string[] columns = lines[0].Split(',');
            List<MultiXYZPoint<double>> ll = new List<MultiXYZPoint<double>>();
            for(int i=2; i<lineCound; i++) {
                string[] parts = lines[i].Split(',');
                if(parts.Length == 7) {
                    if(
                        parts[5].Trim().StartsWith("1SPACING",StringComparison.InvariantCultureIgnoreCase)
                    ) {
                        // The text after the prefix is parsed. For example "1SPACING 5" leaves "
                        // 5", which NumberStyles.Float accepts as 5. If parsing fails, TryParse
                        // writes 0 into spacing. A later spacing row overrides an earlier one.
                        double.TryParse(parts[5].Trim().Substring("1SPACING".Length), NumberStyles.Float, CultureInfo.InvariantCulture, out spacing);
                    }
                }
                // A row is kept only if it has exactly seven fields, a latitude within ±90 and a
                // longitude within ±180, neither exactly zero, and numeric third, fourth and fifth
                // fields. Other rows are skipped silently.
                if(parts.Length == 7 && double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lon) && lat >= -90 && lat <= 90 && lon >= -180 && lon <= 180 && lat != 0 && lon != 0 && double.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double proposedElev) && double.TryParse(parts[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double existingElev) && double.TryParse(parts[4].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double cutFill)) {
                    MultiXYZPoint<double> thisLine = new MultiXYZPoint<double>(lon, lat, new List<double> { proposedElev, existingElev, cutFill });
                    ll.Add(thisLine);
                }
            }
            if(ll.Count <= 0) {
                tracker.Success = false;
                return ImportResults.Error(_("The file {0} does not have any points. That is not what we were expecting.",path));
            }

            // The centre is the plain mean of the longitudes (X) and latitudes (Y) in degrees, and
            // it is used only to choose or check the zone.
            Point centre = new Point(ll.Select(p => p.X).Average(), ll.Select(p => p.Y).Average());
            if (!UtmManager.SetUTMZoneIfRequired(centre)) {
                tracker.Success = false;
                return ImportResults.Error(_("The points are too far from the current data."));
            }
            byte uTMZone = UtmManager.UTMZone;
            string uTMNS = UtmManager.UTMNS;
            for (int i = 0; i < ll.Count; i++) {
                // Every point is converted with the zone current after the check above, which may
                // not be the zone that contains the centre.
                Point pt = CoordsConvert.ConvertLlToUtm(new Point(ll[i].X, ll[i].Y), uTMZone);
                // Replaces each point with its UTM X and Y while keeping all three stored values
                // in their original order.
                ll[i] = new(pt.X, pt.Y, new List<double> { ll[i].Z[0], ll[i].Z[1], ll[i].Z[2] });
            }
            // The buffer is twice the spacing, so the default of 15 gives 30, and a spacing that
            // failed to parse gives 0.
            double boundaryBuffer = 2 * spacing;
            MultiPointsStore points = new MultiPointsStore () { UTMZone = UtmManager.UTMZone, UTMNS = UtmManager.UTMNS };
            foreach(MultiXYZPoint<double> thisLine in ll) {
                // Only the fourth-column value (header "Elevation Proposed(m)") and the cut/fill
                // value are used for surfaces. The third-column value is not used.
                points.AddPoint(new MultiXYZPoint<double>(thisLine.X,thisLine.Y,new List<double> { thisLine.Z[1], thisLine.Z[2] }));
            }
            List<RasterStoreFast> surfaces = new SurfaceLib.HelperCode.SurfaceCreation(2.0, boundaryBuffer, 0.0, SurfaceLib.HelperCode.SurfaceMethod.Extreme).CreateSurfaces(points, cancellationToken).ToList();
            // The code treats the first result as the surface built from the first stored value
            // and the second as cut/fill, and it sets their layer types to match.
            RasterStoreFast raster1 = surfaces[0];
            raster1.LayerType = SurfaceLayerTypesV2.WorkingDataPlaneOfBestFit;
            RasterStoreFast raster2 = surfaces[1];
            raster2.LayerType = SurfaceLayerTypesV2.WorkingDataCutFill;
            ImportResults results = new ImportResults {
                Rasters = new RasterStoreFast[2] { raster1, raster2 }.Select(r => new ImportRasterLayer(r.LayerType, r)).ToList()
            };
            return results;
        }
        /// <summary>
        /// Each of the seven columns is trimmed and compared case-insensitively. An extra or
        /// missing column fails the check.
        /// </summary>
        static bool headerLineIsWellFormed(string headerLine) {
            string[] columns = headerLine.Split(',');
            if(columns.Length == 7 && string.Compare(columns[0].Trim(),"Latitude (deg)", StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(columns[1].Trim(), "Longitude (deg)", StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(columns[2].Trim(), "Elevation Existing(m)", StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(columns[3].Trim(), "Elevation Proposed(m)", StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(columns[4].Trim(), "CutFill(m)", StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(columns[5].Trim(), "Code", StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(columns[6].Trim(), "Comments", StringComparison.OrdinalIgnoreCase) == 0) {
                return true;
            }
            return false;
        }
    }
}
