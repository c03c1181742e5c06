/*
 * Imports elevation survey points, guidance paths and flag markers from an RCD folder. Scan opens
 * the folder model and imports each supported stream once to build the sorted Aliases list, with
 * empty streams deselected, and records whether a log stream exists. ImportInternal then passes
 * the selected alias names and MaxVerticalError to ImportElevationsFromRcd. That method reads each
 * matching stream and sends the results down three paths: flags become marker layers, log records
 * and SWM survey data become elevation layers, and guidance lines, curves and ditch or levee
 * tracks become drain layers. It then converts all layers to UTM, while the open... helpers turn
 * library stream objects into guidance path models and getLogMetadata gathers metadata and data
 * columns for a log block.
 */
using AgGateway.ADAPT.ApplicationDataModel.Common;
using CommonLib;
using CommonLib.HelperCode;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common;
using JohnDeere.EIC.SpatialTools;
using JohnDeere.EIC.SpatialTools.Common;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;
using Newtonsoft.Json;
using NGettext.Wpf;
using PropertyChanged;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using JdEicHelpers;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    public partial class RCD_Import : ImportBase, IImport, INotifyPropertyChanged, ICanScan, IImportNeedsUserInput, IImportFolder
    {
        /// <summary>
        /// Default vertical error limit. It seeds MaxVerticalError, and the import records the
        /// largest accepted error per layer only when the limit in use is above this value.
        /// </summary>
        public static readonly double DEFAULT_MAX_VERTICAL_ERROR = 0.025;

        /// <summary>
        /// One stream alias found by Scan. IsSelected decides whether ImportInternal includes the
        /// stream, and IsEmpty marks a stream that Scan found to hold no usable data; such aliases
        /// start deselected.
        /// </summary>
        public class Alias : INotifyPropertyChanged
        {
            public string Name { get; set; }
            public bool IsSelected { get; set; } = true;
            public bool IsEmpty { get; set; } = false;

            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// The display name is given as a lambda around the translation call, and the named flags
        /// declare that this importer can produce markers and points.
        /// </summary>
        public RCD_Import() : base(() => _("RCD Folder"), "RCD", true, supportsMarkers: true, supportsPoints: true) { }

        public event PropertyChangedEventHandler PropertyChanged;

        public override string Description => _("Used by John Deere Displays to store field data, including guidance lines.");

        /// <summary>
        /// Text for the folder picker. It states the same folder-name rule that Scan repeats when
        /// it finds nothing.
        /// </summary>
        public virtual string FolderDialogDescription =>
            _("Select the John Deere RCD folder to import from.") + Environment.NewLine + _("This folder must be named 'RCD'.");

        /// <summary>
        /// Upper limit compared with each log point's GPSVerticalAccuracy divided by 1000, and
        /// points above it are dropped. Worked: with 0.025, an accuracy of 20 gives 0.02 and is
        /// kept, while 30 gives 0.03 and is dropped.
        /// </summary>
        public double MaxVerticalError { get; set; } = DEFAULT_MAX_VERTICAL_ERROR;

        public IEnumerable<string> AliasesToInclude { get; set; } = new List<string>();

        /// <summary>
        /// Filled by Scan and sorted by name, and null until Scan has run. While it is null,
        /// ImportInternal passes no filter and every supported stream is imported.
        /// </summary>
        public Alias[] Aliases { get; set; }

        /// <summary>
        /// Reset to false at the start of each Scan and set to true when Scan meets any log stream.
        /// </summary>
        public bool HasLogStream { get; set; }

        /// <summary>
        /// Scans the files in a RCD folder for stream aliases.
        /// </summary>
        /// <param name="path">The source path of the RCD folder.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Null if it is readable. An error message if it has problems.</returns>
        public Task<string> Scan(string path, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The telemetry scope is disposed at the end of the using block, so it covers the
            // whole scan, including the early throw and both returns.
            using (Telemetry.TrackFunction(TelemetryName, cancellationToken))
            {
                // A missing folder throws here, while ImportInternal returns an error result for
                // the same case.
                if (!Directory.Exists(path))
                {
                    throw new DirectoryNotFoundException(_("Unable to find the given path"));
                }

                // The setup stream is imported first, and the ?. skips it when the model has none.
                // Cancellation is checked only once, after this step, and not inside the stream
                // loop.
                var rcdCardModel = RcdHelpers.GetModelForPath(path);
                rcdCardModel.SetupStream?.Import();
                cancellationToken.ThrowIfCancellationRequested();
                var aliasList = new List<Alias>();
                this.HasLogStream = false;

                // Each stream is fully imported to judge whether it holds data, then released and
                // disposed before the next one. Streams of any type not listed in the switch are
                // imported and released but add no alias.
                foreach (var target in rcdCardModel.GetAllImportableStreams())
                {
                    target.Import();
                    switch (target)
                    {
                        case IFieldFlagStream flagStream:
                            {
                                // A flag stream counts as empty when FlagSessionLayers is null or
                                // has no entries. The != true comparison makes the null case count
                                // as empty.
                                bool isEmpty = flagStream.FlagSessionLayers?.Any() != true;
                                aliasList.Add(new Alias { Name = target.Alias, IsEmpty = isEmpty });
                            }
                            break;
                        case ISurfaceWaterManagementStream swmStream:
                            {
                                // An SWM stream is empty only when its survey data, ditch track
                                // and levee track are all null.
                                bool isEmptySwm = swmStream.SurveyData == null && swmStream.DitchTrack == null &&
                                                  swmStream.LeveeTrack == null;
                                aliasList.Add(new Alias { Name = target.Alias, IsEmpty = isEmptySwm });
                            }
                            break;
                        // Log streams and field AB curve streams are never marked empty, and a log
                        // stream also sets HasLogStream.
                        case JohnDeere.EIC.Models.RCD.Log.ILogStream _:
                            this.HasLogStream = true;
                            aliasList.Add(new Alias { Name = target.Alias });
                            break;
                        case JohnDeere.EIC.Models.RCD.Spatial.IFieldABCurveStream _:
                            aliasList.Add(new Alias { Name = target.Alias });
                            break;
                        case JohnDeere.EIC.Models.RCD.Spatial.IFieldImportExportStream ieStream:
                            {
                                // Empty means no AB lines, no circle tracks and no curved track
                                // lines. Circle tracks count here even though the import only
                                // answers them with a message box.
                                bool isEmpty = ieStream.ABLines.Count <= 0
                                               && ieStream.CircleTracks.Count <= 0
                                               && ieStream.CurvedTrackLines.Count <= 0;
                                aliasList.Add(new Alias { Name = target.Alias, IsEmpty = isEmpty });
                            }
                            break;
                        // Global streams are judged on AB lines and curved track lines only.
                        case JohnDeere.EIC.Models.RCD.Spatial.IGlobalStream globalABCurveStream:
                            {
                                bool isEmpty = globalABCurveStream.ABLines.Count <= 0
                                               && globalABCurveStream.CurvedTrackLines.Count <= 0;
                                aliasList.Add(new Alias { Name = target.Alias, IsEmpty = isEmpty });
                            }
                            break;
                    }

                    target.Release();
                    target.Dispose();
                }

                // Selection mirrors emptiness: non-empty aliases start selected and empty ones
                // deselected, replacing the true default of IsSelected.
                foreach (var alias in aliasList)
                {
                    alias.IsSelected = !alias.IsEmpty;
                }

                // Sorted by name for display. The import matches aliases by name, so this order
                // does not change what is imported.
                this.Aliases = aliasList.OrderBy(a => a.Name).ToArray();

                // A folder with no supported stream returns a message rather than throwing.
                if (aliasList.CountIs(0))
                {
                    string info = _("Unable to find any data in the RCD folder");
                    // The hint is added only when the path does not end in a backslash followed by
                    // RCD, compared case-insensitively. A path ending in \rcd passes, while one
                    // ending in \RCD2 or /RCD gets the hint.
                    if (!path.EndsWith("\\RCD", StringComparison.OrdinalIgnoreCase))
                    {
                        info += Environment.NewLine + _("The folder name must be RCD. Please select the correct folder again.");
                    }

                    return Task.FromResult(info);
                }

                return Task.FromResult<string>(null);
            }
        }

        /// <summary>
        /// Returns an error result instead of throwing for a missing folder. Otherwise it runs the
        /// whole import synchronously and wraps the result in a completed task.
        /// </summary>
        internal override Task<ImportResults> ImportInternal(string path, Tracker tracker, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (!Directory.Exists(path))
            {
                return Task.FromResult(ImportResults.Error(_("Unable to find the given path")));
            }

            // A null Aliases gives null here, which means no filtering. If Scan ran and the user
            // deselected everything, this is an empty sequence and no stream is imported. The
            // query is lazy, so IsSelected is read when the import filters the streams.
            var aliases = Aliases?.Where(a => a.IsSelected).Select(a => a.Name);
            // The tracker records the limit and one line per alias, prefixed incl. or excl. and
            // joined by newlines, for example "incl. A" then "excl. B". Aliases may still be null
            // here, hence OrEmptyIfNull.
            tracker.AddParameters(("MaxVerticalError", MaxVerticalError),
                                  ("Aliases", string.Join("\n", Aliases.OrEmptyIfNull().Select(a => (a.IsSelected ? "incl." : "excl.") + " " + a.Name))));
            return Task.FromResult(ImportElevationsFromRcd(path, UtmManager, MaxVerticalError, cancellationToken, progressChanged, aliases));
        }

        /// <summary>
        /// Core import, run synchronously. Callers that omit maxVerticalError use 0.25 rather than
        /// DEFAULT_MAX_VERTICAL_ERROR, and a null aliases list imports every supported stream.
        /// </summary>
        internal static ImportResults ImportElevationsFromRcd(string path, Models.UTMManager utmManager, double maxVerticalError = 0.25,
                                                              CancellationToken cancellationToken = default(CancellationToken), ProgressChangedEventHandler progressChanged = null,
                                                              IEnumerable<string> aliases = null)
        {
            // Unlike ImportInternal, this throws for a missing folder.
            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException(_("Unable to find the given path"));
            }

            var rcdCardModel = RcdHelpers.GetModelForPath(path);
            // The setup stream is imported before any other stream is listed or read.
            rcdCardModel.SetupStream?.Import();
            cancellationToken.ThrowIfCancellationRequested();
            var surveyLayersLL = new List<ImportPointsLayer>();
            var markers = new List<ImportMarkerLayer>();

            // Progress starts at 1 before any stream is read, and the per-stream reports below
            // begin at 0.
            progressChanged?.Report(1);

            // Streams pass two filters. The alias must be in aliases when that list is given, and
            // the stream must be one of the six types handled by the switch below. ToArray fixes
            // the list, so the count used for progress matches the loop.
            var streams = rcdCardModel.GetAllImportableStreams()
                                      .Where(rcdStream => aliases == null || aliases.Contains(rcdStream.Alias)
                                                        ).Where(rcdStream => rcdStream is IFieldFlagStream || rcdStream is ISurfaceWaterManagementStream ||
                                                                             rcdStream is JohnDeere.EIC.Models.RCD.Log.ILogStream ||
                                                                             rcdStream is JohnDeere.EIC.Models.RCD.Spatial.IFieldABCurveStream ||
                                                                             rcdStream is JohnDeere.EIC.Models.RCD.Spatial.IFieldImportExportStream ||
                                                                             rcdStream is JohnDeere.EIC.Models.RCD.Spatial.IGlobalStream).ToArray();
            // Stored as a float so the progress division below is not integer division.
            float streamsCount = streams.Count();
            int streamsRead = 0;
            // Counts guidance paths of types addGuidancePaths cannot convert. A non-zero count
            // produces a single alert after all streams are read.
            int failedImportCount = 0;

            // Turns guidance paths into Drain point layers named Client/Farm/Field. An AB curve
            // set gives its center curve, an adaptive set its curve, an AB line its A and B
            // points, and an SWM curve set one curve per Track. Each curve becomes its own layer,
            // so several paths from one field give several layers with the same name.
            void addGuidancePaths(List<IGuidancePath> curveSetList)
            {
                foreach (IGuidancePath guidancePath in curveSetList)
                {
                    var curves = new List<List<CommonLib.HelperCode.XYZPoint>>();
                    switch (guidancePath)
                    {
                        case ABCurveSet abCurveSet:
                            curves.Add(abCurveSet.CenterCurve);
                            break;
                        case AdaptiveCurveSet adaptiveCurveSet:
                            curves.Add(adaptiveCurveSet.Curve);
                            break;
                        case ABLine abLine:
                            curves.Add(new List<CommonLib.HelperCode.XYZPoint> { abLine.APoint, abLine.BPoint });
                            break;
                        case SwmCurveSet swmCurveSet:
                            foreach (IAbLine line in swmCurveSet.Tracks)
                            {
                                if (line is Track track)
                                {
                                    curves.Add(track.Path);
                                }
                            }
                            break;
                        // continue moves on to the next path, so an unknown type adds no layer.
                        default:
                            failedImportCount++;
                            continue;
                    }

                    // An SWM set whose tracks are all non-Track lines leaves curves empty and adds
                    // nothing.
                    if (curves.Any())
                    {
                        foreach (var curve in curves)
                        {
                            surveyLayersLL.Add(new ImportPointsLayer
                            {
                                Name = guidancePath.Client + "/" + guidancePath.Farm + "/" + guidancePath.Field,
                                Points = new List<IList<CommonLib.HelperCode.XYZPoint>> { curve.ToArray() },
                                LineType = ImportPointsType.Drain
                            });
                        }
                    }
                }
            }

            // Streams are read one at a time, and each case below appends to the shared layer and
            // marker lists.
            foreach (var stream in streams)
            {
                try
                {
                    // streamsRead++ reports the count before this stream is read. With four
                    // streams, the reports are 0, 25, 50 and 75 percent.
                    progressChanged?.Report((int)(streamsRead++ / streamsCount * 100f), _("Reading {0}", stream.Alias));
                    // Reset for each stream. It stays 0 for layers built while the limit is at or
                    // below the default.
                    double maxErrorFound = 0d;
                    // A stream must be imported before its contents are read. Cancellation is
                    // checked once per stream, after that import.
                    stream.Import();
                    cancellationToken.ThrowIfCancellationRequested();
                    switch (stream)
                    {
                        case IFieldFlagStream flagStream:
                            // One marker per flag session layer, placed at the west/south corner
                            // of its MBR, with the flag itself kept in Tag. A flag without a name
                            // is labelled by its index among all flags, so an unnamed flag at
                            // index 2 becomes Marker 2.
                            markers.AddAll(flagStream.FlagSessionLayers.Select((flag, i) => new ImportMarkerLayer
                            {
                                Name = flag.NamedFlag?.Name ?? _("Marker") + " " + i,
                                Position = new CommonLib.HelperCode.XYZPoint(flag.MBR.West, flag.MBR.South),
                                Tag = flag
                            }));
                            break;
                        case ISurfaceWaterManagementStream swmStream:
                            {
                                // The first client, farm and field of the setup name every layer
                                // of this stream, so the setup must list at least one of each. Any
                                // exception other than FileNotFoundException passes the catch
                                // below and ends the whole import once the stream is released.
                                string client = swmStream.Setup.Clients[0].Name;
                                string farm = swmStream.Setup.Farms[0].Name;
                                string field = swmStream.Setup.Fields[0].Name;
                                if (swmStream.SurveyData != null)
                                {
                                    // openSwmSurveyData is lazy. The ToArray below reads all its
                                    // points while the stream is still imported, before the
                                    // finally block releases it.
                                    var surveyPoints = openSwmSurveyData(swmStream.SurveyData);
                                    surveyLayersLL.Add(new ImportPointsLayer
                                    {
                                        Name = client + "/" + farm + "/" + field,
                                        Points = new List<IList<CommonLib.HelperCode.XYZPoint>> { surveyPoints.ToArray() },
                                        LineType = ImportPointsType.ElevationSurvey
                                    });
                                }

                                if (swmStream.DitchTrack != null)
                                {
                                    // Ditch and levee tracks go through addGuidancePaths, so they
                                    // become Drain layers like the other guidance lines.
                                    addGuidancePaths(openSwmDitchTrack(client, farm, field, swmStream));
                                }

                                if (swmStream.LeveeTrack != null)
                                {
                                    addGuidancePaths(openSwmLeveeTrack(client, farm, field, swmStream.LeveeTrack));
                                }
                            }
                            break;
                        case JohnDeere.EIC.Models.RCD.Log.ILogStream logStream:
                            // Each log result becomes one elevation layer holding only the points
                            // within the vertical limit. A result with no accepted point adds no
                            // layer.
                            foreach (var result in getElevationLogFromStream(logStream))
                            {
                                // Accuracy is divided by 1000 before the comparison. With a limit
                                // of 0.025, a value of 25 gives 0.025 and is kept, while 26 is
                                // dropped. The query is lazy and is evaluated again by Any, Max
                                // and ToArray.
                                var acceptedPoints = result.Values.Where(p => p.GPSVerticalAccuracy / 1000d <= maxVerticalError);
                                if (acceptedPoints.Any())
                                {
                                    // The largest accepted error is recorded only when the limit
                                    // is above the default; otherwise the layer keeps 0.
                                    if (maxVerticalError > DEFAULT_MAX_VERTICAL_ERROR)
                                    {
                                        maxErrorFound = acceptedPoints.Max(p => p.GPSVerticalAccuracy / 1000d);
                                    }

                                    var elevationPoints = acceptedPoints.Select(l => l.Point);
                                    // The layer keeps the whole log result, including its
                                    // metadata, in Tag.
                                    surveyLayersLL.Add(new ImportPointsLayer
                                    {
                                        Name = result.LogMetadata.Grower + "/" + result.LogMetadata.Farm + "/" + result.LogMetadata.Field,
                                        Points = new List<IList<CommonLib.HelperCode.XYZPoint>> { elevationPoints.ToArray() },
                                        LineType = ImportPointsType.ElevationSurvey,
                                        MaxVerticalError = maxErrorFound,
                                        Tag = result
                                    });
                                }
                            }
                            break;
                        case JohnDeere.EIC.Models.RCD.Spatial.IFieldABCurveStream abCurveStream:
                            // The field overload names the paths after the stream's own client,
                            // farm and field.
                            addGuidancePaths(openABCurveStream(abCurveStream));
                            break;
                        case JohnDeere.EIC.Models.RCD.Spatial.IFieldImportExportStream ieStream:
                            ieStream.Import();
                            // Each list is converted only when it is non-empty. Circle tracks are
                            // not converted into layers.
                            if (ieStream.ABLines.Count > 0)
                            {
                                addGuidancePaths(openABLineList(ieStream.Field.Farm.Client.Name, ieStream.Field.Farm.Name, ieStream.Field.Name, ieStream.ABLines));
                            }

                            if (ieStream.CircleTracks.Count > 0)
                            {
                                // openCircleTrackList only shows a message box, and no layer is
                                // added.
                                openCircleTrackList(ieStream.Field.Farm.Client.Name, ieStream.Field.Farm.Name, ieStream.Field.Name, ieStream.CircleTracks);
                            }

                            if (ieStream.CurvedTrackLines.Count > 0)
                            {
                                addGuidancePaths(openCurvedTrackLineList(ieStream.Field.Farm.Client.Name, ieStream.Field.Farm.Name, ieStream.Field.Name, ieStream.CurvedTrackLines));
                            }
                            break;
                        case JohnDeere.EIC.Models.RCD.Spatial.IGlobalStream globalStream:
                            globalStream.Import();
                            if (globalStream.ABLines.Count > 0)
                            {
                                // Global paths are named with the fixed labels Global Client,
                                // Global Farm and Global Field, which are not passed through
                                // translation.
                                addGuidancePaths(openABLineList("Global Client", "Global Farm", "Global Field", globalStream.ABLines));
                            }

                            if (globalStream.CurvedTrackLines.Count > 0)
                            {
                                addGuidancePaths(openCurvedTrackLineList("Global Client", "Global Farm", "Global Field", globalStream.CurvedTrackLines));
                            }
                            break;
                    }
                }
                catch (FileNotFoundException)
                {
                }
                finally
                {
                    // The finally block releases and disposes every stream, including one whose
                    // import failed or was cancelled. A missing file only skips that stream, while
                    // other exceptions propagate after this cleanup.
                    stream.Release();
                    stream.Dispose();
                }
            }

            // One alert for all unconvertible guidance paths, shown after every stream has been
            // read.
            if (failedImportCount > 0)
            {
                MessageBoxHelper.Show(_("Failed to read some unexpected data({0}).", failedImportCount), _("Alert"));
            }

            // A last cancellation check before the UTM conversion.
            cancellationToken.ThrowIfCancellationRequested();
            // Layers with no points are dropped, for example an SWM survey whose shape layer held
            // no points.
            surveyLayersLL = surveyLayersLL.Where(s => s.TotalPointsCount > 0).ToList();
            // Markers and point layers are converted together. An empty result gets an error
            // message instead of an exception.
            var results = ImportHelpers.ConvertAllLayersToUtm(surveyLayersLL, markers, utmManager, cancellationToken);
            if (!results.AllLayers.Any())
            {
                results.ErrorMessage = _("Unable to find any data to import.");
            }

            return results;
        }

        /// <summary>
        /// Lazily yields every point of the survey shape layer, resetting the shape, part and point
        /// cursors before walking each level. X and Y come from the point, Z from the survey's
        /// elevation value, and Tag from the quality value. Because this is an iterator, it must be
        /// fully read while the stream is still imported.
        /// </summary>
        private static IEnumerable<CommonLib.HelperCode.XYZPoint> openSwmSurveyData(ISurveyData data)
        {
            var shapeLayer = data.ShapeLayer;
            shapeLayer.ResetShapeCursor();
            while (shapeLayer.MoveToNextShape())
            {
                shapeLayer.CurrentShape.ResetPartCursor();
                while (shapeLayer.CurrentShape.MoveToNextPart())
                {
                    shapeLayer.CurrentShape.CurrentPart.ResetPointCursor();
                    while (shapeLayer.CurrentShape.CurrentPart.MoveToNextPoint())
                    {
                        var pt = shapeLayer.CurrentShape.CurrentPart.CurrentPoint;

                        // SurveyData is specified in Northing (y) and Easting (x)
                        var x = pt.X.SourceValue;
                        var y = pt.Y.SourceValue;

                        // Z is read from ElevationSpatialValue again for each point, not from the
                        // point's own coordinates.
                        var z = data.ElevationSpatialValue.Value.SourceValue;
                        // Only the exact label ft is converted, and any other label keeps the
                        // source value. Worked: 10 ft times 0.3048 gives 3.048.
                        if (data.ElevationSpatialValue.Value.SourceUnitLabel == "ft")
                        {
                            // (1 foot) * (0.3048 meters / foot) = 0.3048 meters
                            z = z * Units.FEET_TO_METERS_MULTIPLIER;
                        }

                        // A missing quality value stores 0 in Tag.
                        byte quality = data.ElevationQualitySpatialValue != null ? data.ElevationQualitySpatialValue.Value : (byte)0;

                        var surveyPoint = new CommonLib.HelperCode.XYZPoint(x, y, z);
                        surveyPoint.Tag = quality;

                        yield return surveyPoint;
                    }
                }
            }
        }

        /// <summary>
        /// Builds LogMetadata for one log block and also returns several values through out
        /// parameters. These are the task-region shape layer, the matched navigation reference
        /// (null when none matches) and the distinct meters of all log operations. They also
        /// include the calibration and turnout numbers, which stay 0 unless a harvest yield meter
        /// supplies them.
        /// </summary>
        private static JdEicHelpers.LogMetadata getLogMetadata(JohnDeere.EIC.Models.RCD.Log.ILogBlock logBlock, out ILogTaskRegionSpatialShapeLayer shapeLayer,
                                                               out INavigationReference vehicleGPSNavigationReference, out List<IMeter> metersAll, out double calibrationNumber,
                                                               out double turnoutNumber)
        {
            // AvailableData starts empty and each column below is appended in turn. The resulting
            // order is longitude, latitude, shape-layer columns, Time, Duration, distance, Width,
            // task measurements, meter elements, then the fixed descriptive columns.
            var logMetadata = new JdEicHelpers.LogMetadata { AvailableData = new List<JdEicHelpers.DataType>() };
            // Each name comes from the first entry of its setup list and stays unset when that
            // list is null or empty.
            if (logBlock.ConfigBlock.Setup.Clients?.Any() == true)
            {
                logMetadata.Grower = logBlock.ConfigBlock.Setup.Clients[0].Name;
            }

            if (logBlock.ConfigBlock.Setup.Farms?.Any() == true)
            {
                logMetadata.Farm = logBlock.ConfigBlock.Setup.Farms[0].Name;
            }

            if (logBlock.ConfigBlock.Setup.Fields?.Any() == true)
            {
                logMetadata.Field = logBlock.ConfigBlock.Setup.Fields[0].Name;
            }

            logMetadata.Season = logBlock.ConfigBlock.TaskRegion.CropSeason;
            if (logBlock.ConfigBlock.Setup.Crops?.Any() == true)
            {
                logMetadata.Crop = logBlock.ConfigBlock.Setup.Crops[0].Name;
                if (logBlock.ConfigBlock.Setup.Crops[0].Varieties?.Any() == true)
                {
                    logMetadata.Variety = logBlock.ConfigBlock.Setup.Crops[0].Varieties[0].Name;
                }
            }

            if (logBlock.ConfigBlock.Setup.Brands?.Any() == true)
            {
                logMetadata.Brand = logBlock.ConfigBlock.Setup.Brands[0].Name;
            }

            if (logBlock.ConfigBlock.Setup.MachineModels?.Any() == true)
            {
                logMetadata.MachineModel = logBlock.ConfigBlock.Setup.MachineModels[0].Name;
            }

            if (logBlock.ConfigBlock.Setup.Machines?.Any() == true)
            {
                logMetadata.Machine = logBlock.ConfigBlock.Setup.Machines[0].Name;
            }

            if (logBlock.ConfigBlock.Setup.MachineTypes?.Any() == true)
            {
                logMetadata.MachineType = logBlock.ConfigBlock.Setup.MachineTypes[0].Name;
            }

            if (logBlock.ConfigBlock.Setup.ImplementModels?.Any() == true)
            {
                logMetadata.ImplementModel = logBlock.ConfigBlock.Setup.ImplementModels[0].Name;
            }

            if (logBlock.ConfigBlock.Setup.Implements?.Any() == true)
            {
                logMetadata.Implement = logBlock.ConfigBlock.Setup.Implements[0].Name;
            }

            if (logBlock.ConfigBlock.Setup.ImplementTypes?.Any() == true)
            {
                logMetadata.ImplementType = logBlock.ConfigBlock.Setup.ImplementTypes[0].Name;
            }

            if (logBlock.ConfigBlock.Setup.Tasks?.Any() == true)
            {
                logMetadata.Task = logBlock.ConfigBlock.Setup.Tasks[0].Name;
            }

            logMetadata.LoggingInterval = logBlock.ConfigBlock.TaskRegion.LogInterval.SourceValue;
            // UtcOffset is local time minus UTC time. A local stamp of 08:00 with a UTC stamp of
            // 14:00 gives -6 hours.
            logMetadata.UtcOffset = logBlock.ConfigBlock.TaskRegion.LocalTimeStamp.Subtract(logBlock.ConfigBlock.TaskRegion.UtcTimeStamp);

            if (logBlock.ConfigBlock.TaskRegion.Operator != null)
            {
                logMetadata.MachineOperator = logBlock.ConfigBlock.TaskRegion.Operator.Name;
            }

            // The shape layer is assigned before the column checks below, which read Elevation,
            // Heading and other columns from it, so it must not be null.
            shapeLayer = logBlock.ConfigBlock.TaskRegion.SpatialLayer;

            vehicleGPSNavigationReference = null; // We need a GPS NavRef to associate with a shapeLayer
            // Looks for a navigation reference whose domain tag is 0x1414. The break leaves only
            // the inner loop, so a match in a later equipment configuration replaces one found
            // earlier.
            foreach (IEquipmentConfiguration equipConfig in logBlock.ConfigBlock.EquipmentConfigurations)
            {
                foreach (INavigationReference navRef in equipConfig.NavigationReferences)
                {
                    if (navRef.NavigationType?.EnumerationMember?.DomainTag == 0x1414)
                    {
                        vehicleGPSNavigationReference = navRef;
                        break;
                    }
                }
            }

            // Longitude and latitude columns are listed only when the matched reference carries
            // them, and a null reference skips both.
            if (vehicleGPSNavigationReference?.Longitude is not null)
            {
                logMetadata.AvailableData.Add(new JdEicHelpers.DataType
                {
                    Id = vehicleGPSNavigationReference.Longitude?.Representation.DomainID,
                    Name = vehicleGPSNavigationReference.Longitude?.Representation.Name,
                    ShortName = vehicleGPSNavigationReference.Longitude?.Representation.DomainIDShort,
                    Units = vehicleGPSNavigationReference.Longitude?.SourceUnitOfMeasure.Label ?? null
                });
            }

            if (vehicleGPSNavigationReference?.Latitude is not null)
            {
                logMetadata.AvailableData.Add(new JdEicHelpers.DataType
                {
                    Id = vehicleGPSNavigationReference.Latitude.Representation.DomainID,
                    Name = vehicleGPSNavigationReference.Latitude.Representation.Name,
                    ShortName = vehicleGPSNavigationReference.Latitude.Representation.DomainIDShort,
                    Units = vehicleGPSNavigationReference.Latitude.SourceUnitOfMeasure.Label ?? null
                });
            }

            // Each optional shape-layer column adds an entry with its representation IDs and
            // source unit label only when the column is present.
            if (shapeLayer.Elevation is not null)
            {
                logMetadata.AvailableData.Add(new JdEicHelpers.DataType
                {
                    Id = shapeLayer.Elevation.Representation.DomainID,
                    Name = shapeLayer.Elevation.Representation.Name,
                    ShortName = shapeLayer.Elevation.Representation.DomainIDShort,
                    Units = shapeLayer.Elevation.SourceUnitOfMeasure.Label ?? null
                });
            }

            if (shapeLayer.Heading is not null)
            {
                logMetadata.AvailableData.Add(new JdEicHelpers.DataType
                {
                    Id = shapeLayer.Heading.Representation.DomainID,
                    Name = shapeLayer.Heading.Representation.Name,
                    ShortName = shapeLayer.Heading.Representation.DomainIDShort,
                    Units = shapeLayer.Heading.SourceUnitOfMeasure.Label ?? null
                });
            }

            if (shapeLayer.GPSAccuracy is not null)
            {
                logMetadata.AvailableData.Add(new JdEicHelpers.DataType
                {
                    Id = shapeLayer.GPSAccuracy.Representation.DomainID,
                    Name = shapeLayer.GPSAccuracy.Representation.Name,
                    ShortName = shapeLayer.GPSAccuracy.Representation.DomainIDShort,
                    Units = shapeLayer.GPSAccuracy.SourceUnitOfMeasure.Label ?? null
                });
            }

            if (shapeLayer.GPSVerticalAccuracy is not null)
            {
                logMetadata.AvailableData.Add(new JdEicHelpers.DataType
                {
                    Id = shapeLayer.GPSVerticalAccuracy.Representation.DomainID,
                    Name = shapeLayer.GPSVerticalAccuracy.Representation.Name,
                    ShortName = shapeLayer.GPSVerticalAccuracy.Representation.DomainIDShort,
                    Units = shapeLayer.GPSVerticalAccuracy.SourceUnitOfMeasure.Label ?? null
                });
            }

            // Time is always listed, with the fixed ID vrTime and no unit. Duration uses the ID
            // vrDuration but takes its unit from DeltaTime.
            logMetadata.AvailableData.Add(new JdEicHelpers.DataType
            {
                Id = "vrTime",
                Name = "Time",
                ShortName = "Time",
                Units = string.Empty
            });

            if (shapeLayer.DeltaTime is not null)
            {
                logMetadata.AvailableData.Add(new JdEicHelpers.DataType
                {
                    Id = "vrDuration",
                    Name = "Duration",
                    ShortName = "Duration",
                    Units = shapeLayer.DeltaTime.SourceUnitOfMeasure.Label ?? null
                });
            }

            if (shapeLayer.DeltaDistance is not null)
            {
                logMetadata.AvailableData.Add(new JdEicHelpers.DataType
                {
                    Id = shapeLayer.DeltaDistance.Representation.DomainID,
                    Name = shapeLayer.DeltaDistance.Representation.Name,
                    ShortName = shapeLayer.DeltaDistance.Representation.DomainIDShort,
                    Units = shapeLayer.DeltaDistance.SourceUnitOfMeasure.Label ?? null
                });
            }

            // Every section of every equipment configuration is copied with its width, unit label
            // and offsets, so all configurations feed one section list.
            var width = new JdEicHelpers.EquipmentWidth { Sections = new List<JdEicHelpers.EquipmentWidthSection>() };
            foreach (IEquipmentConfiguration equipConfig in logBlock.ConfigBlock.EquipmentConfigurations)
            {
                foreach (ISection sec in equipConfig.Sections)
                {
                    JdEicHelpers.EquipmentWidthSection currentWidth = new JdEicHelpers.EquipmentWidthSection
                    {
                        Width = sec.Width.SourceValue,
                        Units = sec.Width.SourceUnitOfMeasure.Label,
                        LateralOffset = sec.LateralOffset.SourceValue,
                        InlineOffset = sec.InlineOffset.SourceValue
                    };
                    width.Sections.Add(currentWidth);
                }
            }

            logMetadata.Width = width;

            // Width is always listed under vrWidth, with the unit taken from the assembled
            // EquipmentWidth.
            logMetadata.AvailableData.Add(new JdEicHelpers.DataType
            {
                Id = "vrWidth",
                Name = "Width",
                ShortName = "Width",
                Units = width.Units
            });
            // Each task measurement adds its meter's target element as a column. Any IsVRColumn
            // value other than false reads the unit label from the VR column.
            foreach (ITaskMeasurement meter in logBlock.ConfigBlock.TaskRegion.TaskMeasurements)
            {
                JdEicHelpers.DataType availableDataType = new JdEicHelpers.DataType
                {
                    Id = meter.Meter.TargetElement.Representation.DomainID,
                    Name = meter.Meter.TargetElement.Representation.Name,
                    ShortName = meter.Meter.TargetElement.Representation.DomainIDShort
                };

                if (meter.Meter.TargetElement.IsVRColumn is not false)
                {
                    availableDataType.Units = meter.Meter.TargetElement.VRColumn.SourceUnitOfMeasure.Label;
                }

                logMetadata.AvailableData.Add(availableDataType);
            }

            // Operation types are collected as distinct strings in first-seen order and joined
            // with a plus sign, so types A, B, A give "A + B".
            var operationTypes = new List<string>(logBlock.ConfigBlock.TaskRegion.LogOperations.Count);
            foreach (ILogOperation logOperation in logBlock.ConfigBlock.TaskRegion.LogOperations)
            {
                if (!operationTypes.Contains(logOperation.Type.ToString()))
                {
                    operationTypes.Add(logOperation.Type.ToString());
                }
            }

            logMetadata.OperationType = string.Join(" + ", operationTypes.ToArray());

            // One meter list per log operation, in operation order, used below to build the
            // distinct set.
            var metersListing = new List<List<IMeter>>(logBlock.ConfigBlock.TaskRegion.LogOperations.Count);
            foreach (ILogOperation logOperation in logBlock.ConfigBlock.TaskRegion.LogOperations)
            {
                var meters = new List<IMeter>(logOperation.Meters.Count);
                foreach (IMeter meter in logOperation.Meters)
                {
                    meters.Add(meter);
                }

                metersListing.Add(meters);
            }

            // Check how often the applications of 0 to n have a different set of Meters
            if (metersListing.Count > 1)
            {
                var metersListListing = metersListing.Select(x => x.Select(y => y.ID)).ToList();
                for (int i = 1; i < metersListListing.Count; i++)
                {
                    if (!metersListListing[0].SequenceEqual(metersListListing[i]))
                    {
                        break;
                    }
                }
            }

            // metersAll keeps the first meter seen for each ID across all operations, in
            // first-seen order. A meter repeated in a later operation is not added again.
            metersAll = new List<IMeter>();
            foreach (List<IMeter> set in metersListing)
            {
                foreach (IMeter meter in set)
                {
                    if (metersAll.Count((m) => m.ID == meter.ID) == 0)
                    {
                        metersAll.Add(meter);
                    }
                }
            }

            // Both numbers stay 0 when no harvest yield meter sets them.
            calibrationNumber = 0;
            turnoutNumber = 0;
            foreach (IMeter meter in metersAll)
            {
                // Only meters with rates add columns, up to four per meter: one each for the
                // metered, measured, control and target elements that are not null. Each column is
                // tagged with the meter ID as SourceId.
                if (meter.HasRates)
                {
                    // NOTE: the sourceUnits here are on the individual DataTypes, not the individual elements; this might backfire later
                    if (meter.MeteredElement != null)
                    {
                        var dataType = new JdEicHelpers.DataType
                        {
                            SourceId = meter.ID,
                            Id = meter.MeteredElement.Representation.DomainID,
                            Name = meter.MeteredElement.Representation.Name,
                            ShortName = meter.MeteredElement.Representation.DomainIDShort
                        };

                        if (meter.MeteredElement.IsVRColumn)
                        {
                            dataType.Units = meter.MeteredElement.VRColumn.SourceUnitOfMeasure.Label;
                        }

                        logMetadata.AvailableData.Add(dataType);
                    }

                    if (meter.MeasuredElement != null)
                    {
                        var dataType = new JdEicHelpers.DataType
                        {
                            SourceId = meter.ID,
                            Id = meter.MeasuredElement.Representation.DomainID,
                            Name = meter.MeasuredElement.Representation.Name,
                            ShortName = meter.MeasuredElement.Representation.DomainIDShort
                        };

                        if (meter.MeasuredElement.IsVRColumn)
                        {
                            dataType.Units = meter.MeasuredElement.VRColumn.SourceUnitOfMeasure.Label;

                            // In a harvest operation, a measured element whose short name contains
                            // YIELD and whose VR spatial column value is not null supplies the
                            // calibration number. When the operation also mentions COTTON, its
                            // turnout value supplies the turnout number. All checks are
                            // case-insensitive through ToUpperInvariant, and a later yield meter
                            // overwrites an earlier one.
                            if (logMetadata.OperationType.ToUpperInvariant().Contains("HARVEST"))
                            {
                                var vrSourceSpatialColumn = meter.MeasuredElement.VRSpatialColumn.Value;
                                if (vrSourceSpatialColumn != null)
                                {
                                    try
                                    {
                                        if (dataType.ShortName.ToUpperInvariant().Contains("YIELD"))
                                        {
                                            calibrationNumber = meter.MeasuredElement.Calibration;

                                            if (logMetadata.OperationType.ToUpperInvariant().Contains("COTTON") && meter.MeasuredElement.Turnout != null)
                                            {
                                                VariableNumber turnout = meter.MeasuredElement.Turnout;
                                                if (turnout != null)
                                                {
                                                    double value = turnout.SourceValue;
                                                    turnoutNumber = value;
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // An exception while reading calibration or turnout is
                                        // only reported to telemetry. The column is still added,
                                        // and the numbers keep whatever values they had.
                                        Telemetry.TrackException(ex);
                                    }
                                }
                            }
                        }

                        logMetadata.AvailableData.Add(dataType);
                    }

                    if (meter.ControlElement != null)
                    {
                        var dataType = new JdEicHelpers.DataType
                        {
                            SourceId = meter.ID,
                            Id = meter.ControlElement.Representation.DomainID,
                            Name = meter.ControlElement.Representation.Name,
                            ShortName = meter.ControlElement.Representation.DomainIDShort
                        };

                        if (meter.ControlElement.IsVRColumn)
                        {
                            dataType.Units = meter.ControlElement.VRColumn.SourceUnitOfMeasure.Label;
                        }

                        logMetadata.AvailableData.Add(dataType);
                    }

                    if (meter.TargetElement != null)
                    {
                        var dataType = new JdEicHelpers.DataType
                        {
                            SourceId = meter.ID,
                            Id = meter.TargetElement.Representation.DomainID,
                            Name = meter.TargetElement.Representation.Name,
                            ShortName = meter.TargetElement.Representation.DomainIDShort
                        };

                        if (meter.TargetElement.IsVRColumn)
                        {
                            dataType.Units = meter.TargetElement.VRColumn.SourceUnitOfMeasure.Label;
                        }

                        logMetadata.AvailableData.Add(dataType);
                    }
                }
            }

            // In cases where there are no IMeters, we add this in manually because the ADAPT calculations rely on it

            if (logMetadata.OperationType.ToUpperInvariant().Contains("HARVEST"))
            {
                // Harvest operations always get a Calibration column, and cotton harvests also get
                // a Turnout column, whether or not a meter set the numbers.
                logMetadata.AvailableData.Add(new JdEicHelpers.DataType
                {
                    Id = "Calibration",
                    Name = "Calibration",
                    ShortName = "Calibration",
                    Units = string.Empty
                });

                if (logMetadata.OperationType.ToUpperInvariant().Contains("COTTON"))
                {
                    logMetadata.AvailableData.Add(new JdEicHelpers.DataType
                    {
                        Id = "Turnout",
                        Name = "Turnout",
                        ShortName = "Turnout",
                        Units = string.Empty
                    });
                }
            }

            // In cases where there are no IMeters, we add this in manually because the ADAPT calculations rely on it
            logMetadata.AvailableData.Add(new JdEicHelpers.DataType
            {
                Id = "Brand",
                Name = "Brand",
                ShortName = "Brand",
                Units = string.Empty
            });

            // These descriptive columns are appended for every log block, even when the matching
            // setup name was not found and stays unset.
            logMetadata.AvailableData.Add(new JdEicHelpers.DataType
            {
                Id = "Variety",
                Name = "Variety",
                ShortName = "Variety",
                Units = string.Empty
            });

            logMetadata.AvailableData.Add(new JdEicHelpers.DataType
            {
                Id = "Machine",
                Name = "Machine",
                ShortName = "Machine",
                Units = string.Empty
            });

            logMetadata.AvailableData.Add(new JdEicHelpers.DataType
            {
                Id = "MachineModel",
                Name = "MachineModel",
                ShortName = "MachineModel",
                Units = string.Empty
            });

            logMetadata.AvailableData.Add(new JdEicHelpers.DataType
            {
                Id = "MachineType",
                Name = "MachineType",
                ShortName = "MachineType",
                Units = string.Empty
            });

            logMetadata.AvailableData.Add(new JdEicHelpers.DataType
            {
                Id = "MachineOperator",
                Name = "MachineOperator",
                ShortName = "MachineOperator",
                Units = string.Empty
            });

            logMetadata.AvailableData.Add(new JdEicHelpers.DataType
            {
                Id = "Implement",
                Name = "Implement",
                ShortName = "Implement",
                Units = string.Empty
            });

            logMetadata.AvailableData.Add(new JdEicHelpers.DataType
            {
                Id = "ImplementModel",
                Name = "ImplementModel",
                ShortName = "ImplementModel",
                Units = string.Empty
            });

            logMetadata.AvailableData.Add(new JdEicHelpers.DataType
            {
                Id = "ImplementType",
                Name = "ImplementType",
                ShortName = "ImplementType",
                Units = string.Empty
            });

            logMetadata.AvailableData.Add(new JdEicHelpers.DataType
            {
                Id = "Task",
                Name = "Task",
                ShortName = "Task",
                Units = string.Empty
            });

            logMetadata.AvailableData.Add(new JdEicHelpers.DataType
            {
                Id = "OperationType",
                Name = "OperationType",
                ShortName = "OperationType",
                Units = string.Empty
            });

            return logMetadata;
        }

        /// <summary>
        /// One log record. Point builds a new XYZPoint on each read, with X as longitude, Y as
        /// latitude and Z as elevation, so changes made to a returned point are not kept.
        /// </summary>
        internal struct getElevationLogFromStreamPoint
        {
            public double Longitude { get; internal set; }
            public double Latitude { get; internal set; }
            public double Elevation { get; internal set; }
            public CommonLib.HelperCode.XYZPoint Point => new CommonLib.HelperCode.XYZPoint(Longitude, Latitude, Elevation);

            public double GPSAccuracy { get; internal set; }
            public double Heading { get; internal set; }
            public DateTime Time { get; internal set; }

            public double GPSVerticalAccuracy { get; internal set; }

            public double Duration { get; internal set; }
            public double Distance { get; internal set; }
        }

        /// <summary>
        /// One log block's metadata and its records. Values starts as an empty list rather than
        /// null.
        /// </summary>
        internal class getElevationLogFromStreamResult
        {
            public JdEicHelpers.LogMetadata LogMetadata { get; internal set; }
            public List<getElevationLogFromStreamPoint> Values { get; internal set; } = new List<getElevationLogFromStreamPoint>();
        }

        /// <summary>
        /// Global AB curves are named with the fixed Global Client, Global Farm and Global Field
        /// labels. The stream is imported before its curves are read and released afterwards.
        /// </summary>
        public static List<IGuidancePath> openABCurveStream(JohnDeere.EIC.Models.RCD.Spatial.IGlobalABCurveStream stream)
        {
            stream.Import();

            var list = openABCurveStream("Global Client", "Global Farm", "Global Field", stream.ABCurves);

            stream.Release();

            return list;
        }

        // Data transform
        private static List<IGuidancePath> openABCurveStream(JohnDeere.EIC.Models.RCD.Spatial.IFieldABCurveStream stream)
        {
            // This overload names the curves after the stream's field and that field's farm and
            // client, which must all be set.
            stream.Import();

            var outputList = openABCurveStream(stream.Field.Farm.Client.Name, stream.Field.Farm.Name, stream.Field.Name, stream.ABCurves);

            stream.Release();

            return outputList;
        }

        // Data transform
        public static List<IGuidancePath> openABLineList(string client, string farm, string field, IList<IABLine> paths)
        {
            // Each AB line becomes an ABLine model. Blank client, farm, field or line names become
            // Unnamed placeholders, the A and B points keep only longitude and latitude, and shift
            // components are read in their own source unit.
            var list = new List<IGuidancePath>(paths.Count);
            foreach (IABLine abLine in paths)
            {
                var abLineSet = new ABLine
                {
                    Client = string.IsNullOrWhiteSpace(client) ? "Unnamed client" : client,
                    Farm = string.IsNullOrWhiteSpace(farm) ? "Unnamed farm" : farm,
                    Field = string.IsNullOrWhiteSpace(field) ? "Unnamed field" : field,
                    Name = string.IsNullOrWhiteSpace(abLine.Name) ? "Unnamed path" : abLine.Name,
                    Active = abLine.Active,
                    SaveMethod = abLine.SaveMethod.ToString(),
                    APoint = new CommonLib.HelperCode.XYZPoint(abLine.APoint.Longitude, abLine.APoint.Latitude),
                    BPoint = new CommonLib.HelperCode.XYZPoint(abLine.BPoint.Longitude, abLine.BPoint.Latitude),
                    Heading = abLine.Heading.TargetValue,
                    EastShiftComponent = abLine.EastShiftComponent.GetValue(abLine.EastShiftComponent.SourceUnitOfMeasure),
                    NorthShiftComponent = abLine.NorthShiftComponent.GetValue(abLine.NorthShiftComponent.SourceUnitOfMeasure),
                    LastModified = abLine.LastModified
                };
                // Tram line offset and spacing are copied only when the line has a tram line
                // attribute.
                if (abLine.TramLineAttribute != null)
                {
                    abLineSet.TramLineAttribute = new JdEicHelpers.TramLineAttribute(
                        abLine.TramLineAttribute.TramOffset,
                        abLine.TramLineAttribute.TramSpacing);
                }
                list.Add(abLineSet);
            }

            return list;
        }

        public static void openCircleTrackList(string client, string farm, string field, IList<ICircleTrack> paths)
        {
            // Circle tracks are not converted: this only logs the call and asks the user to send a
            // report, and its arguments are not read.
            Telemetry.Info("openCircleTrackList");
            MessageBoxHelper.Show(_("Unexpected data type({0}) is detected.", "Circle Track") + Environment.NewLine +
                                _("Please send user report to get support."));
        }

        public static List<IGuidancePath> openCurvedTrackLineList(string client, string farm, string field, IList<ICurvedTrackLine> paths)
        {
            // Each curved track line with a shape layer becomes an AdaptiveCurveSet, and lines
            // without one are left out of the result.
            var guidancePaths = new List<IGuidancePath>();
            foreach (ICurvedTrackLine curvedTrackLine in paths)
            {
                // A null SignalType is stored as dtiSignalTypeUnknown, and blank names get the
                // Unnamed placeholders.
                var adaptiveGuidancePath = new AdaptiveCurveSet
                {
                    Client = string.IsNullOrWhiteSpace(client) ? "Unnamed client" : client,
                    Farm = string.IsNullOrWhiteSpace(farm) ? "Unnamed farm" : farm,
                    Field = string.IsNullOrWhiteSpace(field) ? "Unnamed field" : field,
                    Name = string.IsNullOrWhiteSpace(curvedTrackLine.Name) ? "Unnamed path" : curvedTrackLine.Name,
                    FileName = curvedTrackLine.FileName,
                    GeometryType = curvedTrackLine.GeometryType.ToString(),
                    SignalType = curvedTrackLine.SignalType is null ? "dtiSignalTypeUnknown" : curvedTrackLine.SignalType.ToString(),
                    RefPoint = new CommonLib.HelperCode.XYZPoint(curvedTrackLine.RefPoint.Longitude.SourceValue,
                                                    curvedTrackLine.RefPoint.Latitude.SourceValue),
                    EastShiftComponent = curvedTrackLine.EastShiftComponent.GetValue(curvedTrackLine.EastShiftComponent.SourceUnitOfMeasure),
                    NorthShiftComponent =
                                         curvedTrackLine.NorthShiftComponent.GetValue(curvedTrackLine.NorthShiftComponent.SourceUnitOfMeasure),
                    LastModified = curvedTrackLine.LastModified
                };
                ISpatialShapeLayer shapeLayer = curvedTrackLine.ShapeLayer;

                if (shapeLayer is not null)
                {
                    adaptiveGuidancePath.ShapeCount = shapeLayer.ShapeCount;

                    shapeLayer.ResetShapeCursor();
                    adaptiveGuidancePath.Curve = new List<CommonLib.HelperCode.XYZPoint>();

                    var extension = new System.Text.StringBuilder();
                    int index = 0;
                    // Points are stored as offsets, and each kept point is RefPoint plus its X and
                    // Y target values. Worked: RefPoint (-93.5, 42.0) with offset (0.001, -0.002)
                    // gives (-93.499, 41.998). Only the current part of each shape is walked.
                    while (shapeLayer.MoveToNextShape())
                    {
                        index++;
                        int pointIndex = 0;
                        shapeLayer.CurrentShape.CurrentPart.ResetPointCursor();
                        while (shapeLayer.CurrentShape.CurrentPart.MoveToNextPoint())
                        {
                            pointIndex++;

                            // Points whose X or Y target value is exactly -999.9 are skipped.
                            if (shapeLayer.CurrentShape.CurrentPart.CurrentPoint.X.TargetValue != -999.9 &&
                                shapeLayer.CurrentShape.CurrentPart.CurrentPoint.Y.TargetValue != -999.9)
                            {
                                var y = shapeLayer.CurrentShape.CurrentPart.CurrentPoint.Y.TargetValue;
                                var x = shapeLayer.CurrentShape.CurrentPart.CurrentPoint.X.TargetValue;

                                var pt = new CommonLib.HelperCode.XYZPoint(adaptiveGuidancePath.RefPoint.X + x,
                                                           adaptiveGuidancePath.RefPoint.Y + y);

                                adaptiveGuidancePath.Curve.Add(pt);

                                extension.AppendLine(pt.X.ToString() + "," + pt.Y.ToString() + "," + curvedTrackLine.Slope.Value.ToString());
                            }
                        }
                    }

                    guidancePaths.Add(adaptiveGuidancePath);
                }
            }

            return guidancePaths;
        }

        private static List<IGuidancePath> openABCurveStream(string client, string farm, string field, IList<IABCurve> curves)
        {
            // Converts each curve with the single-curve overload, keeping the input order.
            var list = new List<IGuidancePath>(curves.Count);
            foreach (IABCurve curve in curves)
            {
                ABCurveSet curveSet = openABCurveStream(client, farm, field, curve);
                list.Add(curveSet);
            }

            return list;
        }

        public static void processBoundary(IBoundary boundary)
        {
            boundary.ShapeLayer.ResetShapeCursor();
            while (boundary.ShapeLayer.MoveToNextShape())
            {
                switch (boundary.SpatialColumns[BoundaryColumnType.PolygonVortex].Value)
                {
                    case (byte)BoundaryType.Field:
                        break;
                    case (byte)BoundaryType.Headland:
                        break;
                    case (byte)BoundaryType.LandUsed:
                        break;
                    case (byte)BoundaryType.Welldrillingarea:
                        break;
                    case (byte)BoundaryType.Obstacle:
                        break;
                    case (byte)BoundaryType.Zone:
                        break;
                }

                IShape shape = boundary.ShapeLayer.CurrentShape;
                shape.ResetPartCursor();
                while (shape.MoveToNextPart())
                {
                    IPart shapePart = shape.CurrentPart;
                    shapePart.ResetPointCursor();
                    while (shapePart.MoveToNextPoint())
                    {
                        var p = shapePart.CurrentPoint;

                        var x = p.X;
                        var y = p.Y;
                    }
                }
            }
        }

        /// <summary>
        /// Each ditch data entry becomes DrainHeights with its IDs and every point of its shape
        /// layer. X and Y are target values, and Z is the entry's elevation value, read again for
        /// each point. The layer must be a DefPointShapeLayer for the as cast to yield a layer.
        /// </summary>
        private static List<JdEicHelpers.DrainHeights> openSwmDitchDataStream(IList<IDitchData> data)
        {
            var list = new List<JdEicHelpers.DrainHeights>();
            foreach (IDitchData d in data)
            {
                var drainHeight = new JdEicHelpers.DrainHeights
                {
                    ID = d.ID,
                    DitchTrackDataSetID = d.DitchTrackDataSetID,
                    DitchTrackID = d.DitchTrackID,
                    Path = new List<CommonLib.HelperCode.XYZPoint>()
                };

                var pointlayer = d.ShapeLayer as DefPointShapeLayer;
                pointlayer.ResetShapeCursor();
                while (pointlayer.MoveToNextShape())
                {
                    pointlayer.CurrentShape.ResetPartCursor();
                    while (pointlayer.CurrentShape.MoveToNextPart())
                    {
                        pointlayer.CurrentShape.CurrentPart.ResetPointCursor();
                        while (pointlayer.CurrentShape.CurrentPart.MoveToNextPoint())
                        {
                            var pt = new CommonLib.HelperCode.XYZPoint(pointlayer.CurrentShape.CurrentPart.CurrentPoint.X.TargetValue,
                                                                       pointlayer.CurrentShape.CurrentPart.CurrentPoint.Y.TargetValue,
                                                                       d.ElevationSpatialValue.Number.SourceValue);
                            drainHeight.Path.Add(pt);
                        }
                    }
                }

                list.Add(drainHeight);
            }

            return list;
        }

        /// <summary>
        /// Casts each design to the concrete DrainDesignType, so any other IDrainDesign
        /// implementation throws InvalidCastException. A drain type named exactly Linear Drain
        /// becomes Linear and every other name becomes BestFit. Linear copies the offset and slope,
        /// while BestFit copies the cut depths and slopes.
        /// </summary>
        private static List<JdEicHelpers.DrainDesign> openSwmDitchDrainDesignStream(IList<IDrainDesign> designs)
        {
            var list = new List<JdEicHelpers.DrainDesign>(designs.Count);
            foreach (IDrainDesign d in designs)
            {
                var castD = (JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common.DrainDesignType)d;
                var drainDesign = new JdEicHelpers.DrainDesign
                {
                    Params = new JdEicHelpers.DrainDesignParams
                    {
                        CutVolume = castD.CutVolume.SourceValue,
                        EquipmentWidth = castD.EquipmentWidth.SourceValue,
                        DrainType = castD.DrainType.EnumerationMember.Name == "Linear Drain"
                            ? JdEicHelpers.DrainDesignType.Linear
                            : JdEicHelpers.DrainDesignType.BestFit
                    },

                    ID = castD.ID,
                    DitchDataID = castD.DitchDataID,
                    DitchTrackDataSetID = castD.DitchTrackDataSetID,
                    DitchTrackID = castD.DitchTrackID
                };

                if (drainDesign.Params.DrainType == JdEicHelpers.DrainDesignType.Linear)
                {
                    drainDesign.Params.LinearFitDrainOffset = castD.LinearFitDrainOffset.SourceValue;
                    drainDesign.Params.LinearFitDrainSlope = -1 * castD.LinearFitDrainSlope.SourceValue; // Invert the slope for Displays
                }
                else
                {
                    drainDesign.Params.MaxBestFitDrainCutDepth = castD.MaxBestFitDrainCutDepth.SourceValue;
                    // Best-fit slopes are negated the same way, so 0.002 becomes -0.002, while cut
                    // depths are copied unchanged.
                    drainDesign.Params.MaxBestFitDrainSlope = -1 * castD.MaxBestFitDrainSlope.SourceValue;
                    drainDesign.Params.MinBestFitDrainCutDepth = castD.MinBestFitDrainCutDepth.SourceValue;
                    drainDesign.Params.MinBestFitDrainSlope = -1 * castD.MinBestFitDrainSlope.SourceValue;
                }

                // The design path uses each point's X and Y target values, with the design's
                // elevation value as Z.
                drainDesign.Path = new List<CommonLib.HelperCode.XYZPoint>();
                var pointlayer = castD.ShapeLayer as DefPointShapeLayer;
                pointlayer.ResetShapeCursor();
                while (pointlayer.MoveToNextShape())
                {
                    pointlayer.CurrentShape.ResetPartCursor();
                    while (pointlayer.CurrentShape.MoveToNextPart())
                    {
                        pointlayer.CurrentShape.CurrentPart.ResetPointCursor();
                        while (pointlayer.CurrentShape.CurrentPart.MoveToNextPoint())
                        {
                            var pt = new CommonLib.HelperCode.XYZPoint(pointlayer.CurrentShape.CurrentPart.CurrentPoint.X.TargetValue,
                                                                       pointlayer.CurrentShape.CurrentPart.CurrentPoint.Y.TargetValue,
                                                                       castD.ElevationSpatialValue.Number.SourceValue);
                            drainDesign.Path.Add(pt);
                        }
                    }
                }

                list.Add(drainDesign);
            }

            return list;
        }

        /// <summary>
        /// Builds one SwmCurveSet holding a Track per ditch-track shape. Track j takes its ID, name
        /// and A/B points from TrackData[j], so TrackData needs at least as many entries as the
        /// layer has shapes. When ditch data exists, track paths are replaced, matched by track ID.
        /// </summary>
        public static List<IGuidancePath> openSwmDitchTrack(string client, string farm, string field, ISurfaceWaterManagementStream stream)
        {
            var path = stream.DitchTrack;
            var outputList = new List<IGuidancePath>();

            var curveSet = new SwmCurveSet(CurveTypes.DitchTrack)
            {
                Client = string.IsNullOrWhiteSpace(client) ? "Unnamed client" : client,
                Farm = string.IsNullOrWhiteSpace(farm) ? "Unnamed farm" : farm,
                Field = string.IsNullOrWhiteSpace(field) ? "Unnamed field" : field,
                LastModified = path.LastModified,
                Name = "[Ditch Tracks]",
                FileName = path.FileName,
                RefPoint = new CommonLib.HelperCode.XYZPoint(path.RefPoint.Longitude.SourceValue, path.RefPoint.Latitude.SourceValue),
                GeometryType = path.GeometryType.ToString(),
                SignalType = path.SignalType is null ? "dtiSignalTypeUnknown" : path.SignalType.ToString()
            };

            var shapLayer = path.ShapeLayer;
            // Tracks is sized from ShapeCount and filled by the loop below, one Track per shape.
            curveSet.ShapeCount = shapLayer.ShapeCount;
            curveSet.Tracks = new List<IAbLine>((int)curveSet.ShapeCount);

            shapLayer.ResetShapeCursor();
            int j = 0; // index of the track, it needs to correspond to a data point in the path.TrackData list

            while (shapLayer.MoveToNextShape())
            {
                // The slope bytes are read as consecutive 4-byte floats in the machine's byte
                // order, so 12 bytes give 3 slopes. The same list is rebuilt for every shape.
                byte[] data = path.Slope.Value;
                var slopes = new List<float>();
                for (int k = 0; k < data.Length; k += 4)
                {
                    float slopeVal = System.BitConverter.ToSingle(data, k);
                    slopes.Add(slopeVal);
                }

                var abLine = new Track
                {
                    ID = path.TrackData[j].ID,
                    Name = string.IsNullOrWhiteSpace(path.TrackData[j].Name) ? "Unnamed path" : path.TrackData[j].Name,
                    NumberOfSegments = path.TrackData[j].NumberOfSegments,
                    APoint = new CommonLib.HelperCode.XYZPoint(path.TrackData[j].APoint.Longitude.SourceValue,
                                                    path.TrackData[j].APoint.Latitude.SourceValue),
                    BPoint = new CommonLib.HelperCode.XYZPoint(path.TrackData[j].BPoint.Longitude.SourceValue,
                                                    path.TrackData[j].BPoint.Latitude.SourceValue),
                    Heading = path.TrackData[j].Heading.TargetValue,
                    EastShiftComponent =
                        path.TrackData[j].EastShiftComponent.GetValue(path.TrackData[j].EastShiftComponent.SourceUnitOfMeasure),
                    NorthShiftComponent =
                        path.TrackData[j].NorthShiftComponent.GetValue(path.TrackData[j].NorthShiftComponent.SourceUnitOfMeasure)
                };

                shapLayer.CurrentShape.ResetPartCursor();
                while (shapLayer.CurrentShape.MoveToNextPart())
                {
                    int index = 0;
                    shapLayer.CurrentShape.CurrentPart.ResetPointCursor();
                    while (shapLayer.CurrentShape.CurrentPart.MoveToNextPoint())
                    {
                        // Each point is TrackData[j]'s A point, in target values, plus the point's
                        // X and Y offsets. Its Z is the slope at the same index, which restarts at
                        // 0 for each part, so a part may hold no more points than there are
                        // slopes.
                        var y = path.TrackData[j].APoint.Latitude.TargetValue + shapLayer.CurrentShape.CurrentPart.CurrentPoint.Y.TargetValue;
                        var x = path.TrackData[j].APoint.Longitude.TargetValue + shapLayer.CurrentShape.CurrentPart.CurrentPoint.X.TargetValue;
                        var pathPt = new CommonLib.HelperCode.XYZPoint(x, y, slopes[index]);

                        // Path stays null for a shape that has no points.
                        if (abLine.Path == null)
                        {
                            abLine.Path = new List<CommonLib.HelperCode.XYZPoint>();
                        }

                        abLine.Path.Add(pathPt);
                        index++;
                    }
                }

                curveSet.Tracks.Add(abLine);
                j++;
            }

            outputList.Add(curveSet);

            // Design paths take priority, and ditch heights are used only when there are no
            // designs. A track with no matching ID keeps the path built above, and when several
            // entries share a track ID the last one wins.
            if (stream.DitchData != null)
            {
                if (stream.DrainDesign != null && stream.DrainDesign.Count > 0)
                {
                    foreach (JdEicHelpers.DrainDesign design in openSwmDitchDrainDesignStream(stream.DrainDesign))
                    {
                        if (curveSet.Tracks.FirstOrDefault(t => t is Track track && track.ID == design.DitchTrackID) is Track founder)
                        {
                            founder.Path = design.Path;
                        }
                    }
                }
                else
                {
                    foreach (JdEicHelpers.DrainHeights surface in openSwmDitchDataStream(stream.DitchData))
                    {
                        if (curveSet.Tracks.FirstOrDefault(t => t is Track track && track.ID == surface.DitchTrackID) is Track founder)
                        {
                            founder.Path = surface.Path;
                        }
                    }

                }
            }

            return outputList;

        }


        /// <summary>
        /// Builds one SwmCurveSet with a Track per levee shape, taking each name and A/B points
        /// from TrackData[j] in shape order. Unlike ditch tracks, levee tracks get no ID, no slope
        /// Z values and no replacement paths.
        /// </summary>
        public static List<IGuidancePath> openSwmLeveeTrack(string client, string farm, string field, ILeveeTrack path)
        {
            var outputList = new List<IGuidancePath>();

            var curveSet = new SwmCurveSet(CurveTypes.LeveeTrack)
            {
                Client = string.IsNullOrWhiteSpace(client) ? "Unnamed client" : client,
                Farm = string.IsNullOrWhiteSpace(farm) ? "Unnamed farm" : farm,
                Field = string.IsNullOrWhiteSpace(field) ? "Unnamed field" : field,
                LastModified = path.LastModified,
                Name = "[Levee Tracks]",
                FileName = path.FileName,
                RefPoint = new CommonLib.HelperCode.XYZPoint(path.RefPoint.Longitude.SourceValue, path.RefPoint.Latitude.SourceValue),
                GeometryType = path.GeometryType.ToString(),
                SignalType = path.SignalType is null ? "dtiSignalTypeUnknown" : path.SignalType.ToString()
            };

            var shapLayer = path.ShapeLayer;
            curveSet.ShapeCount = shapLayer.ShapeCount;
            curveSet.Tracks = new List<IAbLine>((int)curveSet.ShapeCount);

            shapLayer.ResetShapeCursor();
            int j = 0; // index of the track, it needs to correspond to a data point in the path.TrackData list

            while (shapLayer.MoveToNextShape())
            {
                var abLine = new Track
                {
                    Name = string.IsNullOrWhiteSpace(path.TrackData[j].Name) ? "Unnamed path" : path.TrackData[j].Name,
                    NumberOfSegments = path.TrackData[j].NumberOfSegments,
                    APoint = new CommonLib.HelperCode.XYZPoint(path.TrackData[j].APoint.Longitude.SourceValue,
                                                    path.TrackData[j].APoint.Latitude.SourceValue),
                    BPoint = new CommonLib.HelperCode.XYZPoint(path.TrackData[j].BPoint.Longitude.SourceValue,
                                                    path.TrackData[j].BPoint.Latitude.SourceValue),
                    Heading = path.TrackData[j].Heading.TargetValue,
                    EastShiftComponent =
                        path.TrackData[j].EastShiftComponent.GetValue(path.TrackData[j].EastShiftComponent.SourceUnitOfMeasure),
                    NorthShiftComponent =
                        path.TrackData[j].NorthShiftComponent.GetValue(path.TrackData[j].NorthShiftComponent.SourceUnitOfMeasure)
                };

                shapLayer.CurrentShape.ResetPartCursor();
                while (shapLayer.CurrentShape.MoveToNextPart())
                {
                    shapLayer.CurrentShape.CurrentPart.ResetPointCursor();
                    while (shapLayer.CurrentShape.CurrentPart.MoveToNextPoint())
                    {
                        // Points are the A point target values plus the shape offsets. An A point
                        // at (-93.5, 42.0) with offset (0.0005, 0.0) gives (-93.4995, 42.0).
                        var y = path.TrackData[j].APoint.Latitude.TargetValue + shapLayer.CurrentShape.CurrentPart.CurrentPoint.Y.TargetValue;
                        var x = path.TrackData[j].APoint.Longitude.TargetValue + shapLayer.CurrentShape.CurrentPart.CurrentPoint.X.TargetValue;
                        var pathPt = new CommonLib.HelperCode.XYZPoint(x, y);

                        if (abLine.Path == null)
                        {
                            abLine.Path = new List<CommonLib.HelperCode.XYZPoint>();
                        }

                        abLine.Path.Add(pathPt);
                    }
                }

                curveSet.Tracks.Add(abLine);
                j++;
            }

            outputList.Add(curveSet);

            return outputList;
        }
    }
}
