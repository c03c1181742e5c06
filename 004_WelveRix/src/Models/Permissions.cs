/*
 * Holds the per-feature Permission states and licence flags that the rest of the app reads, and
 * recomputes them from an unlock snapshot. ApplyUnlock applies one of two profiles: the unlicensed
 * one, or the licensed baseline plus any dealer-demo limits. On the licensed path it also shows
 * rate-limited expiry warnings and starts a daily timer that calls RefreshCredentials.
 * RefreshCredentials runs the unlock attempt on a worker thread and persists the result through
 * WriteLicenseInformationToDisk. It then calls ApplyUnlock again, or falls back to
 * SetUnlicencedPermissions. setLicensedPermissions is the shared baseline: it resets the
 * licence-controlled flags, then layers product-specific changes chosen by
 * GlobalProperties.ApplicationName on top of the field defaults.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows;
using WelveRix.Views.Windows;
using MapLib;
using NGettext.Wpf;
using UnlockLib;

namespace WelveRix.Models
{
    /// <summary>
    /// Each Permission property wraps a private field through the inherited setValue. The field
    /// initializers below are the state before any unlock is applied, and most of them are changed
    /// only by the product switch in setLicensedPermissions.
    /// </summary>
    public class Permissions : NotifyPropertyChanged
    {
        /// <summary>
        /// Starting values matter because setLicensedPermissions resets only a handful of
        /// properties. A field left at Limited, such as the terrace, flow-path, circle-guide or
        /// watershed flags, stays Limited unless a product case sets it to Enabled. In the switch
        /// below that happens only in the CONTROL_LORVALIO case, plus the WelveRix cases for
        /// ripping and early access.
        /// </summary>
        private Permission _isDozerModeEnabled = Permission.Enabled;
        private Permission _canOutputControlStrings = Permission.Enabled;
        private Permission _isAsAppliedEnabled = Permission.Enabled;
        private Permission _isMachineRelatedUiShown = Permission.Enabled;
        /// <summary>
        /// Limited by default. setLicensedPermissions raises it to Enabled, and both the unlicensed
        /// profile and the dealer-demo branch lower it to Reduced.
        /// </summary>
        private Permission _isVersionManagerEnabled = Permission.Limited;
        private Permission _isCollectionEnabled = Permission.Enabled;
        private Permission _magicPlane = Permission.Enabled;
        /// <summary>
        /// Reduced defaults like this one, GoogleEarthEnabled, AbProfileEnabled and
        /// PullGraderEnabled are raised only by the product cases that name them. PullGraderEnabled
        /// is named by none of them.
        /// </summary>
        private Permission _lassoEditEnabled = Permission.Reduced;
        private Permission _guidanceEnabled = Permission.Enabled;
        private Permission _boundaryEnabled = Permission.Enabled;
        private Permission _inlineShiftEnabled = Permission.Enabled;
        private Permission _multiApplyEnabled = Permission.Enabled;
        private Permission _overlayEnabled = Permission.Enabled;
        private Permission _screenShotEnabled = Permission.Enabled;
        private Permission _googleEarthEnabled = Permission.Reduced;
        private Permission _horizontalColorBarEnabled = Permission.Enabled;
        private Permission _projectSwapperEnabled = Permission.Enabled;
        private Permission _buttonStyleEnabled = Permission.Enabled;
        private Permission _surfaceColorSchemaEnabled = Permission.Enabled;
        private Permission _estimatedCostEnabled = Permission.Enabled;
        private Permission _dynamicBladeLimitEnabled = Permission.Enabled;
        private Permission _earlyAccessEnabled = Permission.Limited;
        private Permission _passCountEnabled = Permission.Enabled;
        private Permission _fadeOutEnabled = Permission.Enabled;
        private Permission _drainProfilePullUpEnabled = Permission.Enabled;
        private Permission _applyOnDesignEnabled = Permission.Enabled;
        private Permission _multifitInDrainEnabled = Permission.Enabled;
        private Permission _lockBackslopeEnabled = Permission.Enabled;
        private Permission _backslopeEnabled = Permission.Enabled;
        private Permission _asymmetricBackslopeEnabled = Permission.Limited;
        private Permission _rippingEnabled = Permission.Limited;
        /// <summary>
        /// False by default. Only the HEADWATERS and CONTROL_LORVALIO cases set it, copying the
        /// ImplementOutputControl application setting at the moment of the call.
        /// </summary>
        private bool _isOutputControlImplementOPC;
        private Permission _isImplementationShown = Permission.Enabled;
        private Permission _isDesignStepShown = Permission.Enabled;
        private Permission _cutFillEnabled = Permission.Enabled;
        private Permission _isChevronShown = Permission.Enabled;
        private Permission _iscrossSlopeSettingshown = Permission.Enabled;
        /// <summary>
        /// Null while licensed. SetUnlicencedPermissions and the dealer-demo branch of ApplyUnlock
        /// put a translated banner text here.
        /// </summary>
        private string _demoWarningText;
        private bool _isDemo;
        private bool _isDealerDemo;
        private Permission _levees = Permission.Enabled;
        private Permission _terraces = Permission.Limited;
        private Permission _smoothDesign = Permission.Enabled;
        private Permission _bestFitDesign = Permission.Enabled;
        private Permission _multifitDesign = Permission.Enabled;
        private Permission _offsetDesign = Permission.Enabled;
        private Permission _designDrains_NonLinearSlopes_Enabled = Permission.Enabled;
        private Permission _autodrainDesignEnabled = Permission.Enabled;
        private Permission _canSave = Permission.Enabled;
        private Permission _canGenerateReport = Permission.Enabled;
        private Permission _allowCutFillRatioWithDrains = Permission.Enabled;
        private Permission _canChainDesigns = Permission.Enabled;
        private Permission _canImport3rdPartyData = Permission.Enabled;
        private Permission _canLoadProject = Permission.Enabled;
        private Permission _canExport = Permission.Enabled;
        /// <summary>
        /// Together with _lastShownLicenseMessageBox, remembers the last expiry warning text so
        /// showMessageboxWithRateLimit can suppress repeats. Both are internal, so they are
        /// reachable from elsewhere in the assembly.
        /// </summary>
        internal string? _lastShownLicenceMessageBoxContent;
        /// <summary>
        /// Stays true unless the T3_SMORE case turns it off.
        /// </summary>
        private bool _isRTKRequired = true;
        private Permission _patternDrainsEnabled = Permission.Enabled;
        private Permission _flowPathsEnabled = Permission.Limited;
        private Permission _circleGuidesEnabled = Permission.Limited;
        private Permission _elevationGridEnabled = Permission.Limited;
        private Permission _pinGraphEnabled = Permission.Enabled;
        private Permission _satelliteImageryEnabled = Permission.Limited;
        private Permission _manualDrainsEnabled = Permission.Enabled;
        private Permission _watershedEnabled = Permission.Limited;
        private Permission _waterDepressionEnabled = Permission.Enabled;
        private Permission _drainDesignEnabled = Permission.Enabled;
        private Permission _pointLabelManagerEnabled = Permission.Limited;
        private Permission _drainCollectionEnabled = Permission.Enabled;
        private Permission _abProfileEnabled = Permission.Reduced;
        /// <summary>
        /// Plain bool flipped by ToggleDesignCapabilities; none of the licence paths here write it.
        /// </summary>
        private bool _designCapabilitiesEnabled = true;
        private Permission _pullGraderEnabled = Permission.Reduced;

        /// <summary>
        /// Only PinGraphEnabled is computed at construction: Enabled when the machine reports touch
        /// input, otherwise Reduced, overriding the Enabled field default. No product case sets it
        /// later. Everything else keeps its field default until an ApplyUnlock call.
        /// </summary>
        public Permissions()
        {
            var currentApp = GlobalProperties.ApplicationName;
            PinGraphEnabled = EnvironmentalUtil.HasTouchInput() ? Permission.Enabled : Permission.Reduced;
        }

        /// <summary>
        /// Static, so shared by every instance. ApplyUnlock overwrites it with the code from each
        /// snapshot it receives, whether that snapshot is active or not.
        /// </summary>
        public static string? UnlockCode { get; set; }

        public Permission IsImplementationShown
        {
            get => _isImplementationShown;
            set => setValue(ref _isImplementationShown, value);
        }

        public Permission RippingEnabled
        {
            get => _rippingEnabled;
            set => setValue(ref _rippingEnabled, value);
        }

        public Permission IsDesignStepShown
        {
            get => _isDesignStepShown;
            set => setValue(ref _isDesignStepShown, value);
        }

        public Permission CutFillEnabled
        {
            get => _cutFillEnabled;
            set => setValue(ref _cutFillEnabled, value);
        }

        public bool IsOutputControlImplementOPC
        {
            get => _isOutputControlImplementOPC;
            set => setValue(ref _isOutputControlImplementOPC, value);
        }

        public Permission IsChevronShown
        {
            get => _isChevronShown;
            set => setValue(ref _isChevronShown, value);
        }

        public Permission IsCrossSlopeSettingShown
        {
            get => _iscrossSlopeSettingshown;
            set => setValue(ref _iscrossSlopeSettingshown, value);
        }

        public Permission CanOutputControlStrings
        {
            get => _canOutputControlStrings;
            set => setValue(ref _canOutputControlStrings, value);
        }

        public Permission MagicPlaneEnabled
        {
            get => _magicPlane;
            set => setValue(ref _magicPlane, value);
        }

        public Permission LassoEditEnabled
        {
            get => _lassoEditEnabled;
            set => setValue(ref _lassoEditEnabled, value);
        }

        public Permission GuidanceEnabled
        {
            get => _guidanceEnabled;
            set => setValue(ref _guidanceEnabled, value);
        }

        public Permission BoundaryEnabled
        {
            get => _boundaryEnabled;
            set => setValue(ref _boundaryEnabled, value);
        }

        public Permission InlineShiftEnabled
        {
            get => _inlineShiftEnabled;
            set => setValue(ref _inlineShiftEnabled, value);
        }

        public Permission MultiApplyEnabled
        {
            get => _multiApplyEnabled;
            set => setValue(ref _multiApplyEnabled, value);
        }

        public Permission OverlayEnabled
        {
            get => _overlayEnabled;
            set => setValue(ref _overlayEnabled, value);
        }

        public Permission ScreenShotEnabled
        {
            get => _screenShotEnabled;
            set => setValue(ref _screenShotEnabled, value);
        }

        public Permission GoogleEarthEnabled
        {
            get => _googleEarthEnabled;
            set => setValue(ref _googleEarthEnabled, value);
        }

        public Permission HorizontalColorBarEnabled
        {
            get => _horizontalColorBarEnabled;
            set => setValue(ref _horizontalColorBarEnabled, value);
        }

        public Permission ProjectSwapperEnabled
        {
            get => _projectSwapperEnabled;
            set => setValue(ref _projectSwapperEnabled, value);
        }

        public Permission ButtonStyleEnabled
        {
            get => _buttonStyleEnabled;
            set => setValue(ref _buttonStyleEnabled, value);
        }

        public Permission SurfaceColorSchemaEnabled
        {
            get => _surfaceColorSchemaEnabled;
            set => setValue(ref _surfaceColorSchemaEnabled, value);
        }

        public Permission EstimatedCostEnabled
        {
            get => _estimatedCostEnabled;
            set => setValue(ref _estimatedCostEnabled, value);
        }

        public Permission DynamicBladeLimitEnabled
        {
            get => _dynamicBladeLimitEnabled;
            set => setValue(ref _dynamicBladeLimitEnabled, value);
        }

        public Permission EarlyAccessEnabled
        {
            get => _earlyAccessEnabled;
            set => setValue(ref _earlyAccessEnabled, value);
        }

        public Permission PassCountEnabled
        {
            get => _passCountEnabled;
            set => setValue(ref _passCountEnabled, value);
        }

        public Permission FadeOutEnabled
        {
            get => _fadeOutEnabled;
            set => setValue(ref _fadeOutEnabled, value);
        }

        public Permission DrainProfilePullUpEnabled
        {
            get => _drainProfilePullUpEnabled;
            set => setValue(ref _drainProfilePullUpEnabled, value);
        }

        public Permission SatelliteImageryEnabled
        {
            get => _satelliteImageryEnabled;
            set => setValue(ref _satelliteImageryEnabled, value);
        }

        public Permission ApplyOnDesignEnabled
        {
            get => _applyOnDesignEnabled;
            set => setValue(ref _applyOnDesignEnabled, value);
        }

        public Permission MultifitInDrainEnabled
        {
            get => _multifitInDrainEnabled;
            set => setValue(ref _multifitInDrainEnabled, value);
        }

        public Permission LockBackslopeEnabled
        {
            get => _lockBackslopeEnabled;
            set => setValue(ref _lockBackslopeEnabled, value);
        }

        public Permission BackslopeEnabled
        {
            get => _backslopeEnabled;
            set => setValue(ref _backslopeEnabled, value);
        }

        public Permission AsymmetricBackslopeEnabled
        {
            get => _asymmetricBackslopeEnabled;
            set => setValue(ref _asymmetricBackslopeEnabled, value);
        }

        public Permission IsDozerModeEnabled
        {
            get => _isDozerModeEnabled;
            set => setValue(ref _isDozerModeEnabled, value);
        }

        public Permission IsAsAppliedEnabled
        {
            get => _isAsAppliedEnabled;
            set => setValue(ref _isAsAppliedEnabled, value);
        }

        public Permission IsMachineRelatedUiShown
        {
            get => _isMachineRelatedUiShown;
            set => setValue(ref _isMachineRelatedUiShown, value);
        }
        public Permission PullGraderEnabled
        {
            get => _pullGraderEnabled;
            set => setValue(ref _pullGraderEnabled, value);
        }

        public Permission IsVersionManagerEnabled
        {
            get => _isVersionManagerEnabled;
            set => setValue(ref _isVersionManagerEnabled, value);
        }

        public Permission IsCollectionEnabled
        {
            get => _isCollectionEnabled;
            set => setValue(ref _isCollectionEnabled, value);
        }

        public Permission TerraceDesignEnabled
        {
            get => _terraces;
            set => setValue(ref _terraces, value);
        }

        public Permission LeveeDesignEnabled
        {
            get => _levees;
            set => setValue(ref _levees, value);
        }

        public Permission SmoothDesignEnabled
        {
            get => _smoothDesign;
            set => setValue(ref _smoothDesign, value);
        }

        public Permission BestFitDesignEnabled
        {
            get => _bestFitDesign;
            set => setValue(ref _bestFitDesign, value);
        }

        public Permission MultifitDesignEnabled
        {
            get => _multifitDesign;
            set => setValue(ref _multifitDesign, value);
        }

        public Permission OffsetDesignEnabled
        {
            get => _offsetDesign;
            set => setValue(ref _offsetDesign, value);
        }

        public Permission DrainDesignEnabled
        {
            get => _drainDesignEnabled;
            set => setValue(ref _drainDesignEnabled, value);
        }

        public Permission DrainCollectionEnabled
        {
            get => _drainCollectionEnabled;
            set => setValue(ref _drainCollectionEnabled, value);
        }

        /// <summary>
        /// Backed by _designDrains_NonLinearSlopes_Enabled; only the T3_SERENE case reduces it.
        /// </summary>
        public Permission DesignDrains_MutlifitSlopes_Enabled
        {
            get => _designDrains_NonLinearSlopes_Enabled;
            set => setValue(ref _designDrains_NonLinearSlopes_Enabled, value);
        }

        public Permission PatternDrainsEnabled
        {
            get => _patternDrainsEnabled;
            set => setValue(ref _patternDrainsEnabled, value);
        }

        public Permission ManualDrainsEnabled
        {
            get => _manualDrainsEnabled;
            set => setValue(ref _manualDrainsEnabled, value);
        }

        public Permission FlowPathsEnabled
        {
            get => _flowPathsEnabled;
            set => setValue(ref _flowPathsEnabled, value);
        }

        public Permission CircleGuidesEnabled
        {
            get => _circleGuidesEnabled;
            set => setValue(ref _circleGuidesEnabled, value);
        }

        public Permission ElevationGridEnabled
        {
            get => _elevationGridEnabled;
            set => setValue(ref _elevationGridEnabled, value);
        }

        public Permission PinGraphEnabled
        {
            get => _pinGraphEnabled;
            set => setValue(ref _pinGraphEnabled, value);
        }

        public Permission WaterDepressionEnabled
        {
            get => _waterDepressionEnabled;
            set => setValue(ref _waterDepressionEnabled, value);
        }

        public Permission WatershedEnabled
        {
            get => _watershedEnabled;
            set => setValue(ref _watershedEnabled, value);
        }

        public Permission AutodrainDesignEnabled
        {
            get => _autodrainDesignEnabled;
            set => setValue(ref _autodrainDesignEnabled, value);
        }

        public Permission PointLabelManagerEnabled
        {
            get => _pointLabelManagerEnabled;
            set => setValue(ref _pointLabelManagerEnabled, value);
        }

        public bool DesignCapabilitiesEnabled
        {
            get => _designCapabilitiesEnabled;
            set => setValue(ref _designCapabilitiesEnabled, value);
        }

        /// <summary>
        /// Set true by SetUnlicencedPermissions and false by setLicensedPermissions. While it is
        /// true, credRefreshCallback skips the daily refresh.
        /// </summary>
        public bool IsDemo
        {
            get => _isDemo;
            set => setValue(ref _isDemo, value);
        }

        public static bool ForceDemoMode { get; set; }

        /// <summary>
        /// Static override read by ApplyUnlock. When true, an active licence is treated as a dealer
        /// demo even if the snapshot's IsDealerDemo is false. An inactive licence ignores it,
        /// because ApplyUnlock returns before that check.
        /// </summary>
        public static bool ForceDealerDemoMode { get; set; }

        public bool IsDealerDemo
        {
            get => _isDealerDemo;
            set => setValue(ref _isDealerDemo, value);
        }

        public Permission AllowCutFillRatioWithDrains
        {
            get => _allowCutFillRatioWithDrains;
            set => setValue(ref _allowCutFillRatioWithDrains, value);
        }

        public Permission CanSave
        {
            get => _canSave;
            set => setValue(ref _canSave, value);
        }

        public Permission CanExport
        {
            get => _canExport;
            set => setValue(ref _canExport, value);
        }

        public Permission CanImport3rdPartyData
        {
            get => _canImport3rdPartyData;
            set => setValue(ref _canImport3rdPartyData, value);
        }

        public Permission CanLoadProject
        {
            get => _canLoadProject;
            set => setValue(ref _canLoadProject, value);
        }

        public Permission CanGenerateReport
        {
            get => _canGenerateReport;
            set => setValue(ref _canGenerateReport, value);
        }

        public Permission CanChainDesigns
        {
            get => _canChainDesigns;
            set => setValue(ref _canChainDesigns, value);
        }

        public Permission AbProfileEnabled
        {
            get => _abProfileEnabled;
            set => setValue(ref _abProfileEnabled, value);
        }

        /// <summary>
        /// Starts Limited (its field is declared further down), and only the T3_SMORE case sets it
        /// to Enabled.
        /// </summary>
        public Permission SupportsSensorLogging
        {
            get => _supportsSensorLogging;
            set => setValue(ref _supportsSensorLogging, value);
        }

        public bool IsRTKRequired
        {
            get => _isRTKRequired;
            set => setValue(ref _isRTKRequired, value);
        }

        public string? DemoWarningText
        {
            get => _demoWarningText;
            set => setValue(ref _demoWarningText, value);
        }

        public string? Description { get; set; }

        /// <summary>
        /// Translated once, when the instance is created, so the text stays as it was then unless
        /// the property is reassigned.
        /// </summary>
        public string ExportErrorMessage { get; set; } =
            Translation._("Sorry, you can't export data when you are unlicensed");

        /// <summary>
        /// Auto-property that does not go through setValue. HEADWATERS and CONTROL_LORVALIO set it
        /// to Limited, and setLicensedPermissions never puts it back.
        /// </summary>
        public Permission SupportsUnlicenced { get; set; } = Permission.Enabled;
        private Permission _supportsSensorLogging = Permission.Limited;


        /// <summary>
        /// Starts from the full licensed profile and then restricts it, so product-specific changes
        /// survive and a Reduced value from the product case is kept rather than raised to Limited.
        /// Example: for ARCADIA, CanImport3rdPartyData is Reduced after setLicensedPermissions and
        /// stays Reduced, while for T3 it is Enabled and becomes Limited. CanSave and CanExport
        /// remain Enabled. A product name the switch rejects makes this method throw as well.
        /// </summary>
        public void SetUnlicencedPermissions()
        {
            setLicensedPermissions();
            // Overwrites the plain product description that setLicensedPermissions has just
            // written.
            Description = GlobalProperties.ApplicationName.Description() + " (UNLICENSED)";
            DemoWarningText = Translation._("UNLICENSED");
            CanLoadProject = Permission.Limited;
            CanOutputControlStrings = Permission.Limited;
            CanImport3rdPartyData =
                CanImport3rdPartyData == Permission.Reduced ? Permission.Reduced : Permission.Limited;
            // Same rule as the import flag. HEADWATERS, T3_SMORE and CONTROL_LORVALIO reduce this
            // in their product case, so they keep Reduced; the other accepted products drop from
            // Enabled to Limited.
            IsAsAppliedEnabled = IsAsAppliedEnabled == Permission.Reduced ? Permission.Reduced : Permission.Limited;
            IsVersionManagerEnabled = Permission.Reduced;
            // Marks the instance as demo. This also stops credRefreshCallback from refreshing
            // until a licensed ApplyUnlock clears the flag; manual RefreshCredentials calls are
            // not blocked by it.
            IsDemo = true;
        }

        /// <summary>
        /// Recomputes the licence-dependent flags from one snapshot. An inactive snapshot ends in
        /// the unlicensed profile and returns early, so no timer, warning or dealer-demo handling
        /// happens for it. An active one gets the licensed profile, the shared refresh timer and at
        /// most one expiry warning, with the dealer-demo restrictions layered on top last.
        /// </summary>
        public void ApplyUnlock(UnlockDetailsSnapshot unlock)
        {
            unlock.SetTelemetry();
            // Stored before the active check, so an inactive snapshot's code is still recorded.
            UnlockCode = unlock.UnlockCode;

            if (!unlock.IsActive(GlobalProperties.ApplicationName))
            {
                SetUnlicencedPermissions();
                return;
            }
            
            // Resets to the licensed baseline. The timer created next uses a zero due time, so its
            // first credRefreshCallback fires on a thread-pool thread straight away and then once
            // a day. The ?? keeps later calls from creating a second timer.
            setLicensedPermissions();

            //Create refresher only if we are licensed.
            _credRefresher = _credRefresher ?? new Timer(credRefreshCallback, null, TimeSpan.Zero, TimeSpan.FromDays(1));

            // Shows at most one warning per call: the dealer-demo hour countdown takes precedence
            // over the general licence countdown, and neither shows when the snapshot raises no
            // flag. Both go through the rate limiter below.
            if (unlock.ShowDealerDemoExpirationWarning)
            {
                // The hour count is formatted into the text with N0, so a count that differs from
                // the previous call produces new text. The rate limiter then lets the new text
                // through at once instead of waiting six hours.
                showMessageboxWithRateLimit(Translation._("This timed demo license will expire in {0:N0} hours.", unlock.HoursUntilLicenceExpiration), Translation._("FYI"));
            }
            else if (unlock.ShowLicenceExpirationWarning)
            {
                // General expiry warning counted in days. As with the hour warning, a changed
                // count is new text and bypasses the six-hour wait.
                showMessageboxWithRateLimit(Translation._(
                    "Your license will expire in {0:N0} days. Please contact the sales team to renew your license", unlock.DaysUntilLicenceExpiration), Translation._("License Expiration Warning"));
            }
            
            // Runs after setLicensedPermissions, so these values override the licensed baseline.
            // IsDemo stays false, which means the daily timer keeps refreshing dealer demos.
            if (ForceDealerDemoMode || unlock.IsDealerDemo)
            {
                IsDealerDemo = true;
                // Only CONTROL_LORVALIO also loses saving, third-party import and project loading
                // in a dealer demo; other products keep their licensed values for these.
                if (GlobalProperties.ApplicationName == SolroraSoftwareNames.CONTROL_LORVALIO)
                {
                    CanSave = Permission.Limited;
                    CanImport3rdPartyData = Permission.Limited;
                    CanLoadProject = Permission.Limited;
                }

                DemoWarningText = Translation._("DEALER DEMO");
                Description = GlobalProperties.ApplicationName.Description() + " Dealer Demo";
                IsVersionManagerEnabled = Permission.Reduced;
            }

            // Local function that reads and writes the two instance fields. The limit therefore
            // holds across calls for the lifetime of this Permissions object, not just within one
            // ApplyUnlock.
            void showMessageboxWithRateLimit(string message, string title)
            {
                // Shows when six hours have passed since the last box or when the text differs.
                // Example: "expire in 5 days" is shown at 08:00 UTC. The same text at 10:00 is
                // suppressed and shows again at 14:00, while "expire in 4 days" at 10:00 shows
                // immediately. The DateTime.MinValue start lets the first warning through.
                if (_lastShownLicenseMessageBox.AddHours(6) <= DateTime.UtcNow || _lastShownLicenceMessageBoxContent != message)
                {
                    _lastShownLicenseMessageBox = DateTime.UtcNow;
                    _lastShownLicenceMessageBoxContent = message;
                    MessageBoxHelper.Show(message, title, MessageBoxButton.OK);
                }
            }
        }

        /// <summary>
        /// Starts at DateTime.MinValue so the first warning passes the six-hour test.
        /// RefreshCredentials resets it to MinValue for manual requests.
        /// </summary>
        internal DateTime _lastShownLicenseMessageBox = DateTime.MinValue;

        /// <summary>
        /// Returns the new value, since an assignment expression yields what was stored.
        /// </summary>
        internal bool ToggleDesignCapabilities() => DesignCapabilitiesEnabled = !DesignCapabilitiesEnabled;

        /// <summary>
        /// Pure helper that swaps Enabled and Reduced and returns Limited or any other value
        /// unchanged. It changes no property, so the caller has to assign the result.
        /// </summary>
        public Permission TogglePermission(Permission permission)
        {
            switch (permission)
            {
                case Permission.Reduced:
                    return Permission.Enabled;
                case Permission.Enabled:
                    return Permission.Reduced;
                default:
                    return permission;
            }
        }

        /// <summary>
        /// Overload that takes its snapshot from the machine folders via GetUnlockDetailsFromDisk
        /// before applying it.
        /// </summary>
        public void ApplyUnlock()
        {
            //Note: this is a blocking call, and can make things lag.
            //Make sure caller is expecting this to take time, and is running in a thread.
            var foundUnlock = GetUnlockDetailsFromDisk();
            ApplyUnlock(foundUnlock);
        }

        /// <summary>
        /// Created by the first active ApplyUnlock and never replaced. Holding it in this field
        /// keeps the timer referenced while it runs.
        /// </summary>
        private Timer? _credRefresher;

        /// <summary>
        /// Identifies who asked for a refresh. Only CredRefresher is treated specially in the code
        /// here: every other value forces the unlock update and clears the warning rate limit.
        /// </summary>
        public enum SourceOfRefreshRequests
        {
            CredRefresher = 1,
            UnlockWindow = 10,
            CTRL_CHK = 11
        }
        /// <summary>
        /// Re-entrancy guard for the timer callback. It is volatile so each thread-pool thread
        /// reads the latest value.
        /// </summary>
        volatile bool _credRefresherRunning;
        /// <summary>
        /// Timer entry point, async void to match the timer callback signature. It returns at once
        /// if a previous run is still in progress, if the instance is in demo mode, or if
        /// ReviewUserDetails_Vellezo reports its window open. Nothing awaits this method, so
        /// exceptions are caught and tracked here. The finally clears the guard on every path,
        /// including the early demo return.
        /// </summary>
        public async void credRefreshCallback(object? o)
        {
            if (_credRefresherRunning)
                return;
            try
            {
                _credRefresherRunning = true;
                if (IsDemo || ReviewUserDetails_Vellezo.IsUserDetailOpen)
                {
                    return;
                }
                await RefreshCredentials(SourceOfRefreshRequests.CredRefresher);
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
            }
            finally
            {
                _credRefresherRunning = false;
            }
        }

        /// <summary>
        /// Reads the current snapshot from disk synchronously on the caller's thread, then hands
        /// off to the overload that runs the unlock attempt on a worker thread.
        /// </summary>
        public async Task<bool> RefreshCredentials(SourceOfRefreshRequests sourceOfRefreshRequest)
        {
            var foundUnlock = GetUnlockDetailsFromDisk();
            return await RefreshCredentials(foundUnlock, sourceOfRefreshRequest);
        }

        /// <summary>
        /// Pulls down most up to date versions (through TryUnlockAsync) 
        /// and updates the licences accordingly (through ApplyUnlock.)
        /// 
        /// Return value indicates whether we think we want to close whatever window ran this request.  
        /// </summary>
        /// <param name="sourceOfRefreshRequest">Identity of caller</param>
        /// <returns>Bool - A openWindow response</returns>
        public async Task<bool> RefreshCredentials(UnlockDetailsSnapshot loadedUnlock, SourceOfRefreshRequests sourceOfRefreshRequest)
        {
            // Stays false on any unlock error, so the method returns true only when TryUnlockAsync
            // reported no error.
            bool closeWeDidIt = false;
            // Task.Run moves the work, including the extra disk read, off the calling thread.
            // Awaiting it means closeWeDidIt is final by the time it is returned.
            await Task.Run(async () =>
            {
                // TryUnlockAsync receives the snapshot to refresh and a callback that writes any
                // snapshot it is handed through WriteLicenseInformationToDisk. It also gets a
                // fresh disk read and a force flag that is true for every source except
                // CredRefresher. The returned string is the error text; null, empty or whitespace
                // counts as success.
                string innerError = await UnlockCodeHelper.TryUnlockAsync(loadedUnlock, w =>
                {
                    WriteLicenseInformationToDisk(w);
                }, GetUnlockDetailsFromDisk(), sourceOfRefreshRequest !=SourceOfRefreshRequests.CredRefresher);//Always attempt to force update a manual request.

                if (!string.IsNullOrWhiteSpace(innerError))
                {
                    // Non-blocking, so the worker thread goes on to downgrade the permissions
                    // without waiting for the user to close the box.
                    MessageBoxHelper.ShowNonblocking(Translation._("Issue unlocking.") + Environment.NewLine + innerError,
                        "Unlock error",
                        MessageBoxButton.OK);
                    this.SetUnlicencedPermissions();
                }
                else
                {
                    closeWeDidIt = true;
                    // Manual requests clear the rate-limit timestamp. The expiry warning raised by
                    // the following ApplyUnlock then shows even if the same text appeared within
                    // the last six hours.
                    if (sourceOfRefreshRequest != SourceOfRefreshRequests.CredRefresher)
                    {
                        _lastShownLicenseMessageBox = DateTime.MinValue;
                    }
                    // Reapplies loadedUnlock through ApplyUnlock, so an inactive result still ends
                    // in the unlicensed profile via ApplyUnlock's own check.
                    ApplyUnlock(loadedUnlock);

                }
            });
            return closeWeDidIt;

        }

        /// <summary>
        /// Baseline for both the licensed and unlicensed states. It resets the demo flags, the
        /// licence-controlled capabilities and the description, then applies the product case.
        /// Properties that only a product case changes are not reset here, so they keep whatever an
        /// earlier call set; with an unchanged ApplicationName, repeated calls give the same
        /// result. Rejected product names throw, and that exception leaves ApplyUnlock and
        /// SetUnlicencedPermissions too.
        /// </summary>
        private void setLicensedPermissions()
        {
            DemoWarningText = null;
            IsDemo = false;
            CanExport = Permission.Enabled;
            CanSave = Permission.Enabled;
            CanImport3rdPartyData = Permission.Enabled;
            CanLoadProject = Permission.Enabled;
            CanOutputControlStrings = Permission.Enabled;
            IsAsAppliedEnabled = Permission.Enabled;
            IsVersionManagerEnabled = Permission.Enabled;
            Description = GlobalProperties.ApplicationName.Description();

            var productCode = GlobalProperties.ApplicationName;
            switch (productCode)
            {
                // Each case only adjusts individual flags; a product not named for a flag keeps
                // the field default. Example: MagicPlaneEnabled is reduced in most cases, so among
                // the accepted products it stays Enabled only for T3_DRAIN, WelveRix and
                // WELVERIX2.
                case SolroraSoftwareNames.ARCADIA:
                    IsDesignStepShown = Permission.Reduced;
                    MagicPlaneEnabled = Permission.Reduced;
                    CanImport3rdPartyData = Permission.Reduced;
                    IsDozerModeEnabled = Permission.Reduced;
                    break;
                case SolroraSoftwareNames.T3_SERENE:
                    BestFitDesignEnabled = Permission.Enabled;
                    MagicPlaneEnabled = Permission.Reduced;
                    SmoothDesignEnabled = Permission.Reduced;
                    DesignDrains_MutlifitSlopes_Enabled = Permission.Reduced;
                    LeveeDesignEnabled = Permission.Reduced;
                    MultifitDesignEnabled = Permission.Reduced;
                    OffsetDesignEnabled = Permission.Reduced;
                    AutodrainDesignEnabled = Permission.Reduced;
                    PatternDrainsEnabled = Permission.Reduced;
                    ManualDrainsEnabled = Permission.Reduced;
                    IsDozerModeEnabled = Permission.Reduced;
                    break;
                case SolroraSoftwareNames.T3:
                    MagicPlaneEnabled = Permission.Reduced;
                    SmoothDesignEnabled = Permission.Reduced;
                    BestFitDesignEnabled = Permission.Reduced;
                    MultifitDesignEnabled = Permission.Reduced;
                    OffsetDesignEnabled = Permission.Reduced;
                    CanChainDesigns = Permission.Enabled;
                    break;
                case SolroraSoftwareNames.HEADWATERS:
                    SupportsUnlicenced = Permission.Limited;
                    DrainCollectionEnabled = Permission.Reduced;
                    DrainDesignEnabled = Permission.Reduced;
                    AutodrainDesignEnabled = Permission.Reduced;
                    PatternDrainsEnabled = Permission.Reduced;
                    ManualDrainsEnabled = Permission.Reduced;
                    MagicPlaneEnabled = Permission.Reduced;
                    SmoothDesignEnabled = Permission.Reduced;
                    MultifitDesignEnabled = Permission.Reduced;
                    OffsetDesignEnabled = Permission.Reduced;
                    CanOutputControlStrings = Permission.Reduced;
                    OverlayEnabled = Permission.Reduced;
                    IsCrossSlopeSettingShown = Permission.Reduced;
                    IsChevronShown = Permission.Reduced;
                    PassCountEnabled = Permission.Reduced;
                    IsDozerModeEnabled = Permission.Reduced;
                    IsAsAppliedEnabled = Permission.Reduced;
                    // Copies the ImplementOutputControl setting as it is now, which needs
                    // AppModel.Instance to be available. A later change of the setting only takes
                    // effect on the next permission recalculation.
                    IsOutputControlImplementOPC = AppModel.Instance.ApplicationSettings.ImplementOutputControl;
                    break;
                case SolroraSoftwareNames.T3_SMORE:
                    IsImplementationShown = Permission.Reduced;
                    CanOutputControlStrings = Permission.Reduced;
                    IsMachineRelatedUiShown = Permission.Reduced;
                    IsDesignStepShown = Permission.Reduced;
                    IsAsAppliedEnabled = Permission.Reduced;
                    MagicPlaneEnabled = Permission.Reduced;
                    LeveeDesignEnabled = Permission.Reduced;
                    IsDozerModeEnabled = Permission.Reduced;
                    WaterDepressionEnabled = Permission.Reduced;
                    // T3_SMORE is the only case that enables sensor logging, and it also clears
                    // IsRTKRequired.
                    SupportsSensorLogging = Permission.Enabled;
                    IsRTKRequired = false;
                    break;
                case SolroraSoftwareNames.CONTROL_LORVALIO:
                    CircleGuidesEnabled = Permission.Enabled;
                    IsImplementationShown = Permission.Reduced;
                    MagicPlaneEnabled = Permission.Reduced;
                    LassoEditEnabled = Permission.Enabled;
                    EarlyAccessEnabled = Permission.Enabled;
                    CanOutputControlStrings = Permission.Reduced;
                    IsCrossSlopeSettingShown = Permission.Reduced;
                    IsChevronShown = Permission.Reduced;
                    PassCountEnabled = Permission.Reduced;
                    IsMachineRelatedUiShown = Permission.Reduced;
                    IsCollectionEnabled = Permission.Reduced;
                    IsDozerModeEnabled = Permission.Reduced;
                    IsAsAppliedEnabled = Permission.Reduced;
                    FlowPathsEnabled = Permission.Enabled;
                    ElevationGridEnabled = Permission.Enabled;
                    SatelliteImageryEnabled = Permission.Enabled;
                    GoogleEarthEnabled = Permission.Enabled;
                    TerraceDesignEnabled = Permission.Enabled;
                    WatershedEnabled = Permission.Enabled;
                    PointLabelManagerEnabled = Permission.Enabled;
                    AbProfileEnabled = Permission.Enabled;
                    // SupportsUnlicenced is changed only here and in the HEADWATERS case.
                    SupportsUnlicenced = Permission.Limited;
                    AsymmetricBackslopeEnabled = Permission.Enabled;
                    IsOutputControlImplementOPC = AppModel.Instance.ApplicationSettings.ImplementOutputControl;
                    // Writes a static on DrainLine, so the width limit changes process-wide and no
                    // later permission call restores it. T3_DRAIN and the WelveRix cases do the
                    // same.
                    DrainLine.MAX_DRAIN_WIDTH = UInt32.MaxValue;
                    break;
                case SolroraSoftwareNames.T3D:
                    GuidanceEnabled = Permission.Reduced;
                    BoundaryEnabled = Permission.Reduced;
                    MagicPlaneEnabled = Permission.Reduced;
                    InlineShiftEnabled = Permission.Reduced;
                    OffsetDesignEnabled = Permission.Reduced;
                    SmoothDesignEnabled = Permission.Reduced;
                    AutodrainDesignEnabled =
                        Permission.Reduced;
                    PatternDrainsEnabled =
                        Permission.Reduced;
                    ManualDrainsEnabled =
                        Permission.Reduced;
                    MultiApplyEnabled = Permission.Reduced;
                    OverlayEnabled = Permission.Reduced;
                    ScreenShotEnabled = Permission.Reduced;
                    HorizontalColorBarEnabled = Permission.Reduced;
                    ProjectSwapperEnabled = Permission.Reduced;
                    ButtonStyleEnabled = Permission.Reduced;
                    SurfaceColorSchemaEnabled = Permission.Reduced;
                    EstimatedCostEnabled = Permission.Reduced;
                    DynamicBladeLimitEnabled = Permission.Reduced;
                    FadeOutEnabled = Permission.Reduced;
                    WaterDepressionEnabled = Permission.Reduced;
                    PassCountEnabled = Permission.Reduced;
                    DrainProfilePullUpEnabled = Permission.Reduced;
                    ApplyOnDesignEnabled = Permission.Reduced;
                    MultifitInDrainEnabled = Permission.Reduced;
                    LockBackslopeEnabled = Permission.Reduced;
                    BackslopeEnabled = Permission.Reduced;
                    AsymmetricBackslopeEnabled = Permission.Reduced;
                    IsAsAppliedEnabled = Permission.Reduced;
                    IsDozerModeEnabled = Permission.Reduced;
                    IsRTKRequired = false;
                    throw new NotImplementedException(
                        "The JD ops center permission needs to be re-instated for this to work");
                // T3_DRAIN changes nothing but the drain width limit, leaving every flag at its
                // default.
                case SolroraSoftwareNames.T3_DRAIN:
                    DrainLine.MAX_DRAIN_WIDTH = UInt32.MaxValue;
                    break;
                // These three names and any value not listed reach the default label and throw. C#
                // matches case labels wherever default sits, so the WelveRix cases below still
                // match.
                case SolroraSoftwareNames.T3_MOBILE:
                case SolroraSoftwareNames.T3ARC:
                case SolroraSoftwareNames.SOIL:
                default:
                    throw new InvalidOperationException($"Unknown product code: {GlobalProperties.ApplicationName}");
                // WelveRix and WELVERIX2 share one profile: ripping, early access and lasso edit
                // are raised from their defaults, and the drain width limit is lifted.
                case SolroraSoftwareNames.WelveRix:
                case SolroraSoftwareNames.WELVERIX2:
                    RippingEnabled = Permission.Enabled;
                    EarlyAccessEnabled = Permission.Enabled;
                    DrainLine.MAX_DRAIN_WIDTH = UInt32.MaxValue;
                    LassoEditEnabled = Permission.Enabled;
                    break;
            }
        }

        /// <summary>
        /// Reads the stored snapshot. A dirPath ending in \MachineIdX, in any letter case,
        /// restricts the read to that one folder and returns its result as is. Any other dirPath is
        /// ignored and the default machine folders are searched, with a new empty snapshot returned
        /// when that search gives null. Exceptions are tracked and null is returned.
        /// </summary>
        public static UnlockDetailsSnapshot GetUnlockDetailsFromDisk(string? dirPath = null)
        {
            var appName = Telemetry.ApplicationName;
            try
            {
                if (dirPath != null && dirPath.EndsWith("\\MachineIdX", StringComparison.InvariantCultureIgnoreCase))
                {
                    return UnlockCodeHelper.ReadFromMachineFolders(appName, new[] { dirPath })!;
                }

                return UnlockCodeHelper.ReadFromMachineFolders(appName) ?? new UnlockDetailsSnapshot();
            }
            catch(Exception e)
            {
                Telemetry.TrackException(e);
            }

            return null;
        }

        /// <summary>
        /// Saves the encoded snapshot to the file LNU under the FresherIdPath folder, creating the
        /// folder first, then verifies it twice. First, the raw text read back must decode. Second,
        /// a normal read must not show the same expiry with a different unlock code. Returns true
        /// only when both pass; any failure shows a non-blocking message, is tracked, and returns
        /// false rather than throwing.
        /// </summary>
        public static bool WriteLicenseInformationToDisk(UnlockDetailsSnapshot details)
        {
            try
            {
                var path = UnlockCodeHelper.FresherIdPath(GlobalProperties.ApplicationName);

                Exception? issue = null;
                var licenceFile = Path.Combine(path, "LNU");
                FileHelpers.Permissions.CreateDirectoryPermissive(path);
                FileHelpers.WriteAllTextWithRetry(licenceFile, details.Encode());
                var safetyCheckReadback = FileHelpers.ReadAllTextWithRetry(licenceFile);
                // A failed decode is only recorded here, so the second check still runs. If both
                // fail, the second check's exception is the one reported.
                if (UnlockDetailsSnapshot.Decode(safetyCheckReadback) == null)
                {
                    try
                    {
                        // Wrapped in its own try so a telemetry failure cannot replace the
                        // recorded issue.
                        Telemetry.Error("Unable to unlock (0)");
                    }
                    catch { }
                    issue =  new Exception($"It seems like the unlock code wasn't correctly saved to disk(0). Try again");
                }


                // Checks against what the normal read path returns. Example: details carry code A
                // with some expiry, and the read returns code B with that same expiry, so the
                // method throws. A matching code, or a differing expiry, passes.
                var safetyCheck = GetUnlockDetailsFromDisk(path);
                if(safetyCheck.LicenseExpiry == details.LicenseExpiry && safetyCheck.UnlockCode != details.UnlockCode)
                {
                    Telemetry.Error("Unable to unlock (2)");
                    throw new Exception($"It seems like the unlock code was not saved correctly. Try unlocking again.");
                }

                // The recorded decode failure is thrown only once the read-path check has passed.
                if (issue != null) throw issue;


                return true;
            }
            catch (Exception e)
            {
                // The message includes the exception text, so the readback errors above reach the
                // user.
                MessageBoxHelper.ShowNonblocking(Translation._("Problem with assigning unlock details: ") + e.Message,
                    Translation._("Error..."),
                    MessageBoxButton.OK);
                Telemetry.TrackException(e);
                return false;
            }
        }
    }
}
