using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using CommonLib;
using CommonLib.HelperCode;
using MapLib;
using NGettext.Wpf;
using SharpKml.Base;
using SharpKml.Dom;
using Application = System.Windows.Application;
using Color = System.Drawing.Color;
using Color32 = SharpKml.Base.Color32;
using ColorStyle = SharpKml.Dom.ColorStyle;
using Point = System.Windows.Point;
using Style = SharpKml.Dom.Style;
using Vector = SharpKml.Base.Vector;
using Ionic.Zip;
using SurfaceLib;
using JohnDeere.Common.Models;

namespace ImportExportLib
{
    public class KML_Export : INotifyPropertyChanged, IExportSingleFile
    {
        public static string DefaultFileDialogFilter =>
            "kml/kmz (*.kml,*.kmz)|*.kml;*.kmz|kmz files (*.kmz)|*.kmz|kml files (*.kml)|*.kml";

        public static string DefaultExtension = ".kml";

        /// <summary>
        /// This will identify the extension which will be used to save the export file.
        /// This will be used, if the file name held within OutputPath (param outputPath) has no period defined in it.
        /// </summary>
        public virtual string Extension => DefaultExtension;

        public virtual string FileDialogFilter => DefaultFileDialogFilter;

        public bool SupportsSurvey => false;
        public bool SupportsRasters => false;
        public bool SupportsLinework => true;
        public bool SupportsMarkers => true;
        public bool SupportsGuideLines => false;
        public bool SupportsImages => true;
        public IEnumerable<SurfaceLayerTypesV2> SupportedRasters => Enumerable.Empty<SurfaceLayerTypesV2>();
        /// This will identify the Title to show when selecting this in a list of all formats which shows spatial data.
        public virtual string Name => Translation._("KML");
        public virtual string Description => Translation._(
                                                 "A standard geospatial format. Great for Google Earth and can be imported into several other programs.");
        public string RequiredDescription => "";

        public string InvalidMessage(IEnumerable<RasterStoreFast> rastersOrImages, IEnumerable<PointLabel> pointLabels, IEnumerable<LineworkPath> linework,
            IEnumerable<LineworkPath> guidanceLines, IEnumerable<XYZPoint> surveyPoints, int utmZone, string utmNS)
        {
            var error =
                this.IsValidSanityCheck(rastersOrImages, pointLabels, linework, guidanceLines, surveyPoints,
                    utmZone);
            if (error != null) return error;

            if (!CoordsConvert.IsUtmZone(utmZone)) return Translation._("A UTM zone is required to be set. this is likely a developer error.");

            return null;
        }

        public IEnumerable<IExportToKml> ExtraLayers
        {
            get => extraLayerList;
            set
            {
                if (Equals(ExtraLayers, value)) return;
                extraLayerList = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(ExtraLayers)));
            }
        }

        public string KMLDocumentName
        {
            get => kmlDocumentName;
            set
            {
                if (String.Equals(kmlDocumentName, value, StringComparison.Ordinal)) return;
                kmlDocumentName = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(KMLDocumentName)));
            }
        }

        public string KMLDescription
        {
            get => kmlDescription;
            set
            {
                if (String.Equals(kmlDescription, value, StringComparison.Ordinal)) return;
                kmlDescription = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(KMLDescription)));
            }
        }

        public string Warning
        {
            get => warning;
            set
            {
                if (String.Equals(warning, value, StringComparison.Ordinal)) return;
                warning = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Warning)));
            }
        }

        public string Error
        {
            get => error;
            set
            {
                if (String.Equals(error, value, StringComparison.Ordinal)) return;
                error = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Error)));
            }
        }

        public bool Export(string outputPath, IEnumerable<RasterStoreFast> rastersOrImages = null,
            IEnumerable<PointLabel> markers = null, IEnumerable<LineworkPath> linework = null,
            IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null, int utmZone = 0,
            string utmNS = null, ProgressChangedEventHandler progressChanged = null, CancellationToken token = new CancellationToken())
        {
            if (!this.IsValid(rastersOrImages, markers, linework, guidanceLines, surveyPoints, utmZone, utmNS))
                return false;

            if (outputPath.Contains('#'))
            {
                Warning = Translation._("File name and path can't contain '#'");
                return false;
            }

            return Export(outputPath, KMLDocumentName, KMLDescription, utmZone, utmNS, rastersOrImages, linework,
                markers, ExtraLayers?.ToArray());
        }

        /// <summary>
        /// Sorts depp_table > eleva_table > design_table > cutfill_table > applied_table
        /// </summary>
        /// <param name="rasters"></param>
        /// <returns></returns>
        public static List<RasterStoreFast> SortRaster(List<RasterStoreFast> rasters)
        {
            List<RasterStoreFast> sortedRasterCollection = new List<RasterStoreFast>();

            #region Depression

            sortedRasterCollection.AddAll(rasters.Where(o => o.RasterName.ToLower().Contains(Translation._("depression"))));
            rasters.RemoveAll(rasters.Where(o => o.RasterName.ToLower().Contains(Translation._("depression")))
                .ToList());

            #endregion

            #region Elevation

            sortedRasterCollection.AddAll(
                rasters.Where(o => o.RasterName.ToLower().Contains(Translation._("elevation surface"))));
            rasters.RemoveAll(rasters.Where(o => o.RasterName.ToLower().Contains(Translation._("elevation surface")))
                .ToList());

            #endregion

            #region Design

            sortedRasterCollection.AddAll(rasters.Where(o => o.RasterName.ToLower().Contains(Translation._("design surface"))));
            rasters.RemoveAll(rasters.Where(o => o.RasterName.ToLower().Contains(Translation._("design surface")))
                .ToList());

            #endregion

            #region CutFill

            sortedRasterCollection.AddAll(rasters.Where(o => o.RasterName.ToLower().Contains(Translation._("cut/fill surface"))));
            rasters.RemoveAll(rasters.Where(o => o.RasterName.ToLower().Contains(Translation._("cut/fill surface")))
                .ToList());

            #endregion

            #region Applied

            sortedRasterCollection.AddAll(
                rasters.Where(o => o.RasterName.ToLower().Contains(Translation._("as applied"))));
            rasters.RemoveAll(rasters.Where(o => o.RasterName.ToLower().Contains(Translation._("as applied")))
                .ToList());

            #endregion

            // Anything left.
            sortedRasterCollection.AddAll(rasters.OrEmptyIfNull());
            sortedRasterCollection.Reverse();

            rasters.Clear();
            return sortedRasterCollection;
        }

        /// <summary>
        /// Export the data to KML format.
        /// </summary>
        /// <param name="fileName">The file to export the data to. Should end in .kml or .kmz.</param>
        /// <param name="utmZone">The UTM Zone of the data.</param>
        /// <param name="utmNS">The UTM hemisphere of the data.</param>
        /// <param name="rasters">Optional. Raster/overlays to export.</param>
        /// <param name="linework">Optional. Linework/ABlines to export.</param>
        /// <param name="markers">Optional. Points/markers to export.</param>
        public bool Export(string fileName, string documentName, string description, int utmZone, string utmNS, IEnumerable<RasterStoreFast> rasters = null,
            IEnumerable<LineworkPath> linework = null,
            IEnumerable<PointLabel> markers = null,
            params IExportToKml[] extraLayers)
        {
            Color32 ToColor32(System.Windows.Media.Color color)
            {
                return new Color32(color.A, color.B, color.G, color.R);
            }

            if (!this.IsValid(rasters, markers, linework, null, null, utmZone, utmNS)) return false;

            if (fileName.Contains('#'))
                throw new ArgumentException(Translation._("File name and path can't contain '#'",nameof(fileName)));

            if (String.IsNullOrEmpty(fileName))
                throw new ArgumentException("'fileName' cannot be null or empty", nameof(fileName));

            if (String.IsNullOrEmpty(utmNS))
                throw new ArgumentException("'utmNS' cannot be null or empty", nameof(utmNS));

            using (var track = Telemetry.TrackFunction("KML", "Export",
                    ("Raster count", rasters?.Count()), ("Linework count", linework?.Count()) ))
            {
                // Simplify logic after here.
                rasters = rasters ?? Enumerable.Empty<RasterStoreFast>();

                rasters = SortRaster(rasters.ToList());

                markers = markers ?? Enumerable.Empty<PointLabel>();
                linework = linework ?? Enumerable.Empty<LineworkPath>();

                // Standard configuration
                bool makeZip = fileName.EndsWith(KMZ_Export.DefaultExtension, StringComparison.InvariantCultureIgnoreCase);

                Kml kml = new Kml();
                Document document = new Document();
                kml.Feature = document;

                document.Name = documentName;
                document.AtomAuthor = new SharpKml.Dom.Atom.Author()
                    {Name = Telemetry.ApplicationName + " v::" + Telemetry.SoftwareVersion};
                document.Description = new Description()
                    {Text = "Powered by <a href=\"https://www.mapvendor.example\">MapVendor</a>.<br/>" + description};

                string kmlFilePath = fileName;

                string tempFolder = null;
                if (makeZip)
                {
                    // The output file name will be Document.kml, inside the folder "tempFolder" which we will zip later.
                    tempFolder = FileHelpers.GetTemporaryDirectory();
                    fileName = tempFolder + @"\Document.kml";
                }

                List<Tuple<string, string>>
                    files = new List<Tuple<string, string>>(); // Local filePath and fileName of each file in the zip.

                Style style;
                Uri styleUrl;

                #region Linework

                foreach (LineworkPath lineworkPath in linework)
                {
                    Style lineStyle = new Style()
                    {
                        Id = "lineStyle" + document.Children.Count().ToString()
                    };
                    var lineSettings = new LineStyle();
                    lineSettings.Color = ToColor32(lineworkPath.LineColor == default(System.Windows.Media.Color) || lineworkPath.LineColor.A == 0 ? 
                        System.Windows.Media.Color.FromRgb(0, 0, 0) : lineworkPath.LineColor);

                    lineSettings.LabelVisibility = true;
                    lineStyle.Line = lineSettings;
                    var labelSettings = new LabelStyle();
                    labelSettings.Color = ToColor32(System.Windows.Media.Color.FromRgb(255, 255, 255));
                    labelSettings.Scale = 1;
                    lineStyle.Label = labelSettings;
                    style = lineStyle;
                    styleUrl = new Uri("#" + style.Id, UriKind.Relative);

                    if (lineworkPath.Path?.Any() == true)
                    {
                        Placemark newPlacemark = new Placemark
                        {
                            Name = lineworkPath.Label,
                            StyleUrl = styleUrl,
                            Geometry = new LineString
                            {
                                Coordinates = new CoordinateCollection(lineworkPath.Path.Select(p =>
                                {
                                    Point ll = CoordsConvert.ConvertUtmToLl(p.X, p.Y, utmZone, utmNS);
                                    return new Vector(ll.Y, ll.X);
                                }))
                            }
                        };
                        document.AddStyle(style);
                        document.AddFeature(newPlacemark);
                    }
                }

                #endregion

                int IconScale = 8;

                #region Markers

                Style pointBlueStyle = new Style()
                {
                    Id = "pointBlueStyle",
                    Label = new LabelStyle()
                    {
                        Color = ToColor32(System.Windows.Media.Color.FromRgb(255, 255, 255)),
                        Scale = IconScale / 8.0 * 0.6
                    },
                    Icon = new SharpKml.Dom.IconStyle()
                    {
                        Color = new Color32(255, 255, 0, 0),
                        Icon = new SharpKml.Dom.IconStyle.IconLink(
                            new Uri("http://maps.google.com/mapfiles/kml/pal2/icon26.png", UriKind.Absolute)),
                        Scale = 0.2
                    },
                    Balloon = new BalloonStyle()
                };
                style = pointBlueStyle;
                styleUrl = new Uri("#" + style.Id, UriKind.Relative);

                var markerFolder = new Folder() { Name = Translation._("Markers") };

                foreach (var point in markers)
                {
                    var utmPoint = CoordsConvert.ConvertUtmToLl(point.Position, utmZone, utmNS);
                    

                    Placemark newPlacemark = new Placemark
                    {
                        StyleUrl = styleUrl,
                        Name = point.Label,
                        Geometry = new SharpKml.Dom.Point {Coordinate = new Vector(utmPoint.Y, utmPoint.X)},
                        
                    };

                    markerFolder.AddFeature(newPlacemark);
                }

                if (markerFolder.Features.Any())
                {
                    document.AddStyle(style);
                    document.AddFeature(markerFolder);
                }

                #endregion

                if (extraLayers != null && extraLayers.Any())
                {
                    int id = 100;
                    foreach (var l in extraLayers.Where(l => l != null))
                    {
                        var f = l.GetKmlFeatures(id++, out var additionalStyles);
                        if (f != null)
                        {
                            foreach (var additionalStyle in additionalStyles ?? Enumerable.Empty<Style>())
                            {
                                document.AddStyle(additionalStyle);
                            }

                            document.AddFeature(f);
                        }
                    }
                }

                int index = 0;
#region Raster
                if (rasters != null && rasters.Any())
                {
                    foreach (RasterStoreFast raster in rasters)
                    {
                        string exPA = $"S{index.ToString()}.png";
                        index++;

                        string path = makeZip ? Path.Combine(tempFolder, exPA) : fileName + "." + exPA;
                        if (makeZip)
                            files.Add(Tuple.Create(path, exPA));

                        if (raster.RasterName == TCI.LayerNames[SurfaceLayerTypesV2.CutFill] ||
                            raster.RasterName == TCI.LayerNames[SurfaceLayerTypesV2.DesignSurface] ||
                            raster.RasterName == TCI.LayerNames[SurfaceLayerTypesV2.Depression])
                        {
                            raster.ColorTableList = null;
                            raster.ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable();
                        }

                        raster.RasterName = Translation._(raster.RasterName);
                        Folder rasterGroundOverlayFolder = GetKmlOverlay(raster, path);
                        (rasterGroundOverlayFolder.Features.First() as GroundOverlay)
                                .DrawOrder = index+100;

                        document.AddFeature(rasterGroundOverlayFolder);
                    }
                }

                #endregion

                Serializer serializer = new Serializer();
                serializer.Serialize(kml);
                using (StreamWriter sw = File.CreateText(fileName))
                {
                    sw.Write(serializer.Xml);
                    sw.Close();
                }

                if (makeZip)
                {
                    // Create the zip file.
                    try
                    {
                        using (ZipFile zip = new ZipFile())
                        {
                            zip.AddFile(fileName, "");
                            foreach (var file in files)
                            {
                                string localFilePath = file.Item1;
                                string fileInfoFileName = file.Item2;
                                zip.AddFile(localFilePath, "");
                            }

                            zip.Save(kmlFilePath);
                        }
                    }
                    finally
                    {
                        // Cleanup and clear files.
                        Directory.Delete(tempFolder, true);
                    }
                }
            }

            return true;
        }

        public static Folder GetKmlOverlay(RasterStoreFast raster, string path)
        {
            var folder = new Folder() {Name = String.IsNullOrEmpty(raster.RasterName)? Translation._("Surface") :raster.RasterName};
            // Create the image ground overlay layer.
            MemoryStream memoryStream = new MemoryStream();

            // Get bitmap with correct bounds.
            var source = raster.GetLlBitmapFromRasterStore(out double n, out double s, out double w,
                out double e);
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(source);

            var src = bmp.ToBitmapSource();
            src.SaveAsPNG(path);
            bmp.Dispose();
            source.Dispose();

            GroundOverlay groundOverlay = new GroundOverlay()
            {
                Bounds = new LatLonBox()
                {
                    North = n,
                    South = s,
                    East = e,
                    West = w
                },
                Icon = new Icon()
                {
                    Href = new Uri(Path.GetFileName(path), UriKind.Relative)
                }
            };

            folder.AddFeature(groundOverlay);

            return folder;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private IEnumerable<IExportToKml> extraLayerList;
        private string kmlDocumentName;
        private string kmlDescription;
        private string warning;
        private string error;
        [GeneratedCode("PropertyChanged.Fody", "3.4.1.0")]
        [DebuggerNonUserCode]
        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChangedEventHandler propertyChanged = PropertyChanged;
            propertyChanged?.Invoke(this, eventArgs);
        }
    }
}
