/*
 * Reads a KML file, or the first .kml entry inside a KMZ or ZIP archive, and turns its contents
 * into import layers. ImportInternal loads the document, collects polygon rings and line strings
 * as point layers and point placemarks as marker layers, all in longitude/latitude, then hands
 * both to ImportHelpers.ConvertAllLayersToUtm with the base class's UtmManager. The static loaders
 * and extractors are public and can be used without an instance.
 */
using CommonLib;
using CommonLib.HelperCode;
using Ionic.Zip;
using NGettext.Wpf;
using SharpKml.Base;
using SharpKml.Dom;
using SharpKml.Engine;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ImportExportLib
{
    public class KML_Import : ImportBase, IImportSingleFile
    { 

        public KML_Import()
            : base(() => NGettext.Wpf.Translation._("KML/KMZ"), "KML")
        {
        }

        public string Extension { get { return DefaultExtension; } }
        public string FileDialogFilter { get { return DefaultFileDialogFilter; } }
        /// <summary>
        /// The second sentence depends on which application is running: Surface points users to the
        /// overlay image option, anything else to the View tool.
        /// </summary>
        public override string Description=>NGettext.Wpf.Translation._("Supports bringing in markers, lines and polygons.") + Environment.NewLine
            +(Telemetry.ApplicationName == CommonLib.HelperCode.SolroraSoftwareNames.Surface? 
                    NGettext.Wpf.Translation._("NOTE: To upload an overlay image of your surface, go to the Surface tab step and click [Overlay image]-[Open overlay images] to load the image.") :
                    NGettext.Wpf.Translation._("NOTE: To upload a georeferenced background image of your surface, go to the Collect or Surface step and use the View tool to load the image."));

        /// <summary>
        /// Runs synchronously and returns an already completed task; progressChanged is never
        /// raised and the token is only passed on to the UTM conversion.
        /// </summary>
        internal override Task<ImportResults> ImportInternal(string filename, Tracker tracker, 
            ProgressChangedEventHandler progressChanged=null, CancellationToken cancellationToken=default(CancellationToken))
        {
            // Loading throws for an unsupported extension or a KMZ with no .kml entry; only a root
            // that is not a Kml element becomes an error result.
            var kml = LoadKMLOrKMZ(filename).Root as Kml;
            if (kml == null)
            {
                return Task.FromResult(ImportResults.Error(NGettext.Wpf.Translation._("Unable to find any recognized Kml in the specified file ")));
            }

            
            var polygonLayers = GetAllPointLayersInLL(kml).Where(k => k.Points.Any());
            var markerLayers = GetAllMarkerLayersInLL(kml);
            return Task.FromResult(ImportHelpers.ConvertAllLayersToUtm(polygonLayers, markerLayers, UtmManager, cancellationToken));
        }

        /// <summary>
        /// Picks zip or plain reading by extension alone, not by file content; the document is
        /// fully parsed before the stream and archive are closed.
        /// </summary>
        public static KmlFile LoadKMLOrKMZ(string filename)
        {
            KmlFile result=null;
            if (IsKMZ(filename))
            {
                using (var zip = ZipFile.Read(filename))
                {
                    // only find kml files
                    var entry = zip.Entries.FirstOrDefault(e => String.Equals(".kml", Path.GetExtension(e.FileName), StringComparison.OrdinalIgnoreCase));
                    // Only the first matching entry is read, and other entries such as images are
                    // ignored.
                    if (entry == null)
                        throw new Exception(NGettext.Wpf.Translation._("The KMZ file is invalid. Reason: It didn't contain a valid KML file"));
                    var parser = new Parser();
                    using (var stream = entry.OpenReader())
                    {
                        parser.Parse(stream, false);
                        result = KmlFile.Create(parser.Root, true);
                    }
                }
            }
            else
            {
                if (Path.GetExtension(filename).EqualsIgnoringCase(".kml"))
                {
                    using (var stream = File.OpenRead(filename))
                    {
                        var parser = new Parser();
                        parser.Parse(stream, false);
                        result = KmlFile.Create(parser.Root, true);
                    }
                }
                else
                {
                    throw new FileFormatException("Unable to load the file as it didn't end with a .kml or .kmz extension");
                }

            }
            return result;
        }

        /// <summary>
        /// Matching is case-insensitive and a plain .zip counts as KMZ, so "site.ZIP" returns true.
        /// </summary>
        public static bool IsKMZ(string filename)
        {
            var zipExts = new[] { ".zip", ".kmz" };
            string extension = Path.GetExtension(filename).ToLowerInvariant();
            return zipExts.Contains(extension);
        }






        /// <summary>
        /// Gives one Boundary layer per non-empty polygon ring and one Linework layer per non-empty
        /// line string, with longitude as X and latitude as Y.
        /// </summary>
        public static List<ImportPointsLayer> GetAllPointLayersInLL(Kml kml)
        {
            if (kml == null) throw new ArgumentNullException(nameof(kml));
            var result = new List<ImportPointsLayer>();
            var features = kml.Flatten();
            var polygons = features.OfType<Polygon>();
            var lines = features.OfType<LineString>();
            var multiGeos = features.OfType<MultipleGeometry>();
            int count = 1;
            foreach (var polygon in polygons.Concat(multiGeos.Select(m => m.Geometry as Polygon)).Where(m=>m!=null))
            {
                // A polygon whose parent is not a Placemark, such as one nested in a
                // MultipleGeometry, gets a numbered name; the counter only advances for these, so
                // the second unnamed polygon is "Boundary 2" however many named ones came before.
                string polyName = ((polygon.Parent as Placemark)?.Name
                    ?? NGettext.Wpf.Translation._("Boundary") + " " + count++);
                // The outer ring and each inner ring become separate layers under the same name,
                // so a polygon with two holes yields three Boundary layers.
                var linearRings = new List<LinearRing>()
                {
                    polygon.OuterBoundary.LinearRing,
                };
                if (polygon.InnerBoundary != null)
                    linearRings.AddRange(polygon.InnerBoundary.Select(b => b.LinearRing));
                foreach (var linearRing in linearRings)
                {
                    var coords = linearRing.Coordinates;
                    if (coords.Any())
                    {
                        var allXyzs = new List<XYZPoint>();
                        foreach (var coord in coords)
                        {
                            // A ring's own altitude mode takes precedence over the polygon's; see
                            // convertToXYZ for when altitude is kept.
                            allXyzs.Add(convertToXYZ(linearRing.AltitudeMode ?? polygon.AltitudeMode, coord));
                        }
                        allXyzs = PolygonUtils.ClosePolygon(allXyzs).ToList();
                        result.Add(new ImportPointsLayer()
                        {
                            Points = new List<IList<XYZPoint>> { allXyzs },
                            LineType = ImportPointsType.Boundary,
                            Name = polyName

                        });

                    }
                }
            }

            count = 1;
            foreach (var line in lines)
            {
                string lineName = ((line.Parent as Placemark)?.Name
                  ?? NGettext.Wpf.Translation._("Line") + " " + count++);

                var allXyzs = new List<XYZPoint>();
                foreach (var coord in line.Coordinates)
                {
                    // Unlike polygon rings, line altitude is always used, defaulting to 0,
                    // whatever the altitude mode.
                    allXyzs.Add(new XYZPoint(coord.Longitude, coord.Latitude, coord.Altitude ?? 0));
                }
                if (allXyzs.Any())
                {
                    result.Add(new ImportPointsLayer()
                    {
                        Points = new List<IList<XYZPoint>> { allXyzs },
                        LineType = ImportPointsType.Linework,
                        Name = lineName
                    });

                }
            }

            return result;
        }

        /// <summary>
        /// Only placemarks whose geometry is a single Point become markers, keeping the placemark
        /// name even when it is null.
        /// </summary>
        public static List<ImportMarkerLayer> GetAllMarkerLayersInLL(Kml kml, IEnumerable<ImportPointsLayer> layersToImport=null)
        {
            if (kml == null) throw new ArgumentNullException(nameof(kml));
            var result = new List<ImportMarkerLayer>();

            var points = kml.Flatten().OfType<Placemark>();
            foreach (var placemark in points)
            {
                var point = placemark.Geometry as Point;
                if (point != null)
                {
                    var record = new ImportMarkerLayer
                    {
                        Position = convertToXYZ(point.AltitudeMode, point.Coordinate),
                        Name = placemark.Name
                    };
                    result.Add(record);
                }
            }
            return result;
        }

        /// <summary>
        /// Altitude goes into Z only when it is present and the mode is unset or Absolute; altitude
        /// 120 with ClampToGround leaves Z as the two-argument constructor set it.
        /// </summary>
        private static XYZPoint convertToXYZ(AltitudeMode? altitudeMode, Vector coord)
        {
            var result = new XYZPoint(coord.Longitude, coord.Latitude);
            if (coord.Altitude != null && (altitudeMode == null || altitudeMode == AltitudeMode.Absolute))
                result.Z = coord.Altitude.GetValueOrDefault();
            return result;
        }





        /// <summary>
        /// Public and writable; Extension reads it on each call, so a change affects every
        /// instance.
        /// </summary>
        public static string DefaultExtension = ".KML";

        public static string DefaultFileDialogFilter = "KML or KMZ files(*.kml. *.kmz)|*.kml;*.kmz";   
    }


}
