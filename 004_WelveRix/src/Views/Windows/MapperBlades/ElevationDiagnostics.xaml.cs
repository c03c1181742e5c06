/*
 * Shows live elevation diagnostics for one implement, driven by the GPSManager.ImplementUpdated
 * event. Assigning AppModel subscribes to that event, and assigning either AppModel or Implement
 * triggers an immediate refresh from the current Implement state. Each update whose Id matches the
 * implement is handled on the UI thread. It samples the elevation, design and as-applied rasters
 * at the implement's calibrated position and fills the text blocks with heights, cut/fill,
 * transmitted target and cross slope. It then highlights the limits that AppModel.LimitsApplied
 * reports as active. A mouse down raises Close, and Unloaded detaches the update handler and drops
 * every Close subscriber.
 */
namespace WelveRix.Views.Windows.MapperBlades
{
    using CommonLib.Comms;
    using CommonLib.Comms.GPSModels;
    using CommonLib.HelperCode;
    using CommonWindows.HelperCode;
    using Mapper.HelperCode;
    using WelveRix.Controls;
    using WelveRix.Singleton;
    using Controls;
    using static NGettext.Wpf.Translation;
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using Models;

    public partial class ElevationDiagnostics : NotifyableUserControl
    {
        /// <summary>
        /// Assigned through setValue so that the property change reaches
        /// elevationDiagnostics_PropertyChanged, which refreshes the panel.
        /// </summary>
        private GPSState _implement;

        public GPSState Implement
        {
            get { return _implement; }
            set { setValue(ref _implement, value); }
        }

        private AppModel _appModel;
        public AppModel AppModel
        {
            get { return _appModel; }
            set
            {
                if (_appModel != null && _appModel != value)
                {
                    _appModel.GPSManager.ImplementUpdated -= gPSManager_ImplementUpdated;
                }
                setValue(ref _appModel, value);
            }
        }

        /// <summary>
        /// Raised on any mouse button press anywhere on the control, and cleared when the control
        /// unloads.
        /// </summary>
        public event EventHandler Close;

        public ElevationDiagnostics()
        {
            this.FontSize = 24;
            this.InitializeComponent();
            this.PropertyChanged += elevationDiagnostics_PropertyChanged;
            MouseDown += triggerClose;
            Unloaded += elevationDiagnostics_Unloaded;
        }

        /// <summary>
        /// Detaches the handler that was attached when AppModel was set, so an unloaded panel stops
        /// receiving implement updates.
        /// </summary>
        private void elevationDiagnostics_Unloaded(object sender, RoutedEventArgs e)
        {
            AppModel.GPSManager.ImplementUpdated -= gPSManager_ImplementUpdated;
            Close = null;
        }

        private void triggerClose(object sender, MouseButtonEventArgs e)
        {
            Close?.Invoke(this, e);
        }

        private void elevationDiagnostics_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AppModel) && AppModel != null)
            {
                // Attaches on every assignment of a non-null AppModel.
                AppModel.GPSManager.ImplementUpdated -= gPSManager_ImplementUpdated;
                AppModel.GPSManager.ImplementUpdated += gPSManager_ImplementUpdated;
            }
            if (e.PropertyName == nameof(AppModel) || e.PropertyName == nameof(Implement))
            {
                // Both are required because the update handler reads Implement.Id and many
                // AppModel members.
                if (AppModel != null && Implement != null)
                {
                    // Feeds the current Implement in as if it were a fresh update, so the panel
                    // fills at once instead of waiting for the next position fix.
                    gPSManager_ImplementUpdated(AppModel.GPSManager, Implement);
                }
            }
        }

        /// <summary>
        /// A null value shows as a dash followed by the current length-unit abbreviation; nullable
        /// arithmetic elsewhere relies on this, so a missing raster value displays as a dash rather
        /// than throwing. The limit fields pass an empty format instead of N2.
        /// </summary>
        internal static void setTextBlockValue(TextBlock textBlock, double? value, string format = "N2")
        {
            if (value == null)
            {
                textBlock.Text = "-" + Units.CurrentLengthUnitAbbreviation();
            }
            else
            {
                textBlock.Text = Units.FormatAsChosenLengthUnits(value.Value, format);
            }
        }

        /// <summary>
        /// Sets each block back to the default FontWeight value, which removes any bold left by an
        /// earlier update.
        /// </summary>
        internal static void resetEmphasis(TextBlock[] textBlocks)
        {
            foreach (var t in textBlocks)
            {
                t.FontWeight = new FontWeight();
            }
        }

        private void gPSManager_ImplementUpdated(GPSManager sender, GPSState gps)
        {
            // Updates for other implements are ignored.
            if (Implement != null && gps.Id == Implement.Id)
            {
                var settings = AppModel.ApplicationSettings;
                // The position is read from the incoming state before the work is queued, so every
                // raster lookup below samples the same point.
                var utmPoint = gps.UtmPositionZeroCalibrated.ToPoint();
                DispatcherHelper.RunOnUIAsync(() =>
                {
                    var currentElevationValue = AppModel.GetNearestRasterValue(AppModel.ProjectVariables.CurrentRaster(MapLib.SurfaceLayerTypesV2.Elevation), utmPoint);
                    var currentDesignRaster = AppModel.ProjectVariables.CurrentRaster(MapLib.SurfaceLayerTypesV2.LevelDesign);
                    // Where there is no design value, the surveyed elevation is used instead, so
                    // cut/fill comes out as 0 and gets no cut or fill label.
                    var currentDesignValue = AppModel.GetNearestRasterValue(currentDesignRaster, utmPoint) ?? currentElevationValue;
                    var currentAsAppliedRaster =
                        AppModel.ProjectVariables.CurrentRaster(MapLib.SurfaceLayerTypesV2.AsAppliedDesign);
                    var asApplied = currentAsAppliedRaster != null
                        ? AppModel.GetNearestRasterValue(currentAsAppliedRaster, utmPoint)
                        : null;
                    // This is null only when the surveyed elevation is null, since the design
                    // value falls back to it. Example: design 10.20 and elevation 10.50 give
                    // -0.30, which is labelled cut; a positive result is labelled fill.
                    var cutfill = currentDesignValue - currentElevationValue;

                    setTextBlockValue(ElevationRaw, currentElevationValue);
                    setTextBlockValue(DesignRaw, currentDesignValue);
                    setTextBlockValue(AsAppliedRaw, asApplied);
                    setTextBlockValue(CutFill, cutfill);
                    if (cutfill != null && cutfill != 0)
                    {
                        CutFill.Text = "(" + CutFill.Text + " " + (cutfill < 0 ? _("cut") : _("fill")) + ")";
                    }

                    setTextBlockValue(ReceivedHeight, gps.UtmPositionZeroCalibrated.Z);
                    setTextBlockValue(ReceivedHeightRaw, gps.UtmPositionRaw.Z);
                    // Transmit shows the target with the project's vertical nudge added, while
                    // TransmitRaw converts the target without the nudge.
                    setTextBlockValue(Transmit, AppModel.TargetElevations[Implement.Id] + AppModel.ProjectVariables.VerticalNudge);
                    setTextBlockValue(TransmitRaw, AppModel.GetTargetElevationRaw(AppModel.TargetElevations[Implement.Id]));
                    textBlockSlopePercentage.Text = AppModel.DesiredCrossSlopes[Implement.Id].ToString("N2");
                    textBlockSlopeDegrees.Text = AppModel.DesiredCrossSlopes[Implement.Id].Percent2Deg().ToString("N2");

                    // The implement's calibrated altitude minus its target. Example: 10.60 - 10.50
                    // = 0.10, meaning the implement is above target.
                    gradeIndicator.Value = gps.AltitudeZeroCalibrated - AppModel.TargetElevations[Implement.Id];
                    var maxCutChangeFromAsApplied = settings.MaxCutChangeFromAsApplied;
                    var maxFillChangeFromAsApplied = settings.MaxFillChangeFromAsApplied;
                    var staticFillLimitPercentage = AppModel.ProjectVariables.Temp.FillLimit;
                    var staticCutLimitPercentage = AppModel.ProjectVariables.Temp.CutLimit;
                    var staticFillOffset = (double)staticFillLimitPercentage;
                    var staticCutOffset = (double)staticCutLimitPercentage;

                    // Every update sets these labels back to "off", so a limit that has been
                    // disabled does not keep showing its old value.
                    StaticCutLimit.Text = StaticFillLimit.Text = DynamicFillLimit.Text = DynamicCutLimit.Text = _("off"); // reset
                    StaticCutLimitAbsolute.Text = StaticFillLimitAbsolute.Text = DynamicFillLimitAbsolute.Text = DynamicCutLimitAbsolute.Text = "";

                    if (settings.LimitCutIsEnabled)
                    {
                        // The cut allowance is shown negated. The absolute value is as-applied
                        // minus the allowance, for example 10.00 - 0.15 = 9.85. It shows as a dash
                        // when there is no as-applied raster.
                        setTextBlockValue(DynamicCutLimit, -maxCutChangeFromAsApplied, "");
                        setTextBlockValue(DynamicCutLimitAbsolute, asApplied - maxCutChangeFromAsApplied);
                        DynamicCutLimit.Text = "(" + DynamicCutLimit.Text + ")";
                    }
                    if (settings.LimitFillIsEnabled)
                    {
                        setTextBlockValue(DynamicFillLimit, maxFillChangeFromAsApplied, "");
                        setTextBlockValue(DynamicFillLimitAbsolute, asApplied + maxFillChangeFromAsApplied);
                        DynamicFillLimit.Text = "(" + DynamicFillLimit.Text + ")";
                    }

                    switch (settings.MaxTotalCutFillType)
                    {
                        // Here the limits are percentages of the local cut/fill. Example:
                        // elevation 10.00, cut/fill 0.40 and both limits at 50 give 10.20 for fill
                        // and 9.80 for cut.
                        case LorvaLioMaxTotalCutFillTypes.PercentageOfTotalCutFill:
                            StaticFillLimit.Text = $"({staticFillLimitPercentage}%)";
                            StaticCutLimit.Text = $"({staticCutLimitPercentage}%)";
                            staticFillOffset = Math.Abs((cutfill ?? 0) * staticFillLimitPercentage / 100d);
                            staticCutOffset = Math.Abs((cutfill ?? 0) * staticCutLimitPercentage / 100d);
                            // A non-null cut/fill guarantees that the elevation is non-null, so
                            // reading .Value below cannot fail.
                            if (cutfill != null)
                            {
                                StaticFillLimitAbsolute.Text = Units.FormatAsChosenLengthUnits((currentElevationValue.Value + cutfill.Value * staticFillLimitPercentage / 100d), "N2");
                                StaticCutLimitAbsolute.Text = Units.FormatAsChosenLengthUnits((currentElevationValue.Value - cutfill.Value * staticCutLimitPercentage / 100d), "N2");
                            }
                            break;
                        // Here the limits are length offsets applied directly. Example: elevation
                        // 10.00 and a 0.30 limit give 10.30 for fill and 9.70 for cut. Any other
                        // limit type leaves both labels at "off".
                        case LorvaLioMaxTotalCutFillTypes.StaticCutFillLimit:
                            setTextBlockValue(StaticFillLimit, staticFillLimitPercentage, "");
                            setTextBlockValue(StaticCutLimit, staticCutLimitPercentage, "");
                            if (cutfill != null)
                            {
                                StaticFillLimitAbsolute.Text = Units.FormatAsChosenLengthUnits(currentElevationValue.Value + staticFillLimitPercentage, "N2");
                                StaticCutLimitAbsolute.Text = Units.FormatAsChosenLengthUnits(currentElevationValue.Value - staticCutLimitPercentage, "N2");
                            }
                            break;
                    }

                    var defaultForeground = FindResource("ShadeBrush") as SolidColorBrush;
                    var highlightForeground = FindResource("TextBrush") as SolidColorBrush;

                    // Everything starts dimmed, and only the limits reported as active are
                    // brightened below.
                    StaticCutLimitAbsolute.Foreground =
                    StaticFillLimitAbsolute.Foreground =
                    DynamicCutLimitAbsolute.Foreground =
                    DynamicFillLimitAbsolute.Foreground =
                    StaticCutLimit.Foreground =
                    StaticFillLimit.Foreground =
                    DynamicCutLimit.Foreground =
                    DynamicFillLimit.Foreground = defaultForeground;
                    TargetElevationDescription.Text = "";

                    // Collects the eight limit text blocks tagged LimitTextBox in the markup.
                    var labels = UIHelper.FindChildren<TextBlock>(this, t => t.Tag as string == "LimitTextBox").ToArray();
                    resetEmphasis(labels);

                    var limitsApplied = AppModel.LimitsApplied[gps.Id];
                    // Tracks the largest offset among the active limits. They are checked in the
                    // order dynamic cut, dynamic fill, static cut, static fill; because the
                    // comparison is strict, a tie keeps the earlier limit. The description and
                    // bold text follow the winner.
                    var worstCaseOffset = double.MinValue;

                    if (limitsApplied.HasFlag(Limits.DynamicCut))
                    {
                        DynamicCutLimit.Foreground = DynamicCutLimitAbsolute.Foreground = highlightForeground;
                        if (worstCaseOffset < maxCutChangeFromAsApplied)
                        {
                            worstCaseOffset = maxCutChangeFromAsApplied;
                            TargetElevationDescription.Text = $"{_("As applied")} - {_("dyn. cut max")}";
                            DynamicCutLimit.FontWeight = DynamicCutLimitAbsolute.FontWeight = FontWeights.Bold;
                        }
                    }
                    if (limitsApplied.HasFlag(Limits.DynamicFill))
                    {
                        DynamicFillLimit.Foreground = DynamicFillLimitAbsolute.Foreground = highlightForeground;
                        if (worstCaseOffset < maxFillChangeFromAsApplied)
                        {
                            worstCaseOffset = maxFillChangeFromAsApplied;
                            TargetElevationDescription.Text = $"{_("As applied")} + {_("dyn. fill max")}";
                            DynamicFillLimit.FontWeight = DynamicFillLimitAbsolute.FontWeight = FontWeights.Bold;
                        }
                    }
                    if (limitsApplied.HasFlag(Limits.StaticCut))
                    {
                        StaticCutLimit.Foreground = StaticCutLimitAbsolute.Foreground = highlightForeground;
                        if (worstCaseOffset < staticCutOffset)
                        {
                            worstCaseOffset = staticCutOffset;
                            TargetElevationDescription.Text = $"{_("Elevation")} - {_("static cut")}";
                            // Unlike the dynamic branches, this branch clears all bold first, so a
                            // winning static limit leaves only its own pair bold. When both
                            // dynamic limits win in turn, both dynamic pairs remain bold.
                            resetEmphasis(labels);
                            StaticCutLimit.FontWeight = StaticCutLimitAbsolute.FontWeight = FontWeights.Bold;
                        }
                    }
                    if (limitsApplied.HasFlag(Limits.StaticFill))
                    {
                        StaticFillLimit.Foreground = StaticFillLimitAbsolute.Foreground = highlightForeground;
                        if (worstCaseOffset < staticFillOffset)
                        {
                            worstCaseOffset = staticFillOffset;
                            TargetElevationDescription.Text = $"{_("Elevation")} + {_("static fill")}";
                            resetEmphasis(labels);
                            StaticFillLimit.FontWeight = StaticFillLimitAbsolute.FontWeight = FontWeights.Bold;
                        }
                    }
                    // Checked last, so it replaces whatever description the limit checks chose,
                    // while their highlighting stays.
                    if (limitsApplied.HasFlag(Limits.IgnoreCuts))
                    {
                        TargetElevationDescription.Text = $"{_("Surveyed Elevation (Ignore Cuts)")}";
                    }
                });
            }
        }
    }
}
