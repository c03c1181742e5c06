/*
 * Manages the project's drain lines, boundaries and point labels, all held in ProjectVariables. It
 * builds manual drains from the temporary node list by sampling elevations on the current surface
 * raster. It also exports drain text, converts drain and label positions from UTM to lat/long, and
 * handles delete, rename, reverse and default naming. Most editing methods finish by setting
 * Temp.HasChanged and asking CommunicationsHub for a redraw or firing a change event. A separate
 * factory method builds a fresh project variables object from the application settings.
 */
using WelveRix.ViewModels;
using Hardcodet.Wpf.GenericTreeView;
using MapLib;
using Microsoft.Win32;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommonLib.Comms;
using System.Windows;
using ImportExportLib;
using System.IO;
using Newtonsoft.Json;
using System.Security.Principal;
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using static CommonLib.HelperCode.FileHelpers;
using HelixToolkit.Wpf;
using WelveRix.Helpers;



namespace WelveRix.Models
{
    public partial class AppModel : NotifyPropertyChanged
    {


        



		#region Manual Drains

        /// <summary>
        /// This funcion should be called once manual drains are created.
        /// </summary>
        /// <param name="manualDrain">if editing existing drain - this param is the one we're editing</param>
        public bool ApplyManualDrains(DrainLine manualDrain = null)
        {
            // Captured before any work so that the settings in force when the drain was applied
            // are the ones handed to CacheUtil after a successful run.
            var currentManualDrainSettings = ProjectVariables.ManualDrains;

            // The busy indicator and the telemetry tracker are both disposed when the block ends,
            // whether the method returns early, fails or succeeds. The tracker is also needed in
            // the catch to record the exception.
            using (BusyIndicationStatus.Start(Translation._("Applying manual drains."), true))
            using (var tracker = CommonLib.Telemetry.TrackFunction("Manual Drains", this.BusyIndicationStatus))
            {
                try
                {
                    // Nodes are sampled on the design surface only when Temp.UseDesignSurface is
                    // set, otherwise on the original surface. Either way the raster comes from the
                    // current entry of the undo/redo history.
                    SurfaceLayerTypesV2 surfaceType = ProjectVariables.Temp.UseDesignSurface ? SurfaceLayerTypesV2.Design : SurfaceLayerTypesV2.Original;
                    RasterStoreFast surface = ProjectVariables.SurfaceRasterStoresHistory.Current[surfaceType];

                    var manualDrainPoints = new List<XYZPoint>();
                    // Each temporary node becomes one XYZPoint in order, with its elevation taken
                    // from the raster. A node counts as on the surface only when the lookup
                    // returns a value that is not null and is neither double.MaxValue nor
                    // double.MinValue.
                    foreach (var manualDrainNode in ProjectVariables.Temp.ManualDrainNodes)
                    {
                        var rasterValue = RasterMorphs.GetRasterValue(surface, manualDrainNode);
                        if (rasterValue != null && rasterValue != double.MaxValue && rasterValue != double.MinValue)
                        {
                            manualDrainPoints.Add(new XYZPoint(manualDrainNode, rasterValue.Value));
                            continue;
                        }

                        // An off-surface first node is pulled onto the surface. Both it and the
                        // second node are converted to grid cells, and FindNonNullPointOnLine
                        // searches between them with the second node's cell passed first. The cell
                        // it finds replaces the node. With only one node, reading index 1 throws,
                        // and the outer catch turns that into a false result.
                        if (manualDrainNode == ProjectVariables.Temp.ManualDrainNodes.First())
                        {
                            var pt1 = RasterMorphs.UTM2GridPoint_Obsolete(surface, manualDrainNode);
                            var pt2 = RasterMorphs.UTM2GridPoint_Obsolete(surface, ProjectVariables.Temp.ManualDrainNodes[1]);

                            Point<int> pointOnSurface;
                            try
                            {
                                pointOnSurface = GridHelpers.FindNonNullPointOnLine(
                                    surface.Grid, surface.NullValue, pt2, pt1);
                            }
                            catch
                            {
                                throw;
                            }

                            var positionOnSurface = RasterMorphs.GridPoint2UTM(surface, pointOnSurface);
                            manualDrainPoints.Add(new XYZPoint(positionOnSurface, RasterMorphs.GetRasterValue(surface, positionOnSurface).Value));
                        }
                        else if (manualDrainNode == ProjectVariables.Temp.ManualDrainNodes.Last())
                        {
                            // An off-surface last node is handled the same way, searching between
                            // the second-to-last node's cell and its own. This lets a drain start
                            // or end just beyond the edge of the raster.
                            var ptA = RasterMorphs.UTM2GridPoint_Obsolete(surface, ProjectVariables.Temp.ManualDrainNodes[ProjectVariables.Temp.ManualDrainNodes.Count - 2]);
                            var ptB = RasterMorphs.UTM2GridPoint_Obsolete(surface, manualDrainNode);

                            Point<int> pointOnSurface;
                            pointOnSurface = GridHelpers.FindNonNullPointOnLine(
                                    surface.Grid, surface.NullValue, ptA, ptB);

                            var positionOnSurface = RasterMorphs.GridPoint2UTM(surface, pointOnSurface);
                            manualDrainPoints.Add(new XYZPoint(positionOnSurface, RasterMorphs.GetRasterValue(surface, positionOnSurface).Value));
                        }
                        else
                        {
                            // An interior node off the surface cannot be snapped. The method shows
                            // a nonblocking alert and returns false before any drain is created or
                            // changed.
                            MessageBoxHelper.ShowNonblocking(Translation._("Only the first and last nodes could be outside of surface.")
                                                             + Environment.NewLine + Translation._("Please move it and try again."), Translation._("Alert"), MessageBoxButton.OK);
                            return false;
                        }
                    }

                    // With no drain passed in, a new manual drain is created and numbered from the
                    // existing manual drains. For example, two existing manual drains give the
                    // name "Manual Drain 3"; with no drain collection at all the count is 0,
                    // giving "Manual Drain 1".
                    if (manualDrain == null)  // New drain
                    {

                        var newManualDrain = new DrainLine()
                        {
                            RealPoints = manualDrainPoints,
                            IsManualDrain = true,
                            Name = Translation._("Manual Drain") + " " + ((ProjectVariables.Drains?.Count(d => d.IsManualDrain) ?? 0) + 1)
                        };

                        // Drains may still be null in a new project, so the collection is created
                        // here holding the first drain.
                        if (ProjectVariables.Drains == null)
                        {
                            ProjectVariables.Drains = new ObservableCollection<DrainLine>() { newManualDrain };
                        }
                        else
                        {
                            ProjectVariables.Drains.Add(newManualDrain);
                        }


                        // Design stats are generated and logged only for newly created drains,
                        // never for edits.
                        DesignStatsCalculator.GenerateAndLogStats(this, new List<DrainLine>() { newManualDrain });

                    }
                    else
                    {
                        // Editing replaces the existing drain's points in place, so its name and
                        // other settings are kept.
                        manualDrain.RealPoints = manualDrainPoints;
                    }

                    // Caching the new ManualDrainSettings
                    CacheUtil.CacheValues(currentManualDrainSettings);

                    // Clears the hide flag before the redraw request so the new or edited drain is
                    // actually drawn.
                    ProjectVariables.Temp.SkipDrawingDrainLines = false;

                    WelveRix.Singleton.CommunicationsHub.ReqestDrainsRedraw();
                }
                catch(Exception ex)
                {
                    // Any exception in the block, including one rethrown from the first-node
                    // search, is recorded and shown to the user. The method then returns false.
                    tracker.TrackException(ex);
                    MessageBoxHelper.ShowNonblocking(Translation._("Failed to create manual drain. Please try again.") + Environment.NewLine + ex.Message, "");
                    return false;
                }
            }
            return true;
        }

		#endregion
        /// <summary>
        /// Writes ProjectVariables.DrainsString to a text file the user picks. It returns without
        /// writing when there are no drains or the dialog is not confirmed with OK.
        /// </summary>
        public void SaveDrainsAsTxt()
        {
            
            var ll = ProjectVariables.ContourCollection;
            if (ProjectVariables.Drains == null || !ProjectVariables.Drains.Any())
            {
                MessageBoxHelper.ShowNonblocking(Translation._("Odd... There are no drains to save..."));
                return;
            }
            var fileInfo = new SaveFileDialog() { DefaultExt = ".txt", Filter = "Text File (.txt)|*.txt", AddExtension = true, CheckPathExists = true, FileName = "drains.txt" };

            if (fileInfo.ShowDialog(CommonLib.HelperCode.ActiveWindow.Get) != true)
            {
                return;
            }

            var sb = ProjectVariables.DrainsString;

            // StreamWriter opened on a path replaces any existing file rather than appending to
            // it.
            using (TextWriter tw = new StreamWriter(fileInfo.FileName))
            {
                tw.Write(sb);
            }
            // After writing, access to the file is granted to authenticated users via
            // FileHelpers.Permissions.
            FileHelpers.Permissions.GrantAccess(fileInfo.FileName, WellKnownSidType.AuthenticatedUserSid);
        }

        /// <summary>
        /// Returns one (name, points) pair per drain, in collection order, taken from Points rather
        /// than RealPoints. When convertToLl is true the points are converted from UTM to lat/long.
        /// ProjectVariables.Drains must not be null here, because Count is read without a check.
        /// </summary>
        private List<Tuple<String, List<Point>>> getDrainPointAndName(bool convertToLl = true)
        {
            var collection = ProjectVariables.Drains;
            // The zone string is the zone followed by the hemisphere; for example, zone 55 with
            // hemisphere "S" gives "55S".
            var zoneHem = string.Format("{0}{1}", ProjectVariables.UtmZone, ProjectVariables.UtmNS);
            List<Tuple<String,List<Point>>> utmPointList = new List<Tuple<String, List<Point>>>(collection.Count);
            for (var j = 0; j < collection.Count; j++)
            {
                // Only X and Y are kept, so elevation is dropped from the result.
                var XYZ = collection[j].Points.Select(p => new System.Windows.Point(p.X, p.Y));
                if (convertToLl)
                {
                    utmPointList.Add(new Tuple<String, List<System.Windows.Point>>(collection[j].Name, CommonLib.HelperCode.CoordsConvert.ConvertUtmToLl(XYZ, zoneHem)));
                }
                else
                {
                    utmPointList.Add(new Tuple<String,List<System.Windows.Point>>(collection[j].Name, XYZ.ToList()));
                }
            }
            
            return utmPointList;
        }
        /// <summary>
        /// Builds new PointLabel objects and leaves the originals untouched. Each copy keeps the
        /// label text, its position is converted from UTM to lat/long, and Z is set to NaN because
        /// elevation is not carried over.
        /// </summary>
        public List<PointLabel> getPointLabelsAsLl(List<PointLabel> pointLabels)
        {
            List<PointLabel> ll = new List<PointLabel>();
            foreach(var item in pointLabels)
            {
                PointLabel label = new PointLabel
                {
                    Label = item.Label,
                    Position = new XYZPoint(CommonLib.HelperCode.CoordsConvert.ConvertUtmToLl(item.Position.ToPoint(), ProjectVariables.UtmZone + ProjectVariables.UtmNS), double.NaN)
                };
                ll.Add(label);

            }
            return ll;
        }
        /// <summary>
        /// Flattens the RealPoints of every drain that is not an autodrain into one list. A null
        /// collection gives an empty list.
        /// </summary>
        public List<XYZPoint> GetAllDrainsPoints(ObservableCollection<DrainLine> drainLines)
        {
            var pointList = new List<XYZPoint>();
            foreach (var drain in drainLines ?? Enumerable.Empty<DrainLine>())
            {               
                if (drain.IsAutodrain)
                {
                    continue;
                }
                pointList.AddRange(drain.RealPoints);
            }
            return pointList;
        }

        public void DeleteDrains(IEnumerable<DrainLine> drainNames)
        {
            // ToList takes a snapshot first, so the argument can be a view over
            // DrainsBeingCollected itself without the loop enumerating a collection it is
            // changing.
            foreach (var drain in drainNames.ToList())
            {
                ProjectVariables.DrainsBeingCollected.Remove(drain);
            }

            // The elevation range is recomputed after removal, then both the drain-path raw points
            // and the drain lines are redrawn.
            UpdateElevationRange();

            WelveRix.Singleton.CommunicationsHub.RequestAllRawPointsRedraw(this,
                WelveRix.Helpers.RawDataModes.DrainPaths);
                
            WelveRix.Singleton.CommunicationsHub.ReqestDrainsRedraw();
        }

        public void DeleteBoundaries(IEnumerable<BoundaryLine> boundaryNames)
        {
            // Count() enumerates the argument once for telemetry before the loop enumerates it
            // again, so a null argument throws here.
            using (CommonLib.Telemetry.TrackFunction("Boundary", "Delete", ("boundary count", boundaryNames.Count())))
            {
                foreach (var boundary in boundaryNames.ToList())
                {
                    ProjectVariables.BoundariesBeingCollected.Remove(boundary);
                }

                UpdateElevationRange();

                WelveRix.Singleton.CommunicationsHub.RequestAllRawPointsRedraw(this,
                    WelveRix.Helpers.RawDataModes.Boundaries);
            }
        }

        /// <summary>
        /// Unlike the drain version, this uses each boundary's Points and does not filter anything
        /// out. A null collection gives an empty list.
        /// </summary>
        public List<XYZPoint> GetAllBoundariesPoints(ObservableCollection<BoundaryLine> boundaryLines)
        {
            var pointList = new List<XYZPoint>();
            foreach (var boundary in boundaryLines ?? Enumerable.Empty<BoundaryLine>())
            {               
                pointList.AddRange(boundary.Points);
            }
            return pointList;
        }

        /// <summary>
        /// A null drain is ignored. Otherwise the point order is reversed and the stored profile is
        /// cleared, since it was computed for the old direction. Settings tied to direction are
        /// then adjusted, depending on how the drain was created.
        /// </summary>
        public void ReverseDrainLine(DrainLine drainLine)
        {
            if (drainLine == null)
            {
                return;
            }

            drainLine.ReversePoints();
            drainLine.DrainProfile = null;

            if (drainLine.CreateMethod == DrainCreateMethod.LinearTwoPoint)
            {
                // The two-point slope is reset to NaN rather than negated, so it has to be set
                // again for the new direction.
                drainLine.LinearSlopePercentage = double.NaN;
            }
            else if (drainLine.CreateMethod == DrainCreateMethod.ThreePointMultiPass)
            {
                // The start and end locks, with their types, are swapped so each stays attached to
                // the same physical end of the drain after the points are reversed.
                var startLock = drainLine.MultiFitStartLock;
                var startLockType = drainLine.MultiFitStartLockType;

                drainLine.MultiFitStartLock = drainLine.MultiFitEndLock;
                drainLine.MultiFitStartLockType = drainLine.MultiFitEndLockType;

                drainLine.MultiFitEndLock = startLock;
                drainLine.MultiFitEndLockType = startLockType;
            }

            WelveRix.Singleton.CommunicationsHub.ReqestDrainsRedraw();
            ProjectVariables.Temp.HasChanged = true;
        }

        /// <summary>
        /// Suggests a name of the form "Drain N" that no other drain in CurrentDrains already uses,
        /// with the target drain excluded.
        /// </summary>
        public string GetDefaultDrainName(DrainLine targetDrainLine)
        {
            string newDrainName;
            var sameNameDrains = ProjectVariables.CurrentDrains.Where(drain => drain != targetDrainLine);
            
            int counter = 1;
            if (sameNameDrains?.Any()==true)
            {
                // The counter starts at 1 plus the number of other drains whose name begins with
                // "Drain ", compared case-insensitively. For example, others named "Drain 1" and
                // "Drain 3" give a counter of 3.
                counter = counter + sameNameDrains.Count(drain => drain.Name.StartsWith("Drain ", StringComparison.CurrentCultureIgnoreCase));
            }

            // The loop then moves past any exact match. In the example, "Drain 3" is taken, so the
            // result is "Drain 4".
            do
            {
                newDrainName = Translation._("Drain") + " " + counter++;
            }
            while (sameNameDrains.Any(drain => drain.Name == newDrainName));
            return newDrainName;
        }

        /// <summary>
        /// Works the same way as GetDefaultDrainName, but over BoundariesBeingCollected and using
        /// the translated "Boundary" prefix both for counting and for the generated name.
        /// </summary>
        public string GetDefaultBoundaryName(BoundaryLine targetBoundaryLine)
        {
            string newDrainName;
            var sameNameBoundaries = ProjectVariables.BoundariesBeingCollected.Where(boundary => boundary != targetBoundaryLine);

            int counter = 1;
            if (sameNameBoundaries?.Any()==true)
            {
                counter = counter + sameNameBoundaries.Count(boundary => boundary.Name.StartsWith(Translation._("Boundary") + " ", StringComparison.CurrentCultureIgnoreCase));
            }

            do
            {
                newDrainName = Translation._("Boundary") + " " + counter++;
            }
            while (sameNameBoundaries.Any(drain => drain.Name == newDrainName));
            return newDrainName;
        }

        public bool AddPointLabel(PointLabel pointLabel)
        {
            // A label is rejected when it is null or when its X or Y is zero or negative. Position
            // must not be null, because it is dereferenced here.
            if(pointLabel == null || pointLabel.Position.X <= 0 || pointLabel.Position.Y <= 0)
            {
                return false;
            }
            using (CommonLib.Telemetry.TrackFunction("Add Marker", ("Name", pointLabel.Label)))
            {
                ProjectVariables.PointLabels.Add(pointLabel);
            }
            DiagnosticsLogger.Log("EXE Marker_" + ProjectVariables.Temp.CurrentWizardStep.ToString() + "_" +
                pointLabel.Label + "_" + pointLabel.Position);
            // After adding, the label is logged, the hide flag for labels is cleared, listeners
            // are notified and the project is marked as changed.
            ProjectVariables.Temp.SkipDrawingPointLabels = false;
            
            WelveRix.Singleton.CommunicationsHub.FireOnPointLabelsChangedEvent(this);
            ProjectVariables.Temp.HasChanged = true;
            return true;
        }

        public void DeletePointLabels(IEnumerable<PointLabel> pointLabels)
        {
            bool hasChanged = false;
            // A null argument is treated as empty. The event fires and the dirty flag is set only
            // if at least one label was actually removed.
            foreach (var pointLabel in pointLabels ?? Enumerable.Empty<PointLabel>())
            {
                hasChanged |= ProjectVariables.PointLabels.Remove(pointLabel);
            }

            if (hasChanged)
            {
                WelveRix.Singleton.CommunicationsHub.FireOnPointLabelsChangedEvent(this);

                ProjectVariables.Temp.HasChanged = true;
            }
        }

        public void renamePointLabel(PointLabel pointLabel, string newName)
        {
            // Looks up the stored label by both its text and its position, and renames only the
            // first match. The change event and dirty flag are raised even when nothing matches.
            var actualPointLabelToRename = ProjectVariables.PointLabels.FirstOrDefault(p => p.Label == pointLabel.Label && p.Position == pointLabel.Position);

            if (actualPointLabelToRename != null)
                actualPointLabelToRename.Label = newName;

            WelveRix.Singleton.CommunicationsHub.FireOnPointLabelsChangedEvent(this);
            ProjectVariables.Temp.HasChanged = true;
            
        }

        public void renameDrainLine(DrainLine drainLine, string newName)
        {
            // Matches by name alone within DrainsBeingCollected. If several drains share the name,
            // only the first is renamed, and the redraw and dirty flag happen even when nothing
            // matches.
            var actualDrainToRename = ProjectVariables.DrainsBeingCollected.FirstOrDefault(d => d.Name == drainLine.Name);
            if (actualDrainToRename != null)
                actualDrainToRename.Name = newName;

            WelveRix.Singleton.CommunicationsHub.ReqestDrainsRedraw();
            ProjectVariables.Temp.HasChanged = true;
           

        }

        public void renameBoundaryLine(BoundaryLine boundaryLine, string newName)
        {
            using (CommonLib.Telemetry.TrackFunction("Boundary", "Rename", ("name original", boundaryLine.Name), ("name new", newName)))
            {
                // Matches by name alone within BoundariesBeingCollected, renaming only the first
                // match, all inside the telemetry scope.
                var actualBoundaryToRename = ProjectVariables.BoundariesBeingCollected.FirstOrDefault(d => d.Name == boundaryLine.Name);
                if (actualBoundaryToRename != null)
                    actualBoundaryToRename.Name = newName;

                WelveRix.Singleton.CommunicationsHub.RequestAllRawPointsRedraw(this, WelveRix.Helpers.RawDataModes.Boundaries);
                ProjectVariables.Temp.HasChanged = true;
            }

        }


        public bool? LanguageTranslationFilesExists
        {
            get
            {
                // Computed once and cached in the backing field, so after the first read the
                // result is never null. It is true only when a "Locale" folder under the current
                // working directory exists and contains at least one subdirectory.
                if (_languageTranslationFilesExists == null)
                {
                    _languageTranslationFilesExists = false;
                    var localeDir = Path.Combine(Directory.GetCurrentDirectory(), "Locale");
                    if (Directory.Exists(localeDir) && Directory.GetDirectories(localeDir).Length != 0)
                    {
                        _languageTranslationFilesExists = true;
                    }
                }
                return _languageTranslationFilesExists;
            }
        }

        public LorvaLioProjectVariablesV2 CreateNewProjectVariablesFromSettings(LorvaLioSettings ApplicationSettings)
        {
            // Created with the current save-format version number. Point labels and linework are
            // then cleared when those collections are present.
            var NewProjectVariables = new LorvaLioProjectVariablesV2(ImportExportLib.TCISaveFormat.LorvaLioProjectVariablesV2_JustWhatsSerialised.CurrentVersionNumber);

            if (NewProjectVariables.PointLabels != null)
                NewProjectVariables.PointLabels.Clear();

            if (NewProjectVariables.Linework != null)
                NewProjectVariables.Linework.Clear();

            // The grower, farm and field selections are copied from the last values stored in the
            // application settings.
            NewProjectVariables.SelectedGrower = ApplicationSettings.LastGrower;
            NewProjectVariables.SelectedFarm = ApplicationSettings.LastFarm;
            NewProjectVariables.SelectedField = ApplicationSettings.LastField;

            NewProjectVariables.SurfaceRasterStoresHistory = new UndoRedoHistory<ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast>>(2);
            // The project file name points to the default autosave path. HasChanged is set to
            // false so the fresh project does not start out marked as changed.
            NewProjectVariables.Temp.ProjectFilename = LorvaLioSettings.DefaultAutosavePath;
            NewProjectVariables.Temp.HasChanged = false;

            return NewProjectVariables;
        }

        public GPSManager GPSManager { get => _gPSManager; private set => setValue(ref _gPSManager, value); }
    }


}
