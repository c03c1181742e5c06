/*
 * Backs the map window and decides, when it closes, what happens to the changes made in it.
 * TryPersistChanges switches on the current wizard step and, in the design step, on the design
 * type, and asks the user to keep, undo or cancel where something is pending. Keeping usually
 * clears the raster history so the current surfaces become the new base, while undoing rolls the
 * history back inside a transaction and copies the rasters to the regions again. A Cancel sets
 * reqClose, which makes the method return false. All state is shared through the AppModel
 * singleton and its ProjectVariables.
 */
using System;
using System.Linq;
using WelveRix.Controller;
using CommonLib;
using CommonLib.HelperCode;
using System.Windows;
using static NGettext.Wpf.Translation;
using static CommonLib.Telemetry;
using MapLib;
using WelveRix.Views.Windows.MapperBlades;
using WelveRix.Helpers;
using WelveRix.Models;

namespace WelveRix.ViewModels
{
    public class LorvaLioMapperViewModel : LorvaLioWizardBaseViewModel
    {
        public LorvaLioMapperViewModel() : base() { }

        public MapperController MapController { get; set; }

        public bool MapperIsClosedOrClosing { get; set; }

        /// <summary>
        /// Prompt yes no cancel about unsaved changes, Yes copies map changes to surface where relevant
        /// </summary>
        internal bool TryPersistChanges()
        {
            // Despite its name, this is true when the user chose Cancel; the method returns its
            // negation, so it returns false only after a Cancel answer.
            bool reqClose = false;
            var variables = AppModel?.ProjectVariables;
            // historyStack is the undo history of the surface raster stores, and its Current entry
            // holds the layers being edited.
            var historyStack = variables?.SurfaceRasterStoresHistory;

            // Wizard steps not listed in this switch get no handling, and the method returns true.
            switch (variables.Temp.CurrentWizardStep)
            {
                // The pending selection is dropped first, then the user is asked about the
                // collected points. Yes clears the history's current store, No leaves it as it is,
                // and Cancel returns false at once, so the collection mode is not saved.
                case LorvaLioWizardSteps.Collect:
                    AppModel.ProjectVariables.Temp.SelectionInProgress = null;
                    var result = AppModel.CheckIfChangesToCollectedPointsShouldBePersisted();
                    if (result == MessageBoxResult.Yes)
                        variables?.SurfaceRasterStoresHistory?.Current?.Clear();
                    else if (result == MessageBoxResult.Cancel)
                        return false;

                    // The collection mode used in this session is stored as the default for next
                    // time, and the settings are written at once.
                    AppModel.ApplicationSettings.LastCollectionMode = AppModel.ProjectVariables.Temp.CollectionMode;
                    AppModel.SaveSettings();
                    break;
                // Two separate prompts can appear here: first the collected-points prompt, where
                // Yes clears the current store and Cancel returns false at once, and then the surface
                // prompt if the cloned raster store has changed.
                case LorvaLioWizardSteps.Elevation:
                    AppModel.ProjectVariables.Temp.SelectionInProgress = null;
                    var pointsResult = AppModel.CheckIfChangesToCollectedPointsShouldBePersisted();
                    if (pointsResult == MessageBoxResult.Yes)
                        variables?.SurfaceRasterStoresHistory?.Current?.Clear();
                    else if (pointsResult == MessageBoxResult.Cancel)
                        return false;

                    if (AppModel.ProjectVariables.Temp.HasChangedClonedRasterStore)
                    {
                        var result1 = MessageBoxHelper.Show(_("Keep this surface?") + "\n" + _("Any existing design will be cleared."), string.Empty, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                        if (result1 == MessageBoxResult.Cancel)
                            reqClose = true;
                        else if (result1 == MessageBoxResult.Yes) //Make changes permanent
                        {
                            // Keeping logs the save, deletes all levees as the prompt warns, and
                            // clears the history with Clear(true).
                            variables.ActivityLog.Add(new LogActivity() { Title = _("Saved elevation surface") });
                            AppModel.DeleteAllLevees();
                            historyStack.Clear(true);
                        }
                        else //Undo
                        {
                            variables.ActivityLog.Add(new LogActivity() { Title = _("Reset Elevation surface") });
                            // With nothing to undo, the history is only cleared with Clear(false),
                            // and the regions are not recopied.
                            if (historyStack.CanUndo)
                            {
                                historyStack.BeginTransaction(); //start a new transaction that will undo to the original state.
                                historyStack.Undo();
                                variables.Temp.AppliedOffSet = 0;
                                historyStack.Clear(true); //remove the intermediate state and return to the original state
                                historyStack.EndTransaction();
                                // The regions are refreshed from the raster stores only after the
                                // transaction has ended, so they pick up the restored surface.
                                AppModel.CopyRasterStoresToRegions();
                            }
                            else
                                historyStack.Clear(false);
                        }
                    }

                    break;
                // Each design type has its own pending state, so the prompt and the effect of Yes
                // and No differ per type; a type with nothing pending just breaks.
                case LorvaLioWizardSteps.Design:
                    //logic to discover what the change is and how to react to it goes here, it will change based on what design type is in play
                    switch (variables.Temp.CurrentDesignType)
                    {
                        // These three design types need no handling on close.
                        case LorvaLioDesignTypes.PointLabelManager:
                         case LorvaLioDesignTypes.FlowPaths:
                        case LorvaLioDesignTypes.Watershed:
                            break;
                        case LorvaLioDesignTypes.BestFit:
                        case LorvaLioDesignTypes.MultiFit:
                        case LorvaLioDesignTypes.Smooth: //we should already be prompted when we're doing each op whether we should accept it or not
                        case LorvaLioDesignTypes.Offset:
                            // If the current store holds neither a Design nor a DesignAlternate
                            // layer, there is nothing to keep or undo, so no prompt is shown.
                            if (variables.SurfaceRasterStoresHistory?.Current?.GetValueIfExist(SurfaceLayerTypesV2.Design) == null && variables.SurfaceRasterStoresHistory?.Current?.GetValueIfExist(SurfaceLayerTypesV2.DesignAlternate) == null)
                                break;
                            if(historyStack.CanUndo)
                            {
                                // If the cloned store has not changed, the answer is taken as No
                                // and the undo path runs with no prompt. Example: a design layer
                                // is present, CanUndo is true and HasChangedClonedRasterStore is
                                // false, so opResult is No and the design is rolled back silently.
                                var opResult = AppModel.ProjectVariables.Temp.HasChangedClonedRasterStore ? MessageBoxHelper.Show(_("Keep this design surface?"), "", MessageBoxButton.YesNoCancel, MessageBoxImage.Question) : MessageBoxResult.No;
                                if (opResult == MessageBoxResult.Cancel)
                                    reqClose = true;
                                else if (opResult == MessageBoxResult.Yes) //Make changes permanent
                                {
                                    variables.ActivityLog.Add(new LogActivity() { Title = _("Saved Design") });
                                    // Saving a design clears every saved drain's profile, deletes
                                    // all levees and then marks the project as changed.
                                    foreach (var drain in variables?.Drains ?? Enumerable.Empty<DrainLine>()) drain.DrainProfile = null;
                                    AppModel.DeleteAllLevees();
                                    historyStack.Clear(true);
                                    variables.Temp.HasChanged = true;
                                }
                                else //Undo
                                {
                                    historyStack.BeginTransaction(); //start a new transaction that will undo to the original state.
                                    historyStack.Undo();
                                    variables.Temp.AppliedOffSet = 0;
                                    historyStack.Clear(true); //remove the intermediate state and return to the original state
                                    historyStack.EndTransaction();
                                    AppModel.CopyRasterStoresToRegions();
                                    // Clearing the flag means a later pass through this method
                                    // will not prompt for this store.
                                    AppModel.ProjectVariables.Temp.HasChangedClonedRasterStore = false;
                                }
                            }
                            break;
                        case LorvaLioDesignTypes.SurfaceDrains:
                            // Only the Design layer is checked here, so a store with just a
                            // DesignAlternate layer closes without a prompt.
                            if (variables?.SurfaceRasterStoresHistory?.Current?.GetValueIfExist(SurfaceLayerTypesV2.Design) == null)
                                break;
                            // As above, an unchanged cloned store counts as No and goes straight
                            // to the reset path.
                            var surfaceDesignResult = AppModel.ProjectVariables.Temp.HasChangedClonedRasterStore ? MessageBoxHelper.Show(_("Keep this design surface?"), "", MessageBoxButton.YesNoCancel, MessageBoxImage.Question) : MessageBoxResult.No;
                            if (surfaceDesignResult == MessageBoxResult.Cancel)
                            {
                                reqClose = true;
                                break;
                            }
                            else if (surfaceDesignResult == MessageBoxResult.Yes)
                            {
                                // Yes breaks early, so drain profiles are kept, unlike on the
                                // reset path below.
                                variables.ActivityLog.Add(new LogActivity() { Title = _("Saved Drains Surface") });
                                historyStack.Clear(true);
                                AppModel.ProjectVariables.Temp.HasChanged = true;
                                AppModel.CopyRasterStoresToRegions();
                                break;
                            }
                            else
                                variables.ActivityLog.Add(new LogActivity() { Title = _("Reset Drains Design") });

                            // With more than one history entry there is a state to roll back to;
                            // with one or none, the levees are deleted and the history is cleared
                            // with Clear(false) instead.
                            if (historyStack.Count > 1)
                            {
                                historyStack.BeginTransaction(); //start a new transaction that will undo to the original state.
                                historyStack.Undo();
                                variables.Temp.AppliedOffSet = 0;
                                historyStack.Clear(true); //remove the intermediate state and return to the original state
                                historyStack.EndTransaction();
                                AppModel.CopyRasterStoresToRegions();
                                AppModel.ProjectVariables.Temp.HasChangedClonedRasterStore = false;
                            }
                            else
                            {
                                AppModel.DeleteAllLevees();
                                historyStack.Clear(false);
                            }
                            // On No, profiles are cleared for the drains still being collected as
                            // well as the saved drains, and either list may be null.
                            foreach (var drain in (AppModel.ProjectVariables.DrainsBeingCollected ?? Enumerable.Empty<DrainLine>()).Concat(variables.Drains?? Enumerable.Empty<DrainLine>())) drain.DrainProfile = null;

                            break;
                        case LorvaLioDesignTypes.Terraces:
                            // Terraces are edited in a temporary collection, and nothing is asked
                            // unless TerracesModified is set.
                            if (!AppModel.ProjectVariables.Temp.TerracesModified)
                                break;
                            var result2 = MessageBoxHelper.Show(_("Keep the changes in terraces?"), "", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                            if (result2 == MessageBoxResult.Cancel)
                                reqClose = true;
                            else if (result2 == MessageBoxResult.Yes)
                            {
                                variables.ActivityLog.Add(new LogActivity() { Title = _("Saved Terraces") });
                                // Yes replaces the saved terraces with a clone of the temporary
                                // set and updates the terrace drains; No does the reverse and
                                // resets the temporary set from the saved one.
                                variables.TerraceCollection = (TerraceCollection)variables.Temp.TerraceCollection.Clone();
                                variables.updateTerraceDrains();
                            }
                            else
                            {
                                variables.Temp.TerraceCollection = (TerraceCollection)variables.TerraceCollection.Clone();
                            }
                            // This fires after Yes, No and Cancel alike, so listeners refresh even
                            // when the close is cancelled.
                            Singleton.CommunicationsHub.FireOnTerracesChangedEvent(this); //Update low/high ranges
                            break;
                        case LorvaLioDesignTypes.Levees:
                            // Levee edits live in a temporary contour collection, and the user is
                            // prompted only when ContoursModified is set.
                            if (AppModel.ProjectVariables.Temp.ContoursModified)
                            {
                                var result3 = MessageBoxHelper.Show(_("Keep the changes in levees?"), "", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                                if (result3 == MessageBoxResult.Cancel)
                                    reqClose = true;
                                else if (result3 == MessageBoxResult.Yes)
                                {
                                    variables.ActivityLog.Add(new LogActivity() { Title = _("Saved Levees") });
                                    // A null temporary collection is saved as a new empty one, and
                                    // both temporary collections are then dropped.
                                    variables.ContourCollection = AppModel.ProjectVariables.Temp.ContourCollection ?? new ContourCollection();
                                    AppModel.ProjectVariables.Temp.ContourCollection = null;
                                    AppModel.ProjectVariables.Temp.RawContourCollection = null;
                                }
                                else //no to keep changes
                                {
                                    // No resets the temporary collection from the saved one; it
                                    // becomes null when there is no saved collection.
                                    AppModel.ProjectVariables.Temp.ContourCollection = (ContourCollection)AppModel.ProjectVariables?.ContourCollection?.Clone() ; //reset to inital state
                                }
                            }

                            // Start-elevation picking is turned off on every path, including
                            // Cancel and when nothing was modified.
                            AppModel.ProjectVariables.ContoursCreationModel.IsSelectingStartElevation = false;
                            break;
                        case LorvaLioDesignTypes.CircleGuide:
                            // Two cases prompt: guides applied where none existed before, or
                            // applied guides that differ from the previous ones.
                            // Otherwise the previous guides are restored with no prompt. Every
                            // element of each list is compared in order. Example: Previous empty with
                            // one applied guide takes this branch; Previous [A] with Applied [B],
                            // where A is not Equal to B, takes the next; Previous [A] with Applied
                            // [A] takes the last.
                            if (AppModel.ProjectVariables.Temp.PreviousCircleGuides?.Any() != true && AppModel.ProjectVariables.Temp.AppliedCircleGuides?.Any() == true)
                            {
                                var result4 = MessageBoxHelper.Show(_("Keep the changes?"), "", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                                if (result4 == MessageBoxResult.Cancel)
                                {
                                    reqClose = true;
                                    break;
                                } else if (result4 == MessageBoxResult.Yes)
                                {
                                    AppModel.ProjectVariables.CircleGuides = AppModel.ProjectVariables.Temp.AppliedCircleGuides;
                                }
                                else if (result4 == MessageBoxResult.No)
                                {
                                    AppModel.ProjectVariables.CircleGuides = AppModel.ProjectVariables.Temp.PreviousCircleGuides;
                                }
                                // Both temporary lists are cleared after Yes or No; Cancel breaks
                                // before this point and leaves them for the next close.
                                AppModel.ProjectVariables.Temp.AppliedCircleGuides = null;
                                AppModel.ProjectVariables.Temp.PreviousCircleGuides = null;
                                break;
                            }
                            else if(AppModel.ProjectVariables.Temp.PreviousCircleGuides?.Any() == true && !(AppModel.ProjectVariables.Temp.AppliedCircleGuides != null && AppModel.ProjectVariables.Temp.PreviousCircleGuides.Count() == AppModel.ProjectVariables.Temp.AppliedCircleGuides.Count() && AppModel.ProjectVariables.Temp.PreviousCircleGuides.Zip(AppModel.ProjectVariables.Temp.AppliedCircleGuides, (p, a) => p.Equal(a)).All(e => e)))
                            {
                                var result4 = MessageBoxHelper.Show(_("Keep the changes?"), "", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                                if (result4 == MessageBoxResult.Cancel)
                                {
                                    reqClose = true;
                                    break;
                                }
                                else if (result4 == MessageBoxResult.Yes)
                                {
                                    AppModel.ProjectVariables.CircleGuides = AppModel.ProjectVariables.Temp.AppliedCircleGuides;
                                }
                                else if (result4 == MessageBoxResult.No)
                                {
                                    AppModel.ProjectVariables.CircleGuides = AppModel.ProjectVariables.Temp.PreviousCircleGuides;
                                }
                                AppModel.ProjectVariables.Temp.AppliedCircleGuides = null;
                                AppModel.ProjectVariables.Temp.PreviousCircleGuides = null;
                                break;
                            }
                            else
                            {
                                // No prompt is shown, and the temporary lists are left in place;
                                // if Previous is null or empty, CircleGuides takes that value.
                                AppModel.ProjectVariables.CircleGuides = AppModel.ProjectVariables.Temp.PreviousCircleGuides;
                                break;
                            }

                        case LorvaLioDesignTypes.AutoDrains:
                            // The cached value is looked up under a key made of the Temp model's
                            // type name, a colon and the property name. When it differs from the
                            // live flag, the flag takes the cached value and a water depression
                            // redraw is requested.
                            var newVal = CacheUtil.GetCachedValue<bool>((AppModel.ProjectVariables.Temp?.GetType() + ":" + nameof(TempProjectVariables.SkipDrawingWaterDepression)));
                            if (newVal != AppModel.ProjectVariables.Temp.SkipDrawingWaterDepression){
                                AppModel.ProjectVariables.Temp.SkipDrawingWaterDepression = newVal;
                                Singleton.CommunicationsHub.RequestWaterDepressionRedraw();
                            }
                            // C# does not allow falling through from a non-empty case, so goto is
                            // used to share the grid handling below.
                            goto case LorvaLioDesignTypes.PatternDrains;
                        case LorvaLioDesignTypes.PatternDrains:
                        case LorvaLioDesignTypes.ManualDrains:
                        case LorvaLioDesignTypes.ElevationGrid:
                            // A non-null previous grid model marks a pending change. No restores
                            // the previous model and Yes keeps the current one, and both clear the
                            // previous model; Cancel leaves it set.
                            if (AppModel.ProjectVariables.Temp.ElevationGridModelPrevious != null)
                            {
                                var steppingResult = MessageBoxHelper.Show(_("Keep the changes?"), "", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                                if (steppingResult == MessageBoxResult.Cancel)
                                {
                                    reqClose = true;
                                }
                                else
                                {
                                    if (steppingResult == MessageBoxResult.No)
                                        AppModel.ProjectVariables.ElevationGridModel = AppModel.ProjectVariables.Temp.ElevationGridModelPrevious;
                                    AppModel.ProjectVariables.Temp.ElevationGridModelPrevious = null;
                                }
                            }
                            break;
                        case LorvaLioDesignTypes.None:
                            // For None, the method records a telemetry exception and shows a
                            // non-blocking warning, but leaves reqClose false, so it still returns
                            // true.
                            Telemetry.TrackException(new NotImplementedException("Should never have no design type when closing the mapper window while in the design wizard step?"));
                            CommonLib.HelperCode.MessageBoxHelper.ShowNonblocking("Something went wrong when trying to apply the most recent changes. You should double check everything is correct", "");
                            break;
                        // Any design type not listed here throws, so a newly added type needs its
                        // own case.
                        default:
                            throw new NotImplementedException("TODO: We haven't considered properly what happens when you close a map window on this type of design.");

                    }


                    break;
                case LorvaLioWizardSteps.Grading:
                    // Leaving the grading step stops GPS point logging and clears the desired
                    // cross slopes, with no prompt.
                    AppModel.GpsLogPointsStop();
                    AppModel.DesiredCrossSlopes.Clear();
                    break;

            }
            return !reqClose;
        }
    }
}
