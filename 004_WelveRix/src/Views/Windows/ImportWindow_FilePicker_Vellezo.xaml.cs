/*
 * The import window: the user picks a format (or a file, whose extension picks it), sets the
 * format's options, reads the file and chooses which of the layers found go into the project and
 * as what (survey points, drains, boundaries, linework, markers, surfaces). Adding them sets the
 * project's UTM zone when it has none, stores each layer where the project keeps that kind of data
 * and redraws.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using ImportExportLib;
using ImportExportLib.Models;
using MapLib;
using Microsoft.Win32;
using WelveRix.Helpers;
using WelveRix.Models;
using WelveRix.Singleton;
using static NGettext.Wpf.Translation;

namespace WelveRix.Views.Windows
{
    public partial class ImportWindow_FilePicker_Vellezo : Window
    {
        /// <summary>A layer found in the file, whether to add it, and (for point layers) as what.</summary>
        public class LayerChoice : NotifyPropertyChanged
        {
            private bool _isSelected = true;
            private ImportPointsType _pointType;

            public LayerChoice(ImportLayer layer)
            {
                Layer = layer;
                if (layer is ImportPointsLayer points)
                    _pointType = points.LineType;
            }

            public ImportLayer Layer { get; }
            public bool IsSelected { get => _isSelected; set => setValue(ref _isSelected, value); }
            public ImportPointsType PointType { get => _pointType; set => setValue(ref _pointType, value); }
            public IEnumerable<ImportPointsType> PointTypes => Enum.GetValues(typeof(ImportPointsType)).Cast<ImportPointsType>();
            public Visibility PointTypeVisibility => Layer is ImportPointsLayer ? Visibility.Visible : Visibility.Collapsed;
        }

        private AppModel _appModel;
        private ImportResults _results;

        public ImportWindow_FilePicker_Vellezo()
        {
            InitializeComponent();
            comboImports.ItemsSource = ImportFactory.GetAllImports();
            CommunicationsHub.ShowCalculatorInImportEvent += showCalculator;
            Closed += (s, e) => CommunicationsHub.ShowCalculatorInImportEvent -= showCalculator;
        }

        public BusyStatus BusyIndicationStatus => _appModel?.BusyIndicationStatus;

        public bool? ShowDialog(AppModel appModel)
        {
            _appModel = appModel;
            Owner ??= Application.Current.MainWindow;
            return ShowDialog();
        }

        private IImport selectedImport => comboImports.SelectedItem as IImport;

        private void showCalculator(object sender, double increment, double min, double max, double value, Action callback) =>
            (Application.Current.MainWindow as MainWindow)?.showCalculator(this, sender, increment, min, max, value, callback);

        private void comboImports_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var import = selectedImport;
            if (import != null)
                FormatChosen(import, _appModel.ProjectVariables);
            options.Content = import;
            options.ContentTemplate = import == null ? null
                : TryFindResource(new DataTemplateKey(import.GetType())) as DataTemplate ?? (DataTemplate)FindResource(OptionsTemplateKey(import));
            if (!(import is IImportFolder) && !string.IsNullOrEmpty(textPath.Text) && import is IImportSingleFile single
                && !string.Equals(System.IO.Path.GetExtension(textPath.Text), single.Extension, StringComparison.OrdinalIgnoreCase))
                textPath.Text = "";
        }

        /// <summary>The chosen format's import gets the project's zone (or none) before its panel and its scan use it.</summary>
        internal static void FormatChosen(IImport import, LorvaLioProjectVariablesV2 project) =>
            import.UtmManager = project.UtmZone > 0 ? new UTMManager(project.UtmZone, project.UtmNS) : new UTMManager();

        /// <summary>The key of the shared options template for an import that has no panel of its own.</summary>
        public static string OptionsTemplateKey(IImport import) =>
            import is IImportWithReprojection ? (import is IImportWithPixelSize ? "WithReprojectionAndPixelSize" : "WithReprojection")
            : import is IImportWithPixelSize ? "WithPixelSize"
            : "NoOptions";

        private async void buttonChoose_Click(object sender, RoutedEventArgs e)
        {
            var import = selectedImport;
            string path;
            if (import is IImportJohnDeereOperationsCenter jd)
            {
                if (!CommunicationsHub.ShowExportToJdWindow(MyJdTaskWindowTypes.ReadShapefile) || JdTaskWindow.LastApi == null)
                    return;
                jd.JDApi = JdTaskWindow.LastApi;
                if (jd is JD_Shapefile_Import shapefileImport)
                    shapefileImport.JdFieldOperations = JdTaskWindow.LastOperations;
                textPath.Text = JD_Shapefile_Import.NAME_FOR_JDOC_IMPORT;
                return;
            }
            if (import is IImportFolder folder)
            {
                var dialog = new OpenFolderDialog { Title = folder.FolderDialogDescription };
                if (dialog.ShowDialog(this) != true)
                    return;
                path = dialog.FolderName;
            }
            else
            {
                var filters = import is IImportSingleFile single
                    ? single.FileDialogFilter
                    : string.Join("|", ImportFactory.GetAllImports().OfType<IImportSingleFile>().Select(i => i.FileDialogFilter)) + "|" + _("All files") + " (*.*)|*.*";
                var dialog = new OpenFileDialog { Filter = filters };
                if (dialog.ShowDialog(this) != true)
                    return;
                path = dialog.FileName;
                if (import == null)
                {
                    import = ImportFactory.GetImportForFile(path);
                    if (import == null)
                    {
                        textMessage.Text = _("No format reads files of this kind.");
                        return;
                    }
                    comboImports.SelectedItem = ImportFactory.GetAllImports().FirstOrDefault(i => i.GetType() == import.GetType()) ?? import;
                    import = selectedImport;
                }
            }
            textPath.Text = path;
            textMessage.Text = "";
            if (import is ICanScan scanner)
            {
                try
                {
                    using (_appModel.BusyIndicationStatus.Start(_("Reading the file")))
                        textMessage.Text = await scanner.Scan(path, _appModel.BusyIndicationStatus.CancellationToken) ?? "";
                    options.Content = null;
                    options.Content = import;
                }
                catch (Exception ex)
                {
                    textMessage.Text = ex.Message;
                }
            }
        }

        private async void buttonImport_Click(object sender, RoutedEventArgs e)
        {
            var import = selectedImport;
            if (import == null || string.IsNullOrEmpty(textPath.Text))
            {
                textMessage.Text = _("Choose a format and a file first.");
                return;
            }
            if (!(import is TCI_Import) && _appModel.Permissions.CanImport3rdPartyData != Permission.Enabled)
            {
                textMessage.Text = _("Sorry, you can't import data from other systems.");
                return;
            }
            try
            {
                using (_appModel.BusyIndicationStatus.Start(_("Importing"), import.SupportsCancellation))
                    _results = await import.Import(textPath.Text, _appModel.BusyIndicationStatus.ProgressChangedEventHandler, _appModel.BusyIndicationStatus.CancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                textMessage.Text = ex.Message;
                return;
            }
            textMessage.Text = _results.ErrorMessage ?? _results.WarningMessage ?? (_results.Any() ? "" : _("No data was found in the given file."));
            listLayers.ItemsSource = _results.AllLayers.Select(l => new LayerChoice(l)).ToList();
            buttonAdd.IsEnabled = _results.ErrorMessage == null && _results.Any();
        }

        private void buttonAdd_Click(object sender, RoutedEventArgs e)
        {
            var chosen = (listLayers.ItemsSource as IEnumerable<LayerChoice>)?.Where(c => c.IsSelected).ToList();
            if (chosen == null || !chosen.Any())
                return;
            AddToProject(_appModel, selectedImport.UtmManager, chosen);
            _appModel.ProjectVariables.ActivityLog.Add(new LogActivity { Title = _("Imported data"), Settings = textPath.Text });
            CommunicationsHub.RequestAllRawPointsRedraw(this, RawDataModes.All);
            CommunicationsHub.RequestMapRedraw();
            Close();
        }

        /// <summary>Stores the chosen layers in the project, each where the project keeps that kind of data.</summary>
        private static void AddToProject(AppModel appModel, UTMManager utm, IEnumerable<LayerChoice> chosen)
        {
            var project = appModel.ProjectVariables;
            if (project.UtmZone <= 0 && utm != null && utm.IsUTMZoneSet())
                project.SetUtmZone(utm.UTMZone, utm.UTMNS);

            foreach (var choice in chosen)
            {
                switch (choice.Layer)
                {
                    case ImportMarkerLayer marker:
                        project.PointLabels ??= new ObservableCollection<PointLabel>();
                        project.PointLabels.Add(new PointLabel(marker.Name, marker.Position));
                        break;
                    case ImportRasterLayer raster:
                        addRaster(project, raster);
                        break;
                    case ImportPointsLayer points:
                        foreach (var line in points.Points.Where(l => l?.Any() == true))
                            addPoints(project, choice.PointType, points, line);
                        break;
                }
            }

            appModel.UpdateElevationRange();
            if (project.SurfaceRasterStoresHistory?.Current?.Any() == true)
                CutFill.Calculate(appModel, null, true);
        }

        private static void addPoints(LorvaLioProjectVariablesV2 project, ImportPointsType type, ImportPointsLayer layer, IList<XYZPoint> line)
        {
            switch (type)
            {
                case ImportPointsType.ElevationSurvey:
                case ImportPointsType.ElevationSurvey_Simplified:
                    project.ElevationList ??= new ObservableCollection<XYZPoint>();
                    project.ElevationList.AddAll(line);
                    break;
                case ImportPointsType.Drain:
                    project.Drains ??= new ObservableCollection<DrainLine>();
                    project.Drains.Add(new DrainLine { Name = layer.Name, RealPoints = line.ToList() });
                    break;
                case ImportPointsType.Boundary:
                case ImportPointsType.Region:
                    project.Boundaries ??= new ObservableCollection<BoundaryLine>();
                    project.Boundaries.Add(new BoundaryLine { Name = layer.Name, Points = new ObservableCollection<XYZPoint>(line) });
                    break;
                case ImportPointsType.Marker:
                    project.PointLabels ??= new ObservableCollection<PointLabel>();
                    foreach (var p in line)
                        project.PointLabels.Add(new PointLabel(layer.Name, p));
                    break;
                default:
                    project.Linework ??= new ObservableCollection<LineworkPath>();
                    project.Linework.Add(new LineworkPath(line, layer.Name) { LineColor = layer.Color });
                    break;
            }
        }

        /// <summary>An imported surface becomes the project's surface (and design), as surfacing makes it; a typed layer keeps its type.</summary>
        private static void addRaster(LorvaLioProjectVariablesV2 project, ImportRasterLayer layer)
        {
            var history = project.SurfaceRasterStoresHistory;
            if (history.Count <= 0)
                history.Push(new ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast>());
            if (layer.RasterType == default)
            {
                history.Current[SurfaceLayerTypesV2.Primary] = layer.Raster;
                history.Current[SurfaceLayerTypesV2.Design] = layer.Raster;
            }
            else
                history.Current[layer.RasterType] = layer.Raster;
        }
    }
}
