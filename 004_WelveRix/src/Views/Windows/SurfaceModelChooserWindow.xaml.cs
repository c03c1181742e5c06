/*
 * The overlay chooser: lists the pictures laid over the map and lets the user add georeferenced
 * images (TIFF/GeoTIFF, world-file images, KML/KMZ, JSON grids), satellite imagery for the field,
 * remove them and set how opaque each is drawn. The static members let the map add or clear the
 * satellite imagery and ask for the overlay list to be drawn again.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommonLib.HelperCode;
using GeoImageLib;
using GeoImageLib.GeoImages;
using Microsoft.Win32;
using TrackMap3D;
using WelveRix.Models;
using static NGettext.Wpf.Translation;

namespace WelveRix.Views.Windows
{
    public partial class SurfaceModelChooserWindow : Window
    {
        private readonly AppModel _appModel;

        private SurfaceModelChooserWindow(AppModel appModel)
        {
            _appModel = appModel;
            InitializeComponent();
            listImages.ItemsSource = appModel.ProjectVariables.Temp.Images;
        }

        /// <summary>Raised when the overlays changed in a way the map should draw again.</summary>
        public static event Action ImageListChanged;

        public static void refreshImageList() => ImageListChanged?.Invoke();

        public static void ShowFor(AppModel appModel, Window owner)
        {
            new SurfaceModelChooserWindow(appModel) { Owner = owner }.ShowDialog();
        }

        /// <summary>Fetches satellite imagery for the extent and puts it under the other overlays (any thread).</summary>
        public static async void AddSatelliteImagery(Rect extent, CancellationToken token)
        {
            var project = AppModel.Instance.ProjectVariables;
            try
            {
                var images = await SatelliteImagery.Get(extent, project.UtmZone, project.UtmNS, _("Satellite imagery"), token: token);
                if (token.IsCancellationRequested || images == null)
                    return;
                DispatcherHelper.RunOnUI(() =>
                {
                    removeSatelliteImagery(project);
                    foreach (var image in images.Reverse())
                        project.Temp.Images.Insert(0, new OverlayImage { Path = image.Name ?? _("Satellite imagery"), AnnotationType = AnnotationTypes.SatelliteImagery, Image = image });
                    refreshImageList();
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowNonblocking(_("Unable to get satellite imagery.") + Environment.NewLine + ex.Message);
            }
        }

        public static void ClearSatelliteImagery()
        {
            var project = AppModel.Instance.ProjectVariables;
            if (project == null)
                return;
            DispatcherHelper.RunOnUI(() =>
            {
                removeSatelliteImagery(project);
                refreshImageList();
            });
        }

        private static void removeSatelliteImagery(LorvaLioProjectVariablesV2 project)
        {
            foreach (var image in project.Temp.Images.Where(i => i.AnnotationType == AnnotationTypes.SatelliteImagery).ToList())
                project.Temp.Images.Remove(image);
        }

        private void buttonAddImage_Click(object sender, RoutedEventArgs e)
        {
            var extensions = string.Join(";", GeoImageFactory.AcceptedImageExtensions.Select(x => "*" + x));
            var dialog = new OpenFileDialog { Filter = _("Georeferenced images") + " (" + extensions + ")|" + extensions, Multiselect = true };
            if (dialog.ShowDialog(this) != true)
                return;
            var project = _appModel.ProjectVariables;
            foreach (var file in dialog.FileNames)
            {
                try
                {
                    foreach (var image in GeoImageFactory.Create(file, project.UtmZone, project.UtmNS))
                        project.Temp.Images.Add(new OverlayImage { Path = file, AnnotationType = AnnotationTypes.None, Image = image });
                }
                catch (Exception ex)
                {
                    MessageBoxHelper.ShowNonblocking(_("Unable to load the image.") + Environment.NewLine + file + Environment.NewLine + ex.Message);
                }
            }
            refreshImageList();
        }

        private void buttonSatellite_Click(object sender, RoutedEventArgs e)
        {
            if (_appModel.Permissions.SatelliteImageryEnabled != Permission.Enabled)
            {
                MessageBoxHelper.ShowNonblocking(_("Sorry, satellite imagery isn't part of your licence."));
                return;
            }
            var raster = _appModel.ProjectVariables.SurfaceRasterStoresHistory?.Current?.FirstOrDefault().Value;
            var extent = raster?.Envelope ?? _appModel.ProjectVariables.Temp.BoundingBox;
            if (extent.IsEmpty)
            {
                MessageBoxHelper.ShowNonblocking(_("There is no field to fetch imagery for yet."));
                return;
            }
            extent.Inflate(150, 150);
            AddSatelliteImagery(extent, _appModel.BusyIndicationStatus.CancellationToken);
        }

        private void buttonJohnDeere_Click(object sender, RoutedEventArgs e) => Singleton.CommunicationsHub.ShowExportToJdWindow(MyJdTaskWindowTypes.ReadImage);

        private void buttonClearSatellite_Click(object sender, RoutedEventArgs e) => ClearSatelliteImagery();

        private void buttonRemove_Click(object sender, RoutedEventArgs e)
        {
            if (listImages.SelectedItem is OverlayImage image)
            {
                _appModel.ProjectVariables.Temp.Images.Remove(image);
                refreshImageList();
            }
        }

        private void transparency_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => refreshImageList();

        private void buttonClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
