/*
 * Writes rasters, markers, linework, guidance lines and survey points to a .tci control file.
 * InvalidMessage checks the inputs for the format's layer rules. Export first gates on
 * IExportHelpers.IsValid, then makes sure there is an elevation raster. When no elevation layer is
 * given, it derives one from design and cut/fill. It uses that raster to fill in missing Z values
 * and to set the project's UTM zone, then converts guidance lines to drain lines and saves a
 * serialisable project.
 */
using CommonLib;
using CommonLib.HelperCode;
using ImportExportLib;
using MapLib;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    public class TCI_Export : INotifyPropertyChanged, IExportSingleFile
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string Warning { get; set; }

        public string Error { get; set; }


        public bool SupportsRasters { get { return true; } }
        public IEnumerable<SurfaceLayerTypesV2> SupportedRasters { get { return IExportHelpers.AllRasterTypes; } }

        public bool SupportsLinework { get { return true; } }

        public bool SupportsMarkers { get { return true; } }

        public bool SupportsGuideLines { get { return true; } }

        public bool SupportsSurvey { get { return true; } }

        public bool SupportsImages { get { return false; } }



        public static string DefaultExtension = ".tci";
        public string Name { get { return _("T3RRA Control File", new object[0] ); } }
        public static string DefaultFileDialogFilter { get { return "TCI files (*" + DefaultExtension + ")|*" + DefaultExtension; } }
        public string FileDialogFilter { get { return DefaultFileDialogFilter; } }
        public string Extension { get { return DefaultExtension; } }
        public string Description { get { return _("A control file used by T3RRA Vellezo, T3RRA Ditch, T3RRA Survey, and T3RRA Levee.", new object[0] ); } }
        public string RequiredDescription { get { return _("Any two of the following surfaces: elevation, cut/fill and design.", new object[0] ); } }

        public string InvalidMessage(IEnumerable<RasterStoreFast> rastersOrImages, IEnumerable<PointLabel> pointLabels, IEnumerable<LineworkPath> linework, IEnumerable<LineworkPath> guidanceLines, IEnumerable<XYZPoint> surveyPoints, int utmZone, string utmNS)
        {
            // Each check returns a message string or null; the first non-null reason is reported
            // and later checks are skipped.
            var invalidReason = IExportHelpers.IsValidSanityCheck(this, rastersOrImages, pointLabels, linework, guidanceLines, surveyPoints, utmZone); //for utmZone
            if (invalidReason != null) { return invalidReason; }

            invalidReason = IExportHelpers.RasterSanityCheck(rastersOrImages, false);
            if (invalidReason != null) { return invalidReason; }

            //Can't export if the following: only one of cut/fill, design or elevation set
            var hasElevation = rastersOrImages.Any(r => r.LayerType == SurfaceLayerTypesV2.Elevation);
            var hasDesign = rastersOrImages.Any(r => r.LayerType == SurfaceLayerTypesV2.MachineDesign);
            var hasCutFill = rastersOrImages.Any(r => r.LayerType == SurfaceLayerTypesV2.CutFill);
            // Counts the distinct kinds present, e.g. elevation plus design gives 1+1+0 = 2 and
            // passes, while cut/fill alone gives 1 and fails; when elevation is absent, this
            // leaves design and cut/fill both present for Export to combine.
            if ((hasElevation?1:0) + (hasDesign ? 1 : 0) + (hasCutFill ? 1 : 0) < 2) { return _("There must be any two of the following layers: design/elevation/cut fill layers", new object[0] ); }

            // Every layer type may appear at most once, so the SingleOrDefault and Single lookups
            // in Export do not meet duplicates.
            foreach (var layerType in (SurfaceLayerTypesV2[])Enum.GetValues(typeof(SurfaceLayerTypesV2)))
            {
                if (rastersOrImages.Count(r => r.LayerType == layerType) > 1) { return _("TCIs only support a single " + layerType.Description()); }
            }

            return null;
        }

        public bool Export(string outputPath, IEnumerable<RasterStoreFast> rastersOrImages = null, IEnumerable<PointLabel> markers = null, IEnumerable<LineworkPath> linework = null, IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null, int utmZone = 0, string utmNS = null,
                               ProgressChangedEventHandler progressChanged = null, CancellationToken token = default(CancellationToken))
        {
            // Returns false without writing anything when the generic validity check fails.
            if (!IExportHelpers.IsValid(this, rastersOrImages, markers, linework, guidanceLines, surveyPoints, utmZone, utmNS)) { return false; }


            // Counts are logged as null for any collection that was not supplied.
            using (var tracker = Telemetry.TrackFunction("TCI Project", "Export", token,
                    ("Raster count",rastersOrImages?.Count()), ("Linework count", linework?.Count()), ("GuidanceLines count", guidanceLines?.Count()), ("SurveyPoints count", surveyPoints?.Count())))
            {
                //Create elevation from design and cut fill, as it's required for all exports
                var elevation = rastersOrImages.SingleOrDefault(r => r.LayerType == SurfaceLayerTypesV2.Elevation);
                // If no elevation layer is present, the Single calls below throw unless exactly
                // one design and one cut/fill raster exist.
                if (elevation == null)
                {
                    var design = rastersOrImages.Single(r => r.LayerType == SurfaceLayerTypesV2.MachineDesign);
                    var cutFill = rastersOrImages.Single(r => r.LayerType == SurfaceLayerTypesV2.CutFill);
                    // The design raster is cloned so the caller's raster is not changed. The
                    // derived elevation is used only for Z lookups and UTM values and is not added
                    // to the saved raster stores.
                    elevation = RasterMorphs.AddOrSubtractRasterStores(design.Clone(),cutFill,true,false); //already made copy of the raster so do subtraction inline
                }

                //Make sure layers have Z (if not set to closest quad)
                foreach(var linwerkLines in (linework ?? Enumerable.Empty<LineworkPath>()).Concat(guidanceLines ?? Enumerable.Empty<LineworkPath>()))
                    foreach(var point in linwerkLines.Path.Where(p => !p.HasZ))
                        point.Z = elevation.Grid.GetRasterValueClosestQuad(elevation.Envelope, elevation.NullValue, point.X, point.Y);
                // Markers without Z get a value sampled from the elevation grid at their X/Y. As
                // with the linework points above, this writes into the caller's objects.
                foreach(var point in (markers?.Where(m=>!m.Position.HasZ) ?? Enumerable.Empty<PointLabel>()))
                    point.Position.Z = elevation.Grid.GetRasterValueClosestQuad(elevation.Envelope, elevation.NullValue, point.Position.X, point.Position.Y);



                // UTM zone and hemisphere come from the elevation raster, not from the
                // utmZone/utmNS arguments. Inputs that were not supplied are left null in the
                // project.
                var project = new ImportExportLib.TCISaveFormat.LorvaLioProjectVariablesV2_JustWhatsSerialised
                {
                    UtmZone = elevation.UTMZone,
                    UtmNS = elevation.UTMNS,
                    PointLabels = (markers != null) ? markers.ToObservable() : null,
                    Linework = (linework != null) ? linework.ToObservable() : null,
                    ElevationList = (surveyPoints != null) ? surveyPoints.ToObservable() : null,
                };

                //Savig as a drain line adds 'drainline' from the method which remains disconnected. So just replicate
                //and only use drainline if set
                foreach (var g in guidanceLines ?? Enumerable.Empty<LineworkPath>())
                {
                    // A guidance line whose Tag already holds a DrainLine is saved as that object.
                    // Any other line is rebuilt as a new DrainLine from its path points and label.
                    var drain = g.Tag as DrainLine;
                    if (drain != null) { project.Drains.Add(drain); }
                    else
                    {
                        project.Drains.Add(new DrainLine
                        {
                            Points = g.Path.ToXYZPoints().ToObservable(),
                            Name = g.Label
                        });
                    }
                }

                // Rasters are keyed by layer type; the uniqueness check in InvalidMessage keeps
                // one raster per key.
                var rasterStores = new System.Collections.ObjectModel.ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast>();
                foreach (var r in rastersOrImages)
                {
                    rasterStores.Add(r.LayerType, r);
                }

                // The supplied rasters are saved as a single history entry on the project.
                project.SurfaceRasterStoresHistory.Push(rasterStores);
                //Save project file 
                project.Save(outputPath, "Created using " + Telemetry.ApplicationName.Description());
                // Returns true once Save returns; any exception from saving propagates to the
                // caller.
                return true;
            }
        }
    }
}
