/*
 * The John Deere Operations Center window: signs in, picks the organisation (or a partner's) and
 * the field, lists the field's operations, uploaded layers and map images, and then does the task
 * it was opened for: downloads uploaded layers' images as overlays, deletes uploaded layers, or hands the
 * session and choice back (LastApi, LastData, LastOperations) to the import or export that asked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using GeoImageLib.GeoImages;
using ImportExportLib.JDAdaptHelpers.jdCalls;
using JohnDeereInterface;
using JohnDeereInterface.Jd.JdStructures;
using JohnDeereInterface.JdStructures;
using MapLib;
using TrackMap3D;
using WelveRix.Models;
using JDApi = ImportExportLib.JDApiHelper.JDApiHelper;
using static NGettext.Wpf.Translation;

namespace WelveRix.Views.Windows
{
    public partial class JdTaskWindow : Window
    {
        private readonly MyJdTaskWindowTypes _type;

        public JdTaskWindow(MyJdTaskWindowTypes type, IEnumerable<RasterStoreFast> rasters = null)
        {
            _type = type;
            Rasters = rasters?.ToList();
            InitializeComponent();
            textTask.Text = type.Description();
            if (LastApi != null)
            {
                Api = LastApi;
                Data.User = new ImportExportLib.JDAdaptHelpers.APIModels.DB.User { JDData = Api.GetUser() };
            }
        }

        /// <summary>The session and choices of the last window closed with OK.</summary>
        public static JdApiCalls LastApi { get; private set; }
        public static MyJdTaskData LastData { get; private set; }
        public static List<JdFieldOperation> LastOperations { get; private set; }

        public JdApiCalls Api { get; private set; }
        public MyJdTaskData Data { get; } = new MyJdTaskData();
        public List<RasterStoreFast> Rasters { get; }
        public BusyStatus BusyStatus => AppModel.Instance.BusyIndicationStatus;

        /// <summary>Signs in: the redirect the service sends back carries the code that buys the access token.</summary>
        private async void buttonSignIn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var api = new JdApiCalls();
                var redirect = new Uri(await api.getRedirectUrl());
                var code = System.Web.HttpUtility.ParseQueryString(redirect.Query)["code"];
                await api.callback(code);
                Api = api;
                Data.User = new ImportExportLib.JDAdaptHelpers.APIModels.DB.User { JDData = api.GetUser() };
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowNonblocking(_("Unable to sign in.") + Environment.NewLine + ex.Message);
            }
        }

        private void organization_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (Data.SelectedOrganization == null)
                return;
            Data.SelectedPartnerOrg = Data.SelectedOrganization;
            JDApi.GetPartnerOrganization(Api, Data, BusyStatus);
            JDApi.GetFieldsOfSelectedPartnerOrg(Api, Data, BusyStatus, _type);
        }

        private void partner_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (Data.SelectedPartnerOrg?.Links != null)
                JDApi.GetFieldsOfSelectedPartnerOrg(Api, Data, BusyStatus, _type);
        }

        private void field_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (Data.SelectedField == null)
                return;
            JDApi.FetchTasksOfSelectedField(Api, Data, BusyStatus, _type == MyJdTaskWindowTypes.LayerDeleter ? MyJdTaskWindowTypes.UploadLayer : _type);
            if (_type == MyJdTaskWindowTypes.LayerDeleter && Data.SelectedField.JdFieldInfo != null)
                Data.LayerImageItems = ImportExportLib.JD_Shapefile_Import.getLayerImagesOfSelectedField(Api, Data.SelectedField.JdFieldInfo);
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            if (Api == null)
            {
                MessageBoxHelper.ShowNonblocking(_("Sign in first."));
                return;
            }
            switch (_type)
            {
                case MyJdTaskWindowTypes.ReadImage:
                case MyJdTaskWindowTypes.ImportOverlay:
                    AddOverlays(Api, listLayerImages.SelectedItems.OfType<LayerImageItem>(), AppModel.Instance.ProjectVariables.Temp.Images);
                    SurfaceModelChooserWindow.refreshImageList();
                    break;
                case MyJdTaskWindowTypes.LayerDeleter:
                    var layers = listLayerImages.SelectedItems.OfType<LayerImageItem>().ToList();
                    if (layers.Any())
                        JDApi.DeleteUploadImages(Api, Data, layers, BusyStatus);
                    break;
            }
            LastApi = Api;
            LastData = Data;
            LastOperations = listOperations.SelectedItems.OfType<JdFieldOperation>().ToList();
            DialogResult = true;
        }

        /// <summary>Downloads the image of each chosen uploaded layer and adds it, with its extent, to the map's overlays.</summary>
        internal static void AddOverlays(JdApiCalls api, IEnumerable<LayerImageItem> layers, ICollection<OverlayImage> overlays)
        {
            foreach (var link in layers.Select(l => l.Links?.FirstOrDefault(k => k.Rel == "image")).Where(k => k != null))
            {
                var image = JohnDeereGeoImage.Create(link.Uri, api.Resources);
                if (image != null)
                    overlays.Add(new OverlayImage { Path = link.Uri, AnnotationType = AnnotationTypes.None, Image = image });
            }
        }
    }
}
