/*
 * Acts as a static message bus: each static event is paired with one raising method, so one part
 * of the application can signal another without either holding a reference to the other. Every
 * raising method uses a null-conditional invoke, so raising with no subscribers does nothing and
 * never throws. Handlers run synchronously on the caller's thread in subscription order, and an
 * exception in one skips the later ones and reaches the caller. Because the events are static,
 * each subscriber stays referenced until it unsubscribes. Two methods do more than forward: one
 * writes wizard state before raising, and one chooses between two calculator events.
 */
using CommonLib.HelperCode;
using WelveRix.Helpers;
using WelveRix.Models;
using WelveRix.Properties;
using GeoImageLib;
using MapLib;
using Newtonsoft.Json;
using Shapes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace WelveRix.Singleton
{
    /// <summary>
    /// All members are static and there are no fields, so it is used without creating an instance.
    /// </summary>
    public class CommunicationsHub
    {
        #region MapLib Events

        /// <summary>
        /// Payload for WatershedRedrawRequested; Data reaches handlers exactly as the caller set
        /// it, null included, with no check here.
        /// </summary>
        public class WatershedRedrawArgs : EventArgs
        {
            public WatershedModel Data { get; set; }
        }

        public static event EventHandler RegionsChangedEvent;
        /// <summary>
        /// A fresh EventArgs carries nothing, so handlers get only the sender and must read the
        /// changed regions from shared state.
        /// </summary>
        public static void FireRegionsChangedEvent(object sender)
        {
            RegionsChangedEvent?.Invoke(sender, new EventArgs());
        }

        /// <summary>
        /// The new step travels as the event argument, unlike RequestMapperWindowShow, which writes
        /// the step into the model instead.
        /// </summary>
        public static event EventHandler<LorvaLioWizardSteps> CurrentWizardStepChanged;
        public static void FireCurrentWizardStepChanged(object sender, LorvaLioWizardSteps step)
        {
            CurrentWizardStepChanged?.Invoke(sender, step);
        }

        public static event EventHandler<Rect> OnMapperBoundingBoxChangedEvent;
        public static void FireOnMapperBoundingBoxChangedEvent(object sender, Rect envelope)
        {
            OnMapperBoundingBoxChangedEvent?.Invoke(sender, envelope);
        }

        #endregion


        #region Mvvm

        public static event OnNewNameForDrainLineHandler NewNameForDrainLine;
        /// <summary>
        /// Sender-less delegate; the raising method below defaults setDefaultName to true, so a
        /// bare call asks for the default name.
        /// </summary>
        public delegate void OnNewNameForDrainLineHandler(MapLib.DrainLine drainLine, bool setDefaultName);
        public static void RequestNewNameForDrainLine(MapLib.DrainLine drainLine, bool setDefaultName = true)
        {
            NewNameForDrainLine?.Invoke(drainLine, setDefaultName);
        }

        public static event EventHandler<MapLib.PointLabel> NewNameForPointLabel;
        /// <summary>
        /// The payload comes first and the optional sender second, the reverse of the event's
        /// order; a caller that omits sender delivers a null sender to handlers.
        /// </summary>
        public static void RequestNewNameForPointLabel(MapLib.PointLabel pointLabel, object sender = null)
        {
            NewNameForPointLabel?.Invoke(sender, pointLabel);
        }

        /// <summary>
        /// Shared by every event that carries no data; handlers of these events must take all
        /// context from shared state.
        /// </summary>
        public delegate void EmptyEventHandler();
        public static event EmptyEventHandler RefreshVerticalColorBar;
        public static void RequestRefreshVerticalColorBar()
        {
            RefreshVerticalColorBar?.Invoke();
        }

        public static event EventHandler<XYZPoint> ShowNewPointLabelWindow;
        /// <summary>
        /// Same argument order as RequestNewNameForPointLabel: point first, sender optional and
        /// null by default.
        /// </summary>
        public static void RequestShowNewPointLabelWindow(XYZPoint point, object sender = null)
        {
            ShowNewPointLabelWindow?.Invoke(sender, point);
        }

        public static event EventHandler<RawDataModes> RedrawAllRawPoints;
        /// <summary>
        /// collectionMode defaults to Elevations, so a call without it asks for the elevation
        /// points to be redrawn.
        /// </summary>
        public static void RequestAllRawPointsRedraw(object sender, RawDataModes collectionMode = RawDataModes.Elevations)
        {
            RedrawAllRawPoints?.Invoke(sender, collectionMode);
        }

        /// <summary>
        /// The default on this delegate's parameter applies only when code invokes through this
        /// delegate type directly; the raising method declares its own matching default.
        /// </summary>
        public delegate void OnLogElevationPointHandler(object sender, ShapeCircle shapeCircle, RawDataModes collectionMode = RawDataModes.Elevations);
        public static event OnLogElevationPointHandler OnLogElevationPoint;
        public static void FireOnLogElevationPoint(object sender, ShapeCircle shapeCircle, RawDataModes collectionMode = RawDataModes.Elevations)
        {
            OnLogElevationPoint?.Invoke(sender, shapeCircle, collectionMode);
        }

        public static event EmptyEventHandler OnDrawCircleGuidesRequested;
        public static void RequestDrawCircleGuides()
        {
            OnDrawCircleGuidesRequested?.Invoke();
        }

        public static event EventHandler<RawDataModes> OnSelectedElevationsChanged;
        /// <summary>
        /// Like the redraw request above, a call without collectionMode reports a change in the
        /// Elevations selection.
        /// </summary>
        public static void FireOnSelectedElevationsChanged(object sender, RawDataModes collectionMode = RawDataModes.Elevations)
        {
            OnSelectedElevationsChanged?.Invoke(sender, collectionMode);
        }

        public static event EmptyEventHandler OnStopGps;
        public static void FireOnStopGps()
        {
            OnStopGps?.Invoke();
        }

        public static event EmptyEventHandler OnAsAppliedUpdated;
        public static void FireOnAsAppliedUpdated()
        {
            OnAsAppliedUpdated?.Invoke();
        }

        #endregion


        #region Model

        public static event EmptyEventHandler OnNightVisionChangedEvent;
        public static void FireOnNightVisionChangedEvent()
        {
            OnNightVisionChangedEvent?.Invoke();
        }

        public static event EventHandler OnContoursChangedEvent;
        /// <summary>
        /// Same pattern as FireRegionsChangedEvent: an empty EventArgs, so handlers reload contours
        /// from shared state.
        /// </summary>
        public static void FireOnContoursChangedEvent(object sender)
        {
            OnContoursChangedEvent?.Invoke(sender, new EventArgs());
        }

        public static event EventHandler OnTerracesChangedEvent;
        public static void FireOnTerracesChangedEvent(object sender)
        {
            OnTerracesChangedEvent?.Invoke(sender, new EventArgs());
        }

        public static event EmptyEventHandler OnPassCountUpdated;
        public static void FireOnPassCountUpdated()
        {
            OnPassCountUpdated?.Invoke();
        }

        public static event EventHandler OnPointLabelsChangedEvent;
        public static void FireOnPointLabelsChangedEvent(object sender)
        {
            OnPointLabelsChangedEvent?.Invoke(sender, new EventArgs());
        }

        public static event EmptyEventHandler DrainRedrawRequested;
        /// <summary>
        /// Takes no arguments, so handlers redraw from whatever drain data the model currently
        /// holds.
        /// </summary>
        public static void ReqestDrainsRedraw()
        {
            DrainRedrawRequested?.Invoke();
        }

        public static event EventHandler<ElevationGridRedrawArgs> ElevationGridRedrawRequested;
        /// <summary>
        /// The caller builds ElevationGridRedrawArgs and it is forwarded unchanged; this method
        /// adds nothing to it.
        /// </summary>
        public static void RequestElevationGridRedraw(object sender, ElevationGridRedrawArgs e)
        {
            ElevationGridRedrawRequested?.Invoke(sender, e);
        }

        public static event EventHandler<FlowPathsRedrawArgs> FlowPathsRedrawRequested;
        public static void RequestFlowPathsRedraw(object sender, FlowPathsRedrawArgs e)
        {
            FlowPathsRedrawRequested?.Invoke(sender, e);
        }

        public static event EventHandler<WatershedRedrawArgs> WatershedRedrawRequested;
        /// <summary>
        /// Forwards the caller's WatershedRedrawArgs as is; handlers should allow for a null Data.
        /// </summary>
        public static void RequestWatershedRedraw(object sender, WatershedRedrawArgs e)
        {
            WatershedRedrawRequested?.Invoke(sender, e);
        }

        public static event EmptyEventHandler UpdateDataToExportRequested;
        public static void RequestUpdateDataToExport()
        {
            UpdateDataToExportRequested?.Invoke();
        }

        public static event EmptyEventHandler WaterDepressionRedrawRequested;
        public static void RequestWaterDepressionRedraw()
        {
            WaterDepressionRedrawRequested?.Invoke();
        }

        public static event PropertyChangedEventHandler OnRequestOnlineUpdateEvent;
        public static void FireOnRequestOnlineUpdateEvent()
        {
            // Passes null for both sender and PropertyChangedEventArgs, so handlers of this event
            // must not read sender or e.PropertyName.
            OnRequestOnlineUpdateEvent?.Invoke(null, null);
        }

        public static event PropertyChangedEventHandler OnSmoothingParameterChangedEvent;
        /// <summary>
        /// Forwards the caller's args unchanged, so handlers can tell which smoothing parameter
        /// changed from e.PropertyName when the caller supplied one; the best-fit and multi-fit
        /// events below work the same way.
        /// </summary>
        public static void FireOnSmoothingParameterChangedEvent(object sender, PropertyChangedEventArgs e)
        {
            OnSmoothingParameterChangedEvent?.Invoke(sender, e);
        }

        public static event PropertyChangedEventHandler OnBestFitParameterChangedEvent;
        public static void FireOnBestFitParameterChangedEvent(object sender, PropertyChangedEventArgs e)
        {
            OnBestFitParameterChangedEvent?.Invoke(sender, e);
        }

        public static event PropertyChangedEventHandler OnMultiFitParameterChangedEvent;
        public static void FireOnMultiFitParameterChangedEvent(object sender, PropertyChangedEventArgs e)
        {
            OnMultiFitParameterChangedEvent?.Invoke(sender, e);
        }

        public static event EmptyEventHandler MapRedrawRequested;
        public static void RequestMapRedraw()
        {
            MapRedrawRequested?.Invoke();
        }

        public static event EmptyEventHandler OnCutFillChangedEvent;
        public static void FireOnCutFillChangedEvent()
        {
            OnCutFillChangedEvent?.Invoke();
        }

        public static event EmptyEventHandler RedrawABLineRequested;
        public static void RequestRedrawABLine()
        {
            RedrawABLineRequested?.Invoke();
        }

        public static event EmptyEventHandler RedrawPatternDrainCopiesRequested;
        public static void RequestRedrawPatternDrainCopies()
        {
            RedrawPatternDrainCopiesRequested?.Invoke();
        }

        public static event EventHandler<IEnumerable<MapLib.DrainLine>> RedrawDrainLabelsRequested;
        /// <summary>
        /// Drain lines first, optional sender second; the sequence is passed through without being
        /// enumerated here.
        /// </summary>
        public static void RequestRedrawDrainLabel(IEnumerable<MapLib.DrainLine> drainLines, object sender = null)
        {
            RedrawDrainLabelsRequested?.Invoke(sender, drainLines);
        }

        public static event EmptyEventHandler RedrawManualDrainCopiesRequested;
        public static void RequestRedrawManualDrainCopies()
        {
            RedrawManualDrainCopiesRequested?.Invoke();
        }
        #endregion

        #region Mapping Calculations


        public delegate void UnionAutoGridHandler(Rect rect, double elevation);
        public static event UnionAutoGridHandler UnionAutoGridRequested;
        /// <summary>
        /// Rectangle and elevation are forwarded unchanged, with no validation of either.
        /// </summary>
        public static void UnionAutoGrid(Rect rect, double elevation)
        {
            UnionAutoGridRequested?.Invoke(rect, elevation);
        }

        #endregion


        #region Joh Deere API


        public delegate bool? OnShowUploadJdWindowHandler(MyJdTaskWindowTypes type, Views.Windows.MapperPage_Vellezo mapperPage, IEnumerable<MapLib.RasterStoreFast> rastersToUpload);
        public static event OnShowUploadJdWindowHandler ShowUploadJdWindowRequested;   
        /// <summary>
        /// Returns true only when the invoke yields true: with no subscriber it yields null, and
        /// null == true is false; a handler returning false or null also gives false. With several
        /// subscribers all run, but only the last one's return value counts.
        /// </summary>
        public static bool ShowExportToJdWindow(MyJdTaskWindowTypes type, Views.Windows.MapperPage_Vellezo mapperPage = null, IEnumerable<MapLib.RasterStoreFast> rastersToUpload = null)
        {
            return ShowUploadJdWindowRequested?.Invoke(type, mapperPage, rastersToUpload) == true;
        }

        public static event EventHandler<bool> ProjectLoadWindowShowRequested;
        /// <summary>
        /// sideLoad is the event argument; sender comes second and is null unless given.
        /// </summary>
        internal static void RequestProjectLoadWindowShown(bool sideLoad, object sender = null)
        {
            ProjectLoadWindowShowRequested?.Invoke(sender, sideLoad);
        }
        public static event EmptyEventHandler OnRequestMapperWindowShow;
        internal static void RequestMapperWindowShow(LorvaLioWizardSteps? step = null, LorvaLioDesignTypes? design = null)
        {
            // Writes the requested step and design into the shared project state before raising,
            // so handlers that read AppModel already see them; a null argument leaves the stored
            // value as it was.
            if (step.HasValue)
            {
                AppModel.Instance.ProjectVariables.Temp.CurrentWizardStep = step.Value;
            }
            if (design.HasValue)
            {
                AppModel.Instance.ProjectVariables.Temp.CurrentDesignType = design.Value;
            }
            // Raised even when neither argument is given, which shows the mapper window with the
            // current step and design.
            OnRequestMapperWindowShow?.Invoke();
        }

        public static event EmptyEventHandler OnGpsLost;
        internal static void FireGpsLost()
        {
            OnGpsLost?.Invoke();
        }

        #endregion


        #region Other


        public static void ClearSubscribersForStartOfNewProject()
        {
        }


        public delegate void ShowSettingsEventHandler(object sender, string tabTag, Views.Windows.SettingsPage_Vellezo.RequestRefreshVerticalColorBarEvent colorScaleChanged, params EventHandler[] settingsClosedCallbacks);
        public static event ShowSettingsEventHandler ShowSettingsEvent;
        /// <summary>
        /// tabTag and colorScaleChanged default to null; with no callbacks given, params supplies
        /// an empty array, but a caller that passes null explicitly hands null to handlers.
        /// </summary>
        public static void ShowSettings(object sender, string tabTag = null, Views.Windows.SettingsPage_Vellezo.RequestRefreshVerticalColorBarEvent colorScaleChanged = null, params EventHandler[] settingsClosedCallbacks)
        {
            ShowSettingsEvent?.Invoke(sender, tabTag, colorScaleChanged, settingsClosedCallbacks);
        }

        public delegate void ShowCalculatorEventHandler(object sender, double increment, double min, double max, double elevationValue, Action callback);
        public static event ShowCalculatorEventHandler ShowCalculatorEvent;
        /// <summary>
        /// Defaults: increment 0.01, range the full double span, elevationValue NaN, callback null;
        /// all are forwarded unchanged and min is not checked against max.
        /// </summary>
        internal static void ShowCalculator(object sender, double increment = 0.01, double min = Double.MinValue, double max = Double.MaxValue, double elevationValue = double.NaN, Action callback = null)
        {
            // Routing rule: while anything subscribes to ShowCalculatorInImportEvent, requests go
            // only there and ShowCalculatorEvent is not raised; with both subscribed, a call
            // reaches just the import handler. Otherwise the main event is raised, or nothing
            // happens if it has no subscribers either.
            if (ShowCalculatorInImportEvent != null)
                ShowCalculatorInImport(sender, increment, min, max, elevationValue, callback);
            else
                ShowCalculatorEvent?.Invoke(sender, increment, min, max, elevationValue, callback);
        }

        public static event ShowCalculatorEventHandler ShowCalculatorInImportEvent;
        /// <summary>
        /// Callable directly as well, which raises only the import event whatever
        /// ShowCalculatorEvent holds.
        /// </summary>
        internal static void ShowCalculatorInImport(object sender, double increment = 0.01, double min = Double.MinValue, double max = Double.MaxValue, double elevationValue = double.NaN, Action callback = null)
        {
            ShowCalculatorInImportEvent?.Invoke(sender, increment, min, max, elevationValue, callback);
        }

        public static event EmptyEventHandler ForceToCloseCalculatorEvent;
        /// <summary>
        /// Lets code close an open calculator without holding a reference to it; nothing happens
        /// when no handler listens.
        /// </summary>
        internal static void ForceToCloseCalculator()
        {
            ForceToCloseCalculatorEvent?.Invoke();
        }

        public static event EmptyEventHandler OnScreenKeyboardEvent;
        internal static void OpenOnScreenKeyboard()
        {
            OnScreenKeyboardEvent?.Invoke();
        }
        public static event EventHandler<bool> ButtonSizeUpdated;
        /// <summary>
        /// isSmol is the event argument and sender comes second, null unless given.
        /// </summary>
        internal static void TriggerButtonSizeUpdated(bool isSmol, object sender = null)
        {
            ButtonSizeUpdated?.Invoke(sender, isSmol);
        }

        public static event EmptyEventHandler OpenQuickStartGuideRequested;
        public static void RequestOpenQuickStartGuide()
        {
            OpenQuickStartGuideRequested?.Invoke();
        }

        public static event EmptyEventHandler ModelChooserShowRequested;
        public static void RequestModelChooserShow()
        {
            ModelChooserShowRequested?.Invoke();
        }

        public static event EmptyEventHandler OpenGoogleEarthRequested;
        public static void RequestOpenGoogleEarth()
        {
            OpenGoogleEarthRequested?.Invoke();
        }

        public static event EmptyEventHandler AbProfileShowRequested;
        public static void RequestShowAbProfileShow()
        {
            AbProfileShowRequested?.Invoke();
        }

        public static event EmptyEventHandler MapZoomAllRequested;
        /// <summary>
        /// Carries no extent; handlers decide what zooming to everything covers from their own map
        /// state.
        /// </summary>
        public static void RequestMapZoomAll()
        {
            MapZoomAllRequested?.Invoke();
        }

        #endregion
    }
}
