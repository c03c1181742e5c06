/*
 * The export wizard page: lists what the project holds (surfaces, survey points, markers, drains,
 * boundaries, guide lines, linework, the elevation grid and flow paths), the export formats and
 * the chosen format's options, and writes the chosen layers the chosen format accepts to a file or
 * folder (or, for John Deere Operations Center formats, uploads them to the place picked in the
 * John Deere window).
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommonLib.HelperCode;
using ImportExportLib;
using ImportExportLib.JDAdaptHelpers.jdCalls;
using JDApiHelper = ImportExportLib.JDApiHelper.JDApiHelper;
using MapLib;
using Microsoft.Win32;
using WelveRix.Models;
using WelveRix.Singleton;
using WelveRix.Views.Windows;
using WelveRix.Views.WizardPages.ExportDataTemplates;
using static NGettext.Wpf.Translation;

namespace WelveRix.Views.WizardPages
{
    public partial class WizardPageExport_Vellezo : LorvaLioWizardUserControl
    {
        /// <summary>Name of the boundaries' layer (an iDitch project may not take it).</summary>
        public static readonly string _boundaryLayerName = _("Boundaries");

        private readonly ObservableCollection<ExportLayer> _layers = new ObservableCollection<ExportLayer>();

        public WizardPageExport_Vellezo()
        {
            InitializeComponent();
            listLayers.ItemsSource = _layers;
            comboExports.ItemsSource = ExportFactory.GetAllExports().OrderBy(x => x.Name).ToList();
            IsVisibleChanged += (s, e) =>
            {
                if (IsVisible)
                    refreshLayers();
            };
            CommunicationsHub.UpdateDataToExportRequested += () => Dispatcher.BeginInvoke(new Action(refreshLayers));
        }

        /// <summary>The project's exportable data, one layer each.</summary>
        public static IEnumerable<ExportLayer> GetLayers(LorvaLioProjectVariablesV2 project)
        {
            if (project == null)
                yield break;
            foreach (var raster in project.SurfaceRasterStoresHistory?.Current ?? Enumerable.Empty<KeyValuePair<SurfaceLayerTypesV2, RasterStoreFast>>())
                yield return new ExportLayer { Name = raster.Key.Description(), Data = raster.Value, RasterLayerType = raster.Key };
            if (project.ElevationList?.Any() == true)
                yield return new ExportLayer { Name = _("Survey points"), Data = project.ElevationList };
            foreach (var marker in project.PointLabels ?? Enumerable.Empty<PointLabel>())
                yield return new ExportLayer { Name = _("Marker") + ": " + marker.Label, Data = marker };
            if (project.Drains?.Any() == true)
                yield return linework(_("Drains"), project.Drains.SelectMany(d => d.ExportAsLinework()));
            if (project.Boundaries?.Any() == true)
                yield return linework(_boundaryLayerName, project.Boundaries.SelectMany(b => b.ExportAsLinework()));
            if (project.Guides?.Any() == true)
            {
                var guides = linework(_("Guide lines"), project.Guides.Select(g => new LineworkPath(g.Points, g.Name)));
                guides.IsGuidanceLine = true;
                yield return guides;
            }
            if (project.Linework?.Any() == true)
                yield return linework(_("Linework"), project.Linework);
            if (project.CircleGuides?.Any() == true)
                yield return linework(_("Circle guides"), project.CircleGuides.SelectMany(c => c.ExportAsLinework()));
            if (project.ContourCollection?.Contours?.Any() == true)
                yield return linework(_("Levees"), project.ContourCollection.Contours.SelectMany(c => c.ExportAsLinework()));
            if (project.TerraceCollection?.TerraceSets?.Any(s => s.Terraces.Any(t => t.HasLeftResults || t.HasRightResults)) == true)
                yield return linework(_("Terraces"), project.TerraceCollection.TerraceSets.SelectMany(s => s.ExportAsLinework()));
            if (project.ElevationGridModel != null)
                yield return new ExportLayer { Name = _("Elevation grid"), Data = project.ElevationGridModel };
            if (project.FlowPathsModel != null)
                yield return new ExportLayer { Name = _("Flow paths"), Data = project.FlowPathsModel };
        }

        private static ExportLayer linework(string name, IEnumerable<LineworkPath> paths) =>
            new ExportLayer { Name = name, Data = paths.ToList(), DataIsLinework = true };

        private void refreshLayers()
        {
            _layers.Clear();
            foreach (var layer in GetLayers(VM?.AppModel.ProjectVariables))
                _layers.Add(layer);
        }

        private void prescriptionOptions_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is Shapefile_Prescription_Options_Vellezo options)
                options.Raster = _layers.Where(l => l.IsSelected).Select(l => l.Data).OfType<RasterStoreFast>().FirstOrDefault()
                                 ?? _layers.Select(l => l.Data).OfType<RasterStoreFast>().FirstOrDefault();
        }

        private async void buttonExport_Click(object sender, RoutedEventArgs e)
        {
            if (!(comboExports.SelectedItem is IExport export))
            {
                textMessage.Text = _("Choose a format first.");
                return;
            }
            var layers = _layers.Where(l => l.IsSelected && TrueIf.ShouldLayerBeEnabled(l, export)).ToList();
            textMessage.Text = "";
            if (!layers.Any())
            {
                textMessage.Text = _("None of the chosen layers can be exported in this format.");
                return;
            }
            var ok = await Export(VM.AppModel, export, layers, this);
            textMessage.Text = export.Error ?? export.Warning ?? (ok ? _("Exported.") : "");
        }

        /// <summary>Asks where to write (or upload) and exports the layers in the format.</summary>
        internal static async Task<bool> Export(AppModel appModel, IExport export, IList<ExportLayer> layers, DependencyObject owner)
        {
            var project = appModel.ProjectVariables;
            var rasters = layers.Select(l => l.Data).OfType<RasterStoreFast>().ToList();
            var markers = layers.GetMarkers().ToList();
            var lineworks = layers.Where(l => l.DataIsLinework && !l.IsGuidanceLine).SelectMany(l => (IEnumerable<LineworkPath>)l.Data).ToList();
            var guidance = layers.Where(l => l.DataIsLinework && l.IsGuidanceLine).SelectMany(l => (IEnumerable<LineworkPath>)l.Data).ToList();
            var survey = layers.Select(l => l.Data).OfType<ObservableCollection<XYZPoint>>().SelectMany(p => p).ToList();
            if (export is KML_Export kml)
                kml.ExtraLayers = layers.Select(l => l.Data).OfType<IExportToKml>().ToList();
            var listed = export;
            if (export is IExportSingleFileOrFolder either)
                export = either.GetExportType(rasters, markers, lineworks, guidance, survey, project.UtmZone, project.UtmNS) ?? export;

            var invalid = export.InvalidMessage(rasters, markers, lineworks, guidance, survey, project.UtmZone, project.UtmNS);
            if (!string.IsNullOrEmpty(invalid))
            {
                MessageBoxHelper.ShowNonblocking(invalid);
                return false;
            }

            string path = "";
            if (export is IExportJohnDeereOperationsCenter jd)
            {
                var type = export is UploadToJD_Layer_Export ? MyJdTaskWindowTypes.UploadLayer
                    : export is UploadToJD_Curve_Export ? MyJdTaskWindowTypes.UploadCurve
                    : export is UploadToJD_Shapefile_Prescription_Export ? MyJdTaskWindowTypes.UploadShapefilePrescription
                    : MyJdTaskWindowTypes.UploadShapefile;
                if (!CommunicationsHub.ShowExportToJdWindow(type, null, rasters) || JdTaskWindow.LastApi == null || JdTaskWindow.LastData?.SelectedPartnerOrg == null)
                    return false;
                jd.JDApi = JdTaskWindow.LastApi;
                switch (export)
                {
                    case UploadToJD_Layer_Export layerExport:
                        layerExport.JdFieldInfo = JdTaskWindow.LastData.SelectedField?.JdFieldInfo;
                        break;
                    case UploadToJD_Boundary_Export boundaryExport:
                        boundaryExport.SelectedOrg = JdTaskWindow.LastData.SelectedPartnerOrg;
                        break;
                    case UploadToJD_Curve_Export curveExport:
                        curveExport.SelectedOrg = JdTaskWindow.LastData.SelectedPartnerOrg;
                        break;
                    case UploadToJD_Shapefile_Prescription_Export prescriptionExport:
                        prescriptionExport.JdFieldInfo = JdTaskWindow.LastData.SelectedField?.JdFieldInfo;
                        break;
                }
            }
            else if (export is IExportFolder folderExport)
            {
                var dialog = new OpenFolderDialog { Title = folderExport.FolderDialogDescription, InitialDirectory = appModel.ApplicationSettings.RootSaveFolder };
                if (dialog.ShowDialog(Window.GetWindow(owner)) != true)
                    return false;
                path = dialog.FolderName;
            }
            else if (export is IExportSingleFile fileExport)
            {
                var dialog = new SaveFileDialog
                {
                    Filter = fileExport.FileDialogFilter,
                    DefaultExt = fileExport.Extension,
                    FileName = Path.GetFileNameWithoutExtension(project.Temp.ProjectFilename ?? "") + fileExport.Extension,
                    InitialDirectory = appModel.ApplicationSettings.RootSaveFolder
                };
                if (dialog.ShowDialog(Window.GetWindow(owner)) != true)
                    return false;
                path = dialog.FileName;
            }

            var busy = appModel.BusyIndicationStatus;
            var toJd = export is UploadToJD_Layer_Export ? null : export as IExportJohnDeereOperationsCenter;
            using (busy.Start(_("Exporting"), true))
            {
                try
                {
                    if (toJd == null)
                        return await Task.Run(() => export.Export(path, rasters, markers, lineworks, guidance, survey, project.UtmZone, project.UtmNS,
                            busy.ProgressChangedEventHandler, busy.CancellationToken));
                    await Task.Run(() => toJd.ExportToTempFolder(rasters, markers, lineworks, guidance, survey, project.UtmZone, project.UtmNS));
                    if (export.Error != null)
                        return false;
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
                catch (Exception ex)
                {
                    export.Error = ex.Message;
                    return false;
                }
                finally
                {
                    listed.Error = export.Error;
                }
            }
            var name = Path.GetFileNameWithoutExtension(project.Temp.ProjectFilename ?? "");
            UploadToJd(toJd, JdTaskWindow.LastData, busy, string.IsNullOrEmpty(name) ? _("Prescription") : name, rasters);
            return true;
        }

        /// <summary>
        /// Uploads what a John Deere export wrote to its temp folder: curves (a zip of the folder) and boundaries
        /// (its zip) to the chosen organisation's files, a prescription as a layer of the chosen field.
        /// </summary>
        internal static void UploadToJd(IExportJohnDeereOperationsCenter export, MyJdTaskData data, BusyStatus busy, string name, IList<RasterStoreFast> rasters)
        {
            switch (export)
            {
                case UploadToJD_Curve_Export _:
                    JDApiHelper.uploadFileToJD(export.JDApi, data, busy, MyJdTaskWindowTypes.UploadFile, "Curves_" + DateTime.Now.ToString("yyyy-MM-ddTHH-mm-ss") + ".zip");
                    break;
                case UploadToJD_Boundary_Export boundaryExport:
                    JDApiHelper.uploadFileToJD(export.JDApi, data, busy, MyJdTaskWindowTypes.UploadJDShapefile, boundaryExport.Profile + ".zip");
                    break;
                case UploadToJD_Shapefile_Prescription_Export _:
                    JDApiHelper.uploadLayerToJD(export.JDApi, data, busy, name, rasters, MyJdTaskWindowTypes.UploadLayer);
                    break;
            }
        }

        /// <summary>Writes the project's surface, markers, drains, boundaries and guide lines to a KML file (for Google Earth).</summary>
        public static bool ExportProjectAsKml(AppModel appModel, string file)
        {
            var project = appModel.ProjectVariables;
            var layers = GetLayers(project).ToList();
            var kml = new KML_Export { ExtraLayers = layers.Select(l => l.Data).OfType<IExportToKml>().ToList() };
            var rasters = layers.Select(l => l.Data).OfType<RasterStoreFast>().Take(1).ToList();
            var lineworks = layers.Where(l => l.DataIsLinework).SelectMany(l => (IEnumerable<LineworkPath>)l.Data).ToList();
            if (!kml.Export(file, rasters, layers.GetMarkers().ToList(), lineworks, null, null, project.UtmZone, project.UtmNS))
            {
                MessageBoxHelper.ShowNonblocking(kml.Error ?? _("Nothing to show in Google Earth."));
                return false;
            }
            return true;
        }

        private void buttonJdLayers_Click(object sender, RoutedEventArgs e) => CommunicationsHub.ShowExportToJdWindow(MyJdTaskWindowTypes.LayerDeleter);
    }
}
