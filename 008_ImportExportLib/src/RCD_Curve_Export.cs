/*
 * Writes guidance lines and named point markers into an RCD data folder, using a model factory
 * chosen from SystemType and Profile. Export validates the inputs and required names, builds the
 * factory, and exports a setup stream for Client, Farm and Field. It then writes one flag stream
 * for the markers and one guidance stream whose kind depends on the first guidance path: an AB
 * line, curved track lines, AB curves or a split track set. GetGuidancePaths turns raw linework
 * into those guidance paths according to CurveType, and curved-track and AB-curve paths are
 * resampled before writing. The settings are instance properties: SystemType and Profile must be
 * set before setRCDFactory runs, and ExportCurves sets them all before calling Export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommonLib;
using CommonLib.HelperCode;
using CommonLib.Models;
using System.Windows;
using System.ComponentModel;
using System.Xml.Linq;
using System.IO;
using System.Resources;
using MapLib;
using NGettext.Wpf;
using static NGettext.Wpf.Translation;
using Newtonsoft.Json;
using JohnDeere.EIC.Models;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Sequences;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.Products;
using JohnDeere.EIC.Models.SetupTree.ISOTree;

using JohnDeere.RepresentationSystem;
using JohnDeere.EIC.Models.RCD.Monitor;
using JohnDeere.EIC.SpatialTools;
using JohnDeere.EIC.Models.RCD.Reporting;

using JohnDeere.UnitSystem;
using JdEicHelpers;
using JohnDeere.EIC.ModelsImpl.Factories;
using System.Data;
using JohnDeere.EIC.SpatialTools.Interfaces;

namespace ImportExportLib
{
    public partial class RCD_Curve_Export : INotifyPropertyChanged, IExport, IExportFolder, ICacheable
    {
        /// <summary>
        /// Host identifier passed to every model factory that setRCDFactory creates, copied once
        /// from RcdHelpers when the type is initialised.
        /// </summary>
        public static Guid HostID = RcdHelpers.HostID;
        public RCD_Curve_Export()
        {
            // Restores the Cache-marked properties below. This pairs with CacheUtil.CacheValues,
            // which runs only at the end of a successful Export, so a new instance starts from the
            // last settings that exported without error.
            CacheUtil.RestoreFromCache(this);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>RCDs don't support rasters, images, linework or surveys.</summary>
        public bool SupportsRasters => false;
        /// <inheritdoc/>
        public IEnumerable<SurfaceLayerTypesV2> SupportedRasters => Enumerable.Empty<SurfaceLayerTypesV2>();

        public bool SupportsLinework => false;
        /// <summary>
        /// Markers and guidance lines are the only inputs this exporter writes; InvalidMessage
        /// requires at least one of the two.
        /// </summary>
        public bool SupportsMarkers => true;
        public bool SupportsGuideLines => true;

        public bool SupportsImages => false;
        public bool SupportsSurvey => false;

        /// <inheritdoc/>
        public virtual string Name => _("John Deere Display Curves (RCD)");
        /// <inheritdoc/>
        public virtual string Description => _("Used to load guidance lines onto John Deere Displays.");
        /// <inheritdoc/>
        public virtual string RequiredDescription => _("At least one guidance line or marker/flag.");
        /// <inheritdoc/>
        public virtual string FolderDialogDescription => _("Export RCD Data. If you are saving multiple RCD data folders, choose main folder in which it should be saved.");

        public string Warning { get; set; }
        public string Error { get; set; }

        /// <summary>
        /// Replaced on every Export call by setRCDFactory, so its card path reflects the last
        /// folder and system type used.
        /// </summary>
        public RcdModelFactory RcdModelFactory { get; set; }

        /// <summary>
        /// Client, Farm and Field are required by Export and are limited to 20 characters by
        /// InvalidMessage; the defaults apply when nothing was cached.
        /// </summary>
        [Cache(defaultValue: "Unnamed client", order: Int32.MaxValue)]
        public string Client { get; set; }
        [Cache(defaultValue: "Unnamed farm", order: Int32.MaxValue)]
        public string Farm { get; set; }
        [Cache(defaultValue: "Unnamed field", order: Int32.MaxValue)]
        public string Field { get; set; }
        [Cache]
        public string Profile { get; set; }
        [Cache(defaultValue: SystemType.GS4, order: Int32.MaxValue)]
        public SystemType SystemType { get; set; }
        public IEnumerable<CurveTypes> AllowedCurveTypes { get; set; }
        [Cache(defaultValue: CurveTypes.CurvedTrackLine, order: Int32.MaxValue)]
        public CurveTypes CurveType { get; set; }

        /// <inheritdoc/>
        public virtual string? InvalidMessage(IEnumerable<RasterStoreFast> rastersOrImages, IEnumerable<PointLabel> pointLabels, IEnumerable<LineworkPath> linework, IEnumerable<LineworkPath> guidanceLines, IEnumerable<XYZPoint> surveyPoints, int utmZone, string utmNS)
        {
            // Checks run in a fixed order and the first failure is returned as the message. Null
            // means the inputs can be exported.
            var invalidResult = IExportHelpers.IsValidSanityCheck(this, rastersOrImages, pointLabels, linework, guidanceLines, surveyPoints, utmZone);
            if (invalidResult is not null)
                return invalidResult;

            // make sure we have something to export
            if ((guidanceLines == null || !guidanceLines.Any()) &&
                (pointLabels == null || !pointLabels.Any()))
                return _("There aren't any lines or markers selected to be uploaded");

            // utm
            if (!CoordsConvert.IsUtmZone(utmZone))
                return _("Somehow no UTM zone was set. This is likely a developer error.");

            //profile
            if (SystemType is SystemType.GS2 or SystemType.GS4)
            {
                // Only SystemType.GS2 and SystemType.GS4 need a profile here, so SystemType.GS3
                // passes without one; setRCDFactory separately throws for SystemType.GS2 if
                // Profile is empty.
                if (string.IsNullOrWhiteSpace(Profile))
                    return _("A profile must be set for {0}", SystemType.Description());
            }

            //name lengths
            List<string> invalids = new List<string>();
            // A null name has no length and the lifted comparison yields false, so null passes
            // this check. Exactly 20 characters is allowed and 21 is rejected. All too-long names
            // are collected, so Client and Field both at 25 characters give one message listing
            // "Client, Field".
            if (Client?.Length > 20)
                invalids.Add(_("Client"));
            if (Farm?.Length > 20)
                invalids.Add(_("Farm"));
            if (Field?.Length > 20)
                invalids.Add(_("Field"));
            if (Profile?.Length > 20)
                invalids.Add(_("Profile"));
            if (invalids.Any())
                return _("Name({0}) is too long. It should be less then 20 characters.", string.Join(", ", invalids));

            // All checks passed.
            return null;
        }

        /// <inheritdoc/>
        public virtual bool Export(
            string folderName,
            IEnumerable<RasterStoreFast>? rastersOrImages = null,
            IEnumerable<PointLabel>? markers = null,
            IEnumerable<LineworkPath>? linework = null,
            IEnumerable<LineworkPath>? guidanceLines = null,
            IEnumerable<XYZPoint>? surveyPoints = null,
            int utmZone = 0,
            string? utmNS = null,
            ProgressChangedEventHandler? progressChanged = null,
            CancellationToken token = default)
        {
            // On failure, IsValid reports through this instance, so the caller reads Warning or
            // Error after a false return.
            if (!IExportHelpers.IsValid(this, rastersOrImages, markers, linework, guidanceLines, surveyPoints, utmZone, utmNS))
                return false;

            // these values must be set
            if (string.IsNullOrWhiteSpace(Client))
            {
                Error = _("You must select a client.");
                return false;
            }
            if (string.IsNullOrWhiteSpace(Farm))
            {
                Error = _("You must select a farm.");
                return false;
            }
            if (string.IsNullOrWhiteSpace(Field))
            {
                Error = _("You must select a field.");
                return false;
            }
            //RCD shouldn't write in these folders to avoid conflict.
            if (!folderValidationCheck(folderName))
            {
                // folderValidationCheck rejects any folder path that ends with one of these three
                // names.
                Error = _("You can't select directory that ends with 'GS3_2630', 'GS2_1800' or 'RCD'. If you are saving multiple RCD data folders, choose main folder in which it should be saved.");
                return false;
            }


            // Tracks this export with telemetry, recording counts of the inputs. The tracker is
            // disposed in the finally block on every path out of the try, including the early
            // false return and thrown exceptions.
            var m = Telemetry.TrackFunction("John Deere Display Curves (RCD)", "Export", token,
                ("Raster count", rastersOrImages?.Count()), ("Linework count", linework?.Count()), ("GuidanceLines count", guidanceLines?.Count()), ("SurveyPoints count", surveyPoints?.Count()));
            try
            {
                //create a factory to make the output data
                setRCDFactory(folderName);

                // The call just above replaced RcdModelFactory from SystemType, Profile and the
                // chosen folder; it throws for an unknown system type, or for SystemType.GS2
                // without a profile.
                if (RcdModelFactory == null)
                    throw m.TrackException(new Exception("The model factory cannot be null!"));


                // The setup stream is exported first, and its Setup.Fields supplies the field that
                // every later flag and guidance stream attaches to. The using block keeps the
                // stream open until all of them are written.
                using (var setupStream = RcdHelpers.GetSetupStream(RcdModelFactory,Client,Farm,Field,Profile))
                {
                    setupStream.Export();

                    //Add Flag
                    if (markers != null && markers.Any())
                    {
                        // Each marker is paired with its factory flag and its position converted
                        // from UTM (in utmZone and utmNS) to latitude and longitude.
                        // flagSanityCheck truncates and de-duplicates the labels first, which also
                        // changes the Label on the caller's PointLabel objects.
                        var utmMarkers = new List<(IFlag flag, Point pos)>();
                        foreach (var p in flagSanityCheck(markers))
                        {
                            utmMarkers.Add((RcdModelFactory.CreateFlag(p.Label), CoordsConvert.ConvertUtmToLl(p.Position, utmZone, utmNS)));
                        }
                        // The flag stream is created with the complete flag list; each flag then
                        // gets a session layer below, and everything is written by one Export call
                        // after the loop.
                        using (var flagStream = RcdModelFactory.CreateFieldFlagStream(setupStream.Setup.Fields.FirstOrDefault(), utmMarkers.Select(f => f.flag).ToList()))
                        {
                            foreach (var marker in utmMarkers)
                            {
                                var flag = marker.flag;
                                var latLon = marker.pos;

                                // The bounding rectangle has the same minimum and maximum in each
                                // direction, a zero-size box at the marker. X is used as longitude
                                // and Y as latitude, as in the curve code, which offsets X by the
                                // reference longitude.
                                var minimumBoundingRectangle = RcdModelFactory.CreateMBR("arcdeg", "arcdeg", latLon.Y, latLon.Y, latLon.X, latLon.X);
                                var flagSessionLayer = RcdModelFactory
                                    .CreateFlagSessionLayer(
                                          setupStream.Setup.Fields.FirstOrDefault().ID,
                                          minimumBoundingRectangle);
                                flagSessionLayer.NamedFlag = flag;
                                // A point shape in arc degrees with one shape, one part and one
                                // point at the marker position.
                                var shape = new DefPointShapeLayer(UnitSystemManager.Instance.UnitOfMeasures["arcdeg"], UnitSystemManager.Instance.UnitOfMeasures["arcdeg"]);
                                shape.NewShape().NewPart().NewPoint().SetXY(latLon.X, latLon.Y);
                                flagSessionLayer.ShapeLayer = shape;

                                flagStream.FlagSessionLayers.Add(flagSessionLayer);
                            }

                            // Written only after every session layer has been added.
                            flagStream.Export();
                        }

                    }

                    //Create A/B Curves if any checked
                    var guidancePaths = GetGuidancePaths(Client, Farm, Field, guidanceLines, CurveType, utmZone, utmNS);

                    // GetGuidancePaths returns null for CurveTypes.NONE and CurveTypes.ABLine.
                    // With no guidance paths the export still succeeds when markers were written,
                    // and fails with this error only when there were neither paths nor markers.
                    // The early return skips caching the settings.
                    if (guidancePaths == null || !guidancePaths.Any())
                    {
                        if (markers == null || !markers.Any())
                        {
                            Error = _("The curve type {0} wasn't supported. Please report this to support", CurveType.Description());
                            m.Success = false;
                            m.AddParameter("Error", Error);
                            return false;
                        }
                    }
                    else
                    {
                        // The stream type is chosen from the first path alone, and the rest of the
                        // list is handled as the same type.
                        var curveType = guidancePaths.First();
                        if (curveType is ABLine abLine)
                        {
                            using (var fieldImportExportStream = createABLine(RcdModelFactory, setupStream.Setup.Fields[0], abLine))
                            {
                                fieldImportExportStream.Export();
                            }
                        }
                        else if (curveType is AdaptiveCurveSet) //(CTL)
                        {
                            // Resampling changes each set's curve in place before the stream is
                            // built. With CurveTypes.SingleCurvedTrackLine every set is merged
                            // into one curved track line; otherwise each set becomes its own line.
                            var normalizedCurveSet = normalizePaths(guidancePaths);
                            bool CreateAsSingleTrack = CurveType == CurveTypes.SingleCurvedTrackLine;
                            using (var fieldImportExportStream = createCurvedTrackLineStream(RcdModelFactory, setupStream.Setup.Fields[0], normalizedCurveSet.Select(p => p as AdaptiveCurveSet).ToList(), CreateAsSingleTrack))
                            {
                                fieldImportExportStream.Export();
                            }
                        }
                        else if (curveType is ABCurveSet) //(ABCurve)
                        {
                            // AB curve sets are resampled the same way, and each one becomes an AB
                            // curve in a single stream.
                            var normalizedCurveSet = normalizePaths(guidancePaths).Select(c => c as ABCurveSet).ToList();
                            using (var fieldABCurveStream = createAbCurves(RcdModelFactory, setupStream.Setup.Fields[0], normalizedCurveSet))
                            {
                                fieldABCurveStream.Export();
                            }
                        }
                        else if (curveType is SwmCurveSet trackCurve)
                        {
                            // Split track sets are written by SwmTracks without resampling here.
                            using (var fieldImportExportStream = SwmTracks.CreateSwmTrack(RcdModelFactory, setupStream.Setup.Fields[0], trackCurve))
                            {
                                fieldImportExportStream.Export();
                            }
                        }
                        else
                        {
                            // Any other path type stops the export; the exception is recorded by
                            // the tracker and propagates after it is disposed.
                            throw m.TrackException(new Exception("We cannot handle a path with type of " + guidancePaths.First().GetType().ToString()));
                        }
                    }
                }
            }
            finally
            {
                m?.Dispose();
            }

            // Reached only after a full export, so only settings that worked are saved for the
            // next instance.
            CacheUtil.CacheValues(this);
            return true;
        }

        /// <summary>
        /// Sets the RCD Factory given the RCD folder (GS3_2630,GS2_1800, or RCD). The <see cref="SystemType"/>
        /// and <see cref="Profile"/> must be set before calling this!
        /// </summary>
        public void setRCDFactory(string rcdPath)
        {
            // The output location depends on the system type. For SystemType.GS2 with rcdPath
            // "D:\Export" and Profile "Tractor1", the factory root is
            // "D:\Export\GS2_1800\Tractor1". For the other two types rcdPath is used as given, and
            // any other value throws InvalidDataException.
            switch (SystemType)
            {
                case JdEicHelpers.SystemType.GS2:
                    if (string.IsNullOrEmpty(Profile))
                        throw new ArgumentException("Profile must be set");
                    RcdModelFactory = GS2ModelFactory.Create(Path.Combine(rcdPath, "GS2_1800", Profile), HostID, true, true);
                    break;
                case JdEicHelpers.SystemType.GS3:
                    RcdModelFactory = GS2ModelFactory.Create(rcdPath, HostID, true, true);
                    break;
                case JdEicHelpers.SystemType.GS4:
                    RcdModelFactory = GS3ModelFactory.Create(rcdPath, HostID, true, true);
                    break;
                default:
                    throw new InvalidDataException("Unknown system type");
            }
        }

        public bool folderValidationCheck(string folder)
        {
            // This is a plain suffix test on the whole string and is case-sensitive. "D:\Data\RCD"
            // and "D:\Data\MyRCD" are rejected, while "D:\Data\rcd" and "D:\Data\RCD\" with a
            // trailing separator are accepted.
            if (folder.EndsWith("GS3_2630") || folder.EndsWith("GS2_1800") || folder.EndsWith("RCD"))
                return false;
            return true;
        }

        public string? getCardPath()
        {
            // Null until setRCDFactory has run at least once.
            return RcdModelFactory?.CardPath;
        }

        public void ExportCurves(string rcdPath, JdEicHelpers.SystemType systemType, string client, string farm, string field, string profile, IEnumerable<LineworkPath> paths, IEnumerable<PointLabel> pointLabels, IEnumerable<CurveTypes> validCurveTypes, int utmZone, string utmNS, CurveTypes curveType = CurveTypes.NONE)
        {
            // These properties overwrite any cached values and are what Export reads. After a
            // successful export they are also what gets cached.
            Client = client;
            Farm = farm;
            Field = field;
            AllowedCurveTypes = validCurveTypes;
            CurveType = curveType;
            Profile = profile;
            SystemType = systemType;

            // Only the guidance lines and markers are passed on; raster, linework and survey
            // inputs stay null. A false result is turned into an exception that carries the Error
            // message.
            if (!Export(
                folderName: rcdPath,
                guidanceLines: paths,
                markers: pointLabels,
                utmZone: utmZone,
                utmNS: utmNS))
            {
                if (Error.Any())
                    throw new Exception(Error);

            }
        }

        static private IFieldImportExportStream createABLine(RcdModelFactory factory, IField field, JdEicHelpers.ABLine abGuidancePath)
        {
            // Copies the AB line's points, heading and shift components into factory objects. The
            // result is a stream holding exactly one AB line for the given field.
            var name = abGuidancePath.Name;
            var aPoint = abGuidancePath.APoint;
            var bPoint = abGuidancePath.BPoint;
            var headingInDegrees = abGuidancePath.Heading;
            var eastShiftComponent = abGuidancePath.EastShiftComponent;
            var northShiftComponent = abGuidancePath.NorthShiftComponent;

            // The A and B points are passed as X and Y without any conversion in this method.
            IFieldImportExportStream fieldImportExportStream = factory.CreateFieldImportExportStream(field);
            IAPoint point = factory.CreateAPoint(aPoint.X, aPoint.Y);
            IBPoint point2 = factory.CreateBPoint(bPoint.X, bPoint.Y);
            List<IABLine> abLineList = new List<IABLine>();

            //VariableNumbers
            VariableNumber varibleNumberHeading = RcdHelpers.CreateVariableNum(3, "arcdeg", headingInDegrees);
            VariableNumber eastShiftComponent2 = RcdHelpers.CreateVariableNum(127, "cm", eastShiftComponent);
            VariableNumber northShiftComponent2 = RcdHelpers.CreateVariableNum(128, "cm", northShiftComponent);

            //Defined Type Variables
            DefinedTypeValue signalType = RcdHelpers.CreateDefinedTypeVal(1005, 5017); //RC signal
            // The heading and the east and north shifts are wrapped as numbered variables with
            // units before the line is created. The signal type uses fixed numeric codes here
            // rather than a value from the path.
            IABLine ablLine = factory.CreateABLine(name, point, point2, signalType, varibleNumberHeading, eastShiftComponent2, northShiftComponent2);

            // The carrier offset is a fixed 10 cm for every exported AB line, with a geoid
            // projection.
            VariableNumber varibleNumberCarrierOffset = RcdHelpers.CreateVariableNum(74, "cm", 10);
            ablLine.SpatialProjection = factory.CreateABLineSpatialProjection(
                varibleNumberCarrierOffset,
                ProjectionType.Geoid);

            // The tram line attribute is read from the path here without a null check.
            ablLine.TramLineAttribute = factory.CreateTramLineAttribute(
                abGuidancePath.TramLineAttribute.TramOffset, abGuidancePath.TramLineAttribute.TramSpacing);

            abLineList.Add(ablLine);
            fieldImportExportStream.ABLines = abLineList;

            return fieldImportExportStream;
        }

        /// <summary>
        /// Normalize every path so that all internal points are roughly 5 meters apart.
        /// </summary>
        static private List<JdEicHelpers.IGuidancePath> normalizePaths(List<JdEicHelpers.IGuidancePath> paths)
        {
            // Returns a new list, but each path object in it is the same instance as the input
            // with its curve replaced.
            var toReturn = new List<JdEicHelpers.IGuidancePath>(paths.Count);
            foreach (var path in paths)
            {
                toReturn.Add(normalizePath(path));
            }
            return toReturn;
        }

        static private JdEicHelpers.IGuidancePath normalizePath(JdEicHelpers.IGuidancePath path)
        {
            // Only the point list of AB curve sets and adaptive curve sets is resampled. Any other
            // path type comes back unchanged.
            if (path is ABCurveSet)
            {
                (path as ABCurveSet).CenterCurve = normalizePath((path as ABCurveSet).CenterCurve);
                return path as ABCurveSet;
            }
            if (path is AdaptiveCurveSet)
            {
                (path as AdaptiveCurveSet).Curve = normalizePath((path as AdaptiveCurveSet).Curve);
                return path as AdaptiveCurveSet;
            }
            return path;
        }

        /// <summary>
        /// Normalize the given path so that all points are roughly 5 meters away from each other.
        /// </summary>
        static private List<XYZPoint> normalizePath(List<XYZPoint> path)
        {
            //the max distance between points. John deere doesn't like points that are too close together. So ABLine's curves don't always snap to each other.
            double spacingMeters = 5;
            // Walks each segment and inserts points every spacingMeters from the segment start
            // until 10 m or less remain. For a 23 m segment, points are added at 5, 10 and 15 m,
            // leaving 8 m, so gaps in the output range up to 10 m. Segments of 10 m or less get no
            // extra points. Existing points are all kept.
            var newPath = new List<XYZPoint>();
            XYZPoint start;
            XYZPoint end = new XYZPoint();
            // Each input point is added as the start of its segment. The final point is added
            // once, after the loop.
            for (int i = 0; i < path.Count - 1; i++)
            {
                start = path[i];
                end = path[i + 1];
                newPath.Add(start);
                // Distances and bearings use the Haversine formulas on X and Y, so the path points
                // are expected in degrees.
                var distance = SphericalCoordCalcs.HaversineDistance(start.X, start.Y, end.X, end.Y);
                // Because the loop continues only while more than 10 m remain, the last inserted
                // point is always more than 5 m short of the segment end.
                while (distance > 2 * spacingMeters)
                {
                    var heading = SphericalCoordCalcs.HaversineBearing(start.X, start.Y, end.X, end.Y);
                    var point = SphericalCoordCalcs.HaversineDestination(start.X, start.Y, heading,
                        spacingMeters);
                    // Z is interpolated linearly over the remaining distance. For start.Z 100,
                    // end.Z 110 and 20 m remaining, the new point is 5/20 of the way, giving Z
                    // 102.5.
                    start = new XYZPoint(point.X, point.Y,
                        start.Z + spacingMeters / distance * (end.Z - start.Z));
                    newPath.Add(start);
                    distance = SphericalCoordCalcs.HaversineDistance(start.X, start.Y, end.X, end.Y);
                }
            }
            // The last input point closes the path. With two or more input points it equals
            // path[Count-1].
            newPath.Add(end);
            return newPath;
        }



        static private IFieldImportExportStream createCurvedTrackLineStream(RcdModelFactory factory, IField field, List<AdaptiveCurveSet> adaptiveCurveSets, bool createAsSingleTrack = false)
        {
            // One stream for the field that holds every curved track line built here.
            var trackLineStream = factory.CreateFieldImportExportStream(field);

            if (createAsSingleTrack)
            {
                if (adaptiveCurveSets.Count > 1)
                {
                    //all names are set to the same to avoid duplicate name issues.
                    foreach (var set in adaptiveCurveSets)
                    {
                        // In single-track mode the names are made identical; the merged line takes
                        // the first set's name, so three sets give one line named "All Curves". A
                        // single set keeps its own name.
                        set.Name = _("All Curves");
                    }
                }

                // Merges all sets into one curved track line whose points are laid out by
                // setMultiCurvedTrackLineValues.
                var curvedTrackLine = createCurvedTrackLine(factory, adaptiveCurveSets);
                trackLineStream.CurvedTrackLines.Add(curvedTrackLine);
            }
            else
            {
                // Otherwise each adaptive curve set becomes a separate curved track line in the
                // same stream, in list order.
                foreach (var adaptiveCurveSet in adaptiveCurveSets)
                {
                    var curvedTrackLine = createCurvedTrackLine(factory, adaptiveCurveSet);
                    trackLineStream.CurvedTrackLines.Add(curvedTrackLine);
                }
            }


            return trackLineStream;
        }

        static private ICurvedTrackLine createCurvedTrackLine(RcdModelFactory factory, List<AdaptiveCurveSet> adaptiveCurveSets)
        {
            // The bounding rectangle covers the curves of all sets, but the reference point,
            // shifts, name and signal type come from the first set only, so the list must not be
            // empty.
            var minimumBoundingRectangle = RcdHelpers.GetMinimumBoundingRectangle(factory, adaptiveCurveSets.Select(s => s.Curve).ToList());

            var varNumEastwardShift = RcdHelpers.CreateVariableNum(127, "cm", adaptiveCurveSets[0].EastShiftComponent);
            var varNumNorthwardShift = RcdHelpers.CreateVariableNum(128, "cm", adaptiveCurveSets[0].NorthShiftComponent);
            var curvedTrackLine = factory.CreateCurvedTrackLine(
                minimumBoundingRectangle,
                factory.CreateSpatialPoint(adaptiveCurveSets[0].RefPoint.X, adaptiveCurveSets[0].RefPoint.Y),
                varNumEastwardShift,
                varNumNorthwardShift,
                adaptiveCurveSets[0].Name);
            // Point offsets for every curve are taken from this line's reference point, which is
            // the first set's reference point.
            setMultiCurvedTrackLineValues(curvedTrackLine, adaptiveCurveSets.Select(s => s.Curve).ToList());


            // The signal type is looked up by its type name and the set's value, unlike the fixed
            // codes used for AB lines.
            curvedTrackLine.SignalType = RcdHelpers.CreateDefinedTypeVal("dtSignalType", adaptiveCurveSets[0].SignalType);

            return curvedTrackLine;
        }

        static private ICurvedTrackLine createCurvedTrackLine(RcdModelFactory factory, JdEicHelpers.AdaptiveCurveSet adaptiveCurveSet)
        { 
            // Same construction as the merged version above, but for one set with its own bounding
            // rectangle, reference point and shifts.
            var minimumBoundingRectangle = RcdHelpers.GetMinimumBoundingRectangle(factory, adaptiveCurveSet.Curve);

            var varNumEastwardShift = RcdHelpers.CreateVariableNum(127, "cm", adaptiveCurveSet.EastShiftComponent);
            var varNumNorthwardShift = RcdHelpers.CreateVariableNum(128, "cm", adaptiveCurveSet.NorthShiftComponent);
            var curvedTrackLine = factory.CreateCurvedTrackLine(
                minimumBoundingRectangle,
                factory.CreateSpatialPoint(adaptiveCurveSet.RefPoint.X, adaptiveCurveSet.RefPoint.Y),
                varNumEastwardShift,
                varNumNorthwardShift,
                adaptiveCurveSet.Name);
            // Curve points are stored as offsets from the reference point set just above.
            setCurvedTrackLineValues(curvedTrackLine, adaptiveCurveSet.Curve);


            curvedTrackLine.SignalType = RcdHelpers.CreateDefinedTypeVal("dtSignalType", adaptiveCurveSet.SignalType);

            return curvedTrackLine;
        }

        static private void setCurvedTrackLineValues(ICurvedTrackLine curvedTrackLine, List<XYZPoint> curve)
        {
            curvedTrackLine.GeometryType = GeometryType.Polyline;
            var unitOfMeasure = JohnDeere.UnitSystem.UnitSystemManager.Instance.UnitOfMeasures["arcdeg"];

            //Points for CTL curve
            DefShapeLayerBase shapeLayer = null;
            curvedTrackLine.GeometryType = GeometryType.Polyline;
            shapeLayer = new DefLineShapeLayer(unitOfMeasure, unitOfMeasure);
            // Adds a double value column to the shape layer. The track line's Slope refers to it
            // and is filled once per point.
            curvedTrackLine.Slope = shapeLayer.AddSpatialValueDouble();
            var isFirstPoint = true;

            // Each point becomes its own shape with one part. X and Y are stored as degree offsets
            // from the reference longitude and latitude, so a point at X -93.5001 with reference
            // longitude -93.5 is stored as about -0.0001.
            foreach (var p in curve)
            {
                shapeLayer.NewShape().NewPart().NewPoint().SetXY(
                    p.X - curvedTrackLine.RefPoint.Longitude.SourceValue,
                    p.Y - curvedTrackLine.RefPoint.Latitude.SourceValue);

                // One slope value is written right after each point is added; the first point of
                // the curve gets 999.90002441 and each later point 1.0.
                curvedTrackLine.Slope.Value = isFirstPoint ? 999.90002441 : 1.0;     //for ctl
                isFirstPoint = false;
            }

            curvedTrackLine.ShapeLayer = shapeLayer;
        }

        static private void setMultiCurvedTrackLineValues(ICurvedTrackLine curvedTrackLine, List<List<XYZPoint>> curves)
        {
            curvedTrackLine.GeometryType = GeometryType.Polyline;
            var unitOfMeasure = JohnDeere.UnitSystem.UnitSystemManager.Instance.UnitOfMeasures["arcdeg"];

            //Points for CTL curve
            DefShapeLayerBase shapeLayer = null;
            curvedTrackLine.GeometryType = GeometryType.Polyline;
            shapeLayer = new DefLineShapeLayer(unitOfMeasure, unitOfMeasure);
            curvedTrackLine.Slope = shapeLayer.AddSpatialValueDouble();

            // All curves go into one shape layer, each point as a separate shape, with offsets
            // from the single reference point of the merged line.
            foreach (var crv in curves)
            {
                // Reset for every curve, so each curve's start receives the same leading pair of
                // points as the first curve.
                var isFirstPoint = true;

                foreach (var p in crv)
                {
                    // The first point of a curve is written twice: first with slope 999.90002441
                    // and then with slope 1.0. For curves of 3 and 2 points the layer gets 4 + 3 =
                    // 7 points.
                    if (isFirstPoint)
                    {
                        isFirstPoint = false;
                        shapeLayer.NewShape().NewPart().NewPoint().SetXY(
                            p.X - curvedTrackLine.RefPoint.Longitude.SourceValue,
                            p.Y - curvedTrackLine.RefPoint.Latitude.SourceValue);
                        curvedTrackLine.Slope.Value = 999.90002441;     //for ctl
                        shapeLayer.NewShape().NewPart().NewPoint().SetXY(
                            p.X - curvedTrackLine.RefPoint.Longitude.SourceValue,
                            p.Y - curvedTrackLine.RefPoint.Latitude.SourceValue);
                        curvedTrackLine.Slope.Value = 1.0;     //for ctl
                    }
                    else
                    {
                        // Every point after the first is written once with slope 1.0.
                        shapeLayer.NewShape().NewPart().NewPoint().SetXY(
                            p.X - curvedTrackLine.RefPoint.Longitude.SourceValue,
                            p.Y - curvedTrackLine.RefPoint.Latitude.SourceValue);
                        curvedTrackLine.Slope.Value = 1.0;     //for ctl
                    }
                }
            }
            // The complete layer is attached only after every curve has been added.
            curvedTrackLine.ShapeLayer = shapeLayer;
        }

        static private IFieldABCurveStream createAbCurves(RcdModelFactory factory, IField field, List<JdEicHelpers.ABCurveSet> curveSet)
        {
            // Builds one AB curve per set, in list order, and assigns the complete list to the
            // stream at once.
            var abCurveStream = factory.CreateFieldABCurveStream(field);
            var abCurves = new List<IABCurve>();

            foreach (var abCurve in curveSet)
            {
                abCurves.Add(createAbCurve(factory, abCurve));
            }

            abCurveStream.ABCurves = abCurves;
            return abCurveStream;
        }


        static private IABCurve createAbCurve(RcdModelFactory factory, JdEicHelpers.ABCurveSet curveSet)
        {
            // The A and B points, heading and shifts come straight from the set. The bounding
            // rectangle is computed from the (already resampled) center curve.
            var APoint = curveSet.APoint;
            var BPoint = curveSet.BPoint;
            var eastShiftOffset = curveSet.EastShiftComponent;
            var northShiftOffset = curveSet.NorthShiftComponent;

            //SpatialPoints
            ISpatialPoint point1 = factory.CreateSpatialPoint(APoint.X, APoint.Y);
            ISpatialPoint point2 = factory.CreateSpatialPoint(BPoint.X, BPoint.Y);

            //MBR
            IMBR minimumBoundingRectangle = RcdHelpers.GetMinimumBoundingRectangle(factory, curveSet.CenterCurve);

            //VariableNumbers
            VariableNumber varibleNumberHeading = RcdHelpers.CreateVariableNum(73, "arcdeg", curveSet.Heading);
            VariableNumber eastShiftComponent = RcdHelpers.CreateVariableNum(127, "cm", eastShiftOffset);
            VariableNumber northShiftComponent = RcdHelpers.CreateVariableNum(128, "cm", northShiftOffset);

            //ABCurve
            var abCurve = factory.CreateABCurve(curveSet.Name, point1, point2, minimumBoundingRectangle, varibleNumberHeading, eastShiftComponent, northShiftComponent);
            // The signal type is looked up by its type name and the set's value, the same way as
            // for curved track lines.
            abCurve.SignalType = RcdHelpers.CreateDefinedTypeVal("dtSignalType", curveSet.SignalType);

            abCurve.GeometryType = GeometryType.Polyline;
            // The segment count is the number of gaps between center-curve points, so a 40-point
            // curve gives 39.
            abCurve.NumberOfSegments = curveSet.CenterCurve.Count - 1;
            //Points
            var unitOfMeasure = JohnDeere.UnitSystem.UnitSystemManager.Instance.UnitOfMeasures["arcdeg"];
            // Unlike curved track lines, AB curve points go into a point shape layer, with a
            // double value column that the curve's Slope refers to.
            DefShapeLayerBase shapeLayer = new DefPointShapeLayer(unitOfMeasure, unitOfMeasure);
            abCurve.Slope = shapeLayer.AddSpatialValueDouble();

            // createPointsForAbCurve is called three times on the same layer with the A point:
            // twice with a single point at (-999.9, -999.9), then with the center curve, in this
            // order.
            createPointsForAbCurve(abCurve, shapeLayer, APoint, new List<XYZPoint>() { new XYZPoint(-999.9, -999.9) });
            createPointsForAbCurve(abCurve, shapeLayer, APoint, new List<XYZPoint>() { new XYZPoint(-999.9, -999.9) });

            createPointsForAbCurve(abCurve, shapeLayer, APoint, curveSet.CenterCurve);

            abCurve.ShapeLayer = shapeLayer;

            // The tram line attribute is optional for AB curves and is added only when the set has
            // one.
            if (curveSet.TramLineAttribute != null)
            {
                abCurve.TramLineAttribute = factory.CreateTramLineAttribute(
                    curveSet.TramLineAttribute.TramOffset, curveSet.TramLineAttribute.TramSpacing);
            }

            return abCurve;
        }

        static private List<PointLabel> flagSanityCheck(IEnumerable<PointLabel> pointLabels)
        {
            // Labels are processed in input order, so earlier markers keep their names and later
            // duplicates are changed.
            var verifiedPointLabels = new List<PointLabel>();
            //verify the names are not too long for RCD
            foreach (var pointLabel in pointLabels)
            {
                // Labels longer than 20 characters are cut to their first 20 characters. This
                // assigns to the caller's PointLabel, so the change is visible outside this
                // method.
                pointLabel.Label = pointLabel.Label.Length > 20 ? pointLabel.Label.Substring(0, 20) : pointLabel.Label;

                //verify the names are not double for RCD. I don't like the ## appended but it could cause a problem in RCD otherwise
                while (verifiedPointLabels.Any(p => p.Label == pointLabel.Label))
                {
                    // A '#' is appended until the label is unique among labels already accepted.
                    // Three markers named "Gate" become "Gate", "Gate#" and "Gate##". The suffix
                    // is added after truncation, so a label can end up longer than 20 characters.
                    pointLabel.Label += '#';
                }
                verifiedPointLabels.Add(pointLabel);
            }
            return verifiedPointLabels;
        }

        static private List<JdEicHelpers.IGuidancePath> changeCurveType(List<JdEicHelpers.IGuidancePath> paths, CurveTypes newCurveType, IEnumerable<CurveTypes> validCurveTypes, int utmZone, string utmNS)
        {
            var oldCurveType = RcdHelpers.CalcCurrentCurveType(paths, validCurveTypes);

            if (oldCurveType == CurveTypes.SingleSplitTrackSet && newCurveType == CurveTypes.SplitTrackSet)
            {
                (paths[0] as SwmCurveSet).EicObjectType = CurveTypes.SplitTrackSet.Description();
                paths[0].Name = "[" + CurveTypes.SplitTrackSet + "]";
            }
            else if (oldCurveType == CurveTypes.SplitTrackSet && newCurveType == CurveTypes.SingleSplitTrackSet)
            {
                (paths[0] as SwmCurveSet).EicObjectType = CurveTypes.SingleSplitTrackSet.Description();
                paths[0].Name = "[" + CurveTypes.SingleSplitTrackSet + "]";
            }
            else if ((oldCurveType == CurveTypes.SplitTrackSet || oldCurveType == CurveTypes.SingleSplitTrackSet) &&
                     (newCurveType == CurveTypes.CurvedTrackLine ||
                         newCurveType == CurveTypes.SingleCurvedTrackLine ||
                         newCurveType == CurveTypes.ABCurve))
            {
                var lwps = new List<LineworkPath>();
                foreach (var trackSet in paths)
                {
                    foreach (Track track in (trackSet as SwmCurveSet).Tracks)
                    {
                        lwps.Add(new LineworkPath(track.Path, track.Name));
                    }
                }

                var guidancePaths = new List<JdEicHelpers.IGuidancePath>();
                if (newCurveType == CurveTypes.CurvedTrackLine || newCurveType == CurveTypes.SingleCurvedTrackLine)
                {
                    guidancePaths.AddRange(CreatePathFromPoints.CreateAdaptiveCurveSet(paths[0].Client, paths[0].Farm, paths[0].Field, lwps, utmZone, utmNS));
                }
                else
                {
                    guidancePaths.AddRange(CreatePathFromPoints.CreateABCurveSet(paths[0].Client, paths[0].Farm, paths[0].Field, lwps, utmZone, utmNS));
                }
                paths = guidancePaths;
            }
            else if (oldCurveType == CurveTypes.CurvedTrackLine || oldCurveType == CurveTypes.ABCurve)
            {
                //create lwps to parse
                var lwps = new List<LineworkPath>();
                foreach (var curve in paths)
                {
                    if (oldCurveType == CurveTypes.CurvedTrackLine)
                    {
                        var path = curve as AdaptiveCurveSet;
                        lwps.Add(new LineworkPath(path.Curve, path.Name));
                    }
                    else
                    {
                        var path = curve as ABCurveSet;
                        lwps.Add(new LineworkPath(path.CenterCurve, path.Name));
                    }
                }

                //make the curve type that was asked for
                switch (newCurveType)
                {
                    case CurveTypes.SplitTrackSet:
                    case CurveTypes.SingleSplitTrackSet:
                        paths = new List<JdEicHelpers.IGuidancePath>() { CreatePathFromPoints.CreateSwmTrack(paths[0].Client, paths[0].Farm, paths[0].Field, lwps, newCurveType, utmZone, utmNS) };
                        break;
                    case CurveTypes.CurvedTrackLine:
                    case CurveTypes.SingleCurvedTrackLine:
                        paths = CreatePathFromPoints.CreateAdaptiveCurveSet(paths[0].Client, paths[0].Farm, paths[0].Field, lwps, utmZone, utmNS).ToList<JdEicHelpers.IGuidancePath>();
                        break;
                    case CurveTypes.ABCurve:
                        paths = CreatePathFromPoints.CreateABCurveSet(paths[0].Client, paths[0].Farm, paths[0].Field, lwps, utmZone, utmNS).ToList<JdEicHelpers.IGuidancePath>();
                        break;
                    default:
                        break;
                }
            }
            else
            {
                Telemetry.Info("Unable to change line type.",
                    ("oldType", oldCurveType.Description()),
                    ("newType", newCurveType.Description()),
                    ("paths", JsonConvert.SerializeObject(paths)));
                throw new NotImplementedException(_("Sorry, I am not yet smart enough to make that change."));
            }
            return paths;
        }


        /// <summary>
        /// Maps the chosen curve type to a CreatePathFromPoints builder, passing the client, farm
        /// and field names and the UTM zone on to it. The single and multi curved-track types use
        /// the same builder; Export tells them apart later.
        /// </summary>
        public static List<JdEicHelpers.IGuidancePath> GetGuidancePaths(string client, string farm, string field, IEnumerable<LineworkPath> paths, CurveTypes curveType, int utmZone, string utmNS)
        {
            List<JdEicHelpers.IGuidancePath> guidancePaths;
            switch (curveType)
            {
                case CurveTypes.ABCurve:
                    guidancePaths = new List<JdEicHelpers.IGuidancePath>();
                    guidancePaths.AddRange(CreatePathFromPoints.CreateABCurveSet(client, farm, field, paths, utmZone, utmNS));
                    break;
                case CurveTypes.CurvedTrackLine:
                case CurveTypes.SingleCurvedTrackLine:
                    guidancePaths = new List<JdEicHelpers.IGuidancePath>();
                    guidancePaths.AddRange(CreatePathFromPoints.CreateAdaptiveCurveSet(client, farm, field, paths, utmZone, utmNS));
                    break;
                case CurveTypes.SplitTrackSet:
                case CurveTypes.SingleSplitTrackSet:
                    // Both split track types produce a list with one guidance path built from all
                    // the given linework paths, and the curve type is passed on to tell them
                    // apart.
                    guidancePaths = new List<JdEicHelpers.IGuidancePath>() { CreatePathFromPoints.CreateSwmTrack(client, farm, field, paths, curveType, utmZone, utmNS) };
                    break;
                case CurveTypes.NONE:
                case CurveTypes.ABLine:
                default:
                    // No guidance paths are built for these types. Export treats the null result
                    // as having nothing to draw and fails only if there are also no markers.
                    guidancePaths = null;
                    break;
            };
            return guidancePaths;
        }
    }
}
