/*
 * Wraps an Application Insights TelemetryClient behind static methods that send events, traces,
 * exceptions and page views. The client is built lazily on first use from
 * ApplicationInsights.config or from TelemetryKey, then cached with session, user, version, OS and
 * .NET details; UpsertCustomProperty adds more global properties to that same context. Most send
 * methods check IsEnabled, split (name, value) pairs into string properties and numeric metrics,
 * and route their own failures to TrackException. TrackFunction sends a start event and returns a
 * Tracker whose callback sends the matching finish event with elapsed time and cancel state.
 */
using CommonLib.HelperCode;
using CommonLib.Models;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;

namespace CommonLib
{
    public static class Telemetry
    {
        /// <summary>
        /// Must be set before the client is first built, because the key is only read during that
        /// setup; the getter is private, so callers can only test it through IsKeySet.
        /// </summary>
        public static string TelemetryKey { private get; set; } = null;

        /// <summary>
        /// Both stay null until a configuration with an instrumentation key is found; SetUserInfo
        /// reads the channel's developer mode from _telemetryConfig_ when it is set.
        /// </summary>
        private static TelemetryClient _telemetry_ = null;
        private static TelemetryConfiguration _telemetryConfig_ = null;
        private static TelemetryClient _telemetry
        {
            get
            {
                // Once the client is cached, later accesses return it without re-reading the file
                // or the key.
                if (_telemetry_ == null)
                {
                    TelemetryConfiguration config = null;
                    // The config file in the working directory is tried first and gets a server
                    // channel initialized against that configuration.
                    if (System.IO.File.Exists("ApplicationInsights.config"))
                    {
                        config = TelemetryConfiguration.CreateFromConfiguration(File.ReadAllText("ApplicationInsights.config"));
                        config.TelemetryChannel = new ServerTelemetryChannel();
                        (config.TelemetryChannel as ServerTelemetryChannel).Initialize(config);
                    }

                    // An explicit key wins over the file: the file configuration is disposed and
                    // replaced by a new one holding only the key and a fresh server channel.
                    if (TelemetryKey != null)
                    {
                        config?.Dispose();
                        config = new TelemetryConfiguration
                        {
                            InstrumentationKey = TelemetryKey,
                            TelemetryChannel = new ServerTelemetryChannel()
                        };
                        (config.TelemetryChannel as ServerTelemetryChannel).Initialize(config);
                    }

                    // Without a key a new default client is returned and nothing is cached, so the
                    // next access runs this setup again.
                    if (config?.InstrumentationKey == null)
                        return new TelemetryClient();
                    else
                    {
                        // With a debugger attached the channel runs in developer mode, and
                        // debug-output tracing of telemetry items is turned off.
                        config.TelemetryChannel.DeveloperMode = Debugger.IsAttached;
                        if (Debugger.IsAttached)
                        {
                            TelemetryDebugWriter.IsTracingDisabled = true;
                        }

                        _telemetry_ = new TelemetryClient(config);
                        _telemetryConfig_ = config;

                        // set custom properties for every item that gets sent out
                        _telemetry_.Context.Component.Version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly())?.GetName()?.Version?.ToString() ?? "Unable to determine version";

                        // Each built client gets a new random session id, while the user id is the
                        // string hash of user name plus machine name rather than the names
                        // themselves.
                        _telemetry_.Context.Session.Id = Guid.NewGuid().ToString();
                        _telemetry_.Context.User.Id = (Environment.UserName + Environment.MachineName).GetHashCode().ToString();

                        // Operating system name and .NET version are attached to the context, so
                        // every later item carries them.
                        _telemetry_.Context.Device.OperatingSystem = SystemHelpers.OsProfile.OSName();
                        _telemetry_.Context.GlobalProperties[".Net Version"] = DotNetVersion.GetDotNetVersion().Description();
                    }
                }
                return _telemetry_;
            }
        }
        /// <summary>
        /// Reading this may build and cache the client, after which setting TelemetryKey has no
        /// effect.
        /// </summary>
        public static string SoftwareVersion
        {
            get
            {
                return _telemetry.Context.Component.Version;
            }
        }

        public static DateTime BuildTime { get; private set; }

        public static SolroraSoftwareNames ApplicationName { get; private set; } = SolroraSoftwareNames.Other;

        private static bool _isEnabled = true;
        /// <summary>
        /// Setting this also flips DisableTelemetry on the library's active configuration, while
        /// the send methods here test this property.
        /// </summary>
        public static bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                _isEnabled = value;
                TelemetryConfiguration.Active.DisableTelemetry = !value;
            }
        }

        public static bool IsKeySet { get => TelemetryKey != null; }

        #region general info
        /// <summary>
        /// Global property keys that CurrentUserName and CurrentUserEmail read back; an unset key
        /// reads as an empty string.
        /// </summary>
        private const string CURRENT_USER_NAME_KEY = "User's Name";
        private const string CURRENT_USER_EMAIL_KEY = "User's Email";

        public static string CurrentUserName { get { return getCustomProperty(CURRENT_USER_NAME_KEY); } }
        public static string CurrentUserEmail { get { return getCustomProperty(CURRENT_USER_EMAIL_KEY); } }

        /// <summary>
        /// Attaches account and licence details as global properties so every later item carries
        /// them, then logs them once as an Info trace. Demo, dealer-demo and expiration are only
        /// written when true or present, and nothing here removes them, so a later call with false
        /// leaves earlier values in place.
        /// </summary>
        public static void SetUserInfo(string machineId, string usersName, string userEmail, bool unlicensed, bool isDealerDemo, DateTime? licenceExpiration)
        {
            _telemetry.Context.User.AccountId = machineId;

            // Developer mode comes from the cached configuration when there is one, otherwise from
            // the active configuration; a null mode becomes False.
            UpsertCustomProperty("DeveloperMode", (_telemetryConfig_ ?? TelemetryConfiguration.Active).TelemetryChannel.DeveloperMode.GetValueOrDefault().ToString());
            UpsertCustomProperty(CURRENT_USER_NAME_KEY, usersName);
            UpsertCustomProperty(CURRENT_USER_EMAIL_KEY, userEmail);
            if (unlicensed)
                UpsertCustomProperty("IsDemo", unlicensed.ToString());
            if (isDealerDemo)
                UpsertCustomProperty("IsDealerDemo", isDealerDemo.ToString());
            if (licenceExpiration != null)
                UpsertCustomProperty("licenceExpiration", licenceExpiration.Value.ToString("yyyy-MM-dd"));

            UpsertCustomProperty("Win10 Version", RegistryHelper.GetWindowsReleaseId());

            // Traces pass no metrics dictionary, so every value here, the bools included, becomes
            // a JSON-serialized string property such as true.
            Info("Set user info",
                    ("Serial", machineId),
                    ("Unlicensed", unlicensed),
                    ("IsDealerDemo", isDealerDemo),
                    ("licenceExpiration", licenceExpiration)
                );
        }

        /// <summary>
        /// Unlike SetUserInfo, this always reads developer mode from the active configuration, not
        /// the cached one.
        /// </summary>
        public static void SetUserInfoBasic(string name, string email)
        {
            UpsertCustomProperty("DeveloperMode", TelemetryConfiguration.Active.TelemetryChannel.DeveloperMode.GetValueOrDefault().ToString());
            UpsertCustomProperty(CURRENT_USER_NAME_KEY, name);
            UpsertCustomProperty(CURRENT_USER_EMAIL_KEY, email);
        }

        public static void SetLocation(Point centerInLatLon)
        {
            // Written with invariant culture, X as longitude and Y as latitude; X 10.5 and Y
            // -20.25 give Lng:10.5 Lat:-20.25.
            UpsertCustomProperty("Map coordinates", "Lng:" + centerInLatLon.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Lat:" + centerInLatLon.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        public static bool HasSetLocation()
        {
            // Relies on getCustomProperty returning an empty string for a missing key.
            return getCustomProperty("Map coordinates") != "";
        }

        public static void UpsertCustomProperty(string propertyName, string content)
        {
            // Indexer assignment inserts or overwrites, and the first call may build the client.
            _telemetry.Context.GlobalProperties[propertyName] = content;
        }

        public static string getCustomProperty(string propertyName)
        {
            // A missing key reads as an empty string rather than null.
            if (!_telemetry.Context.GlobalProperties.ContainsKey(propertyName))
                return "";
            else
                return _telemetry.Context.GlobalProperties[propertyName];
        }
        #endregion general info


        /// <summary>
        /// BuildTime keeps the full time, but only the date is sent.
        /// </summary>
        public static void SetCodeBuildTime(DateTime time)
        {
            BuildTime = time;
            UpsertCustomProperty("BuildTime", time.ToString("yyyy-MM-dd"));
        }

        public static void SetApplication(SolroraSoftwareNames name)
        {
            // get description from enum
            ApplicationName = name;
            // The enum's Description text becomes the Application property, while ApplicationName
            // keeps the enum value.
            SetApplicationName(name.Description());
        }
        public static void SetApplicationName(string softwareNameSlashIdentifier)
        {
            UpsertCustomProperty("Application", softwareNameSlashIdentifier);
        }

        /// <summary>
        /// Null dictionaries count as empty; only the send itself is guarded, and its failure is
        /// reported through TrackException.
        /// </summary>
        public static void Obsolete_TrackPageView(string page, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null)
        {
            if (IsEnabled)
            {
                PageViewTelemetry pv = new PageViewTelemetry(page);

                foreach (var prop in properties ?? new Dictionary<string, string>())
                {
                    pv.Properties.Add(prop);
                }
                foreach (var prop in metrics ?? new Dictionary<string, double>())
                {
                    pv.Metrics.Add(prop);
                }

                try
                {
                    _telemetry.TrackPageView(pv);
                }
                catch (Exception ex)
                {
                    TrackException(ex);
                }
            }
        }

        public static void Obsolete_TrackFeature(string tool, string action, string type, string modeOrContext, params string[] properties)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>()
                {
                    {"Tool", tool},
                    {"Action", action},
                    {"Type", type },
                    {"Mode", modeOrContext},
                };

            // Extra properties are read as name, value pairs, so ("Units", "m", "Rows", "5") adds
            // Units=m and Rows=5. A trailing name without a value, or a duplicate key, throws
            // inside the loop; it is reported through TrackException and that pair is skipped.
            for (int i = 0; i < (properties?.Length ?? 0); i += 2)
            {
                try
                {
                    dic.Add(properties[i], properties[i + 1]);
                }
                catch (Exception ex)
                {
                    TrackException(ex);
                }
            }

            Obsolete_TrackEvent("Feature", dic);
        }

        public static void Obsolete_TrackFunctionUsage(string group, string function, params string[] properties)
        {
            // Both spellings are stripped, so a handler name like SaveButton is reported as Save.
            function = function.Replace("button", "");
            function = function.Replace("Button", "");

            Dictionary<string, string> dic = new Dictionary<string, string>()
                {
                    {"Group", group},
                    {"Function", function},
                };

            for (int i = 0; i < (properties?.Length ?? 0); i += 2)
            {
                try
                {
                    dic.Add(properties[i], properties[i + 1]);
                }
                catch (Exception ex)
                {
                    TrackException(ex);
                }
            }

            Obsolete_TrackEvent("FunctionUsage", dic);
        }

        public static void Obsolete_TrackFeature(string tool, string action, string type, string modeOrContext, TimeSpan duration, params string[] properties)
        {
            // Duration is appended as one more pair in minutes with two decimals; 90 seconds gives
            // DurationMinutes 1.50.
            Obsolete_TrackFeature(tool, action, type, modeOrContext, properties.Concat(new string[] { "DurationMinutes", duration.TotalMinutes.ToString("F2") }).ToArray());
        }

        public static void Obsolete_TrackEvent(string key, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null)
        {
            if (IsEnabled)
            {
                try
                {
                    _telemetry.TrackEvent(key, properties, metrics);
                }
                catch (Exception ex)
                {
                    TrackException(ex);
                }
            }
        }

        public static void Obsolete_TrackRequest(string name, DateTimeOffset startTime, TimeSpan duration, bool success, string responseCode = null)
        {
            if (IsEnabled)
            {
                try
                {
                    _telemetry.TrackRequest(name, startTime, duration, responseCode, success);
                } catch (Exception ex)
                {
                    TrackException(ex);
                }
            }
        }
        public static void Obsolete_TrackRequest(string name, Stopwatch stopwatch, bool success, string responseCode = null)
        {
            // Start time is derived by subtracting elapsed time from now, so 2 s elapsed means the
            // request is dated 2 s ago.
            Obsolete_TrackRequest(name, DateTime.UtcNow - stopwatch.Elapsed, stopwatch.Elapsed, success, responseCode);
        }

        /// <summary>
        /// Track the function or tool being used, parameter names and name of variable will be used for a function
        /// </summary>
        /// <param name="classNameOrSharedFunctionName">Name of algorithm or function (recommended), or class if you would like to use the function name also</param>
        /// <example>Telemetry.TrackToolOpened("Converting Datafiles", function: "btnConvert_Click", props: ("testing", testing_variable))</example>
        /// <example>Telemetry.TrackToolOpened("Send Files");</example>
        /// <example>Telemetry.TrackFunction("Level", chkVerticalExag, nDecimals, nDecimalsForMissingWash, cboFormat, cboColorScheme);</example>
        public static void TrackToolOpened(string classNameOrSharedFunctionName, [CallerMemberName] string function = "", params ValueTuple<string, object>[] properties)
        {
            // Sends an event named by the first argument with a Function property. When no
            // function name is passed, CallerMemberName fills in the caller's member name.
            if(IsEnabled)
            {
                try
                {
                    // The reserved value unset is rejected; the throw lands in the catch below and
                    // is reported as an exception instead of an event.
                    if (classNameOrSharedFunctionName == "unset") throw new InvalidOperationException("classNameOrSharedFunctionName must be set");
                    function = function.Replace("button", "");
                    function = function.Replace("Button", "");

                    var metrics = new Dictionary<string, double>();
                    var prop = new Dictionary<string, string>()
                    {
                        { "Function", function },
                    };

                    // Numeric values become metrics and the rest become string properties, so one
                    // call can carry both.
                    convertKeyValueToPropertiesDictionary(properties, prop, metrics);
                    _telemetry.TrackEvent(classNameOrSharedFunctionName, prop, metrics);
                } catch (Exception ex)
                {
                    TrackException(ex);
                }
            }
        }

        /// <summary>
        /// Used to tell telemetry when an algorithm was used. Useful in live environments to know load of requests and for knowing performance times.
        /// </summary>
        /// <param name="classNameOrSharedFunctionName">Name of algorithm or function (recommended), or class if you would like to use the function name also</param>
        public static Tracker TrackFunction(string classNameOrSharedFunctionName, params ValueTuple<string, object>[] properties) => trackFunctionFull(classNameOrSharedFunctionName, "", properties: properties);
        /// <summary>
        /// These overloads differ only in how the function name and cancellation token are
        /// supplied. BusyStatus contributes its CancellationToken, and a cancel requested before
        /// the finish event marks that event as user cancelled.
        /// </summary>
        public static Tracker TrackFunction(string classNameOrSharedFunctionName, CancellationToken token, params ValueTuple<string, object>[] properties) => trackFunctionFull(classNameOrSharedFunctionName, "", cancellationToken: token, properties: properties);
        public static Tracker TrackFunction(string classNameOrSharedFunctionName, BusyStatus busy, params ValueTuple<string, object>[] properties) => trackFunctionFull(classNameOrSharedFunctionName, "", cancellationToken: busy.CancellationToken, properties: properties);

        public static Tracker TrackFunction(string classNameOrSharedFunctionName, string function, params ValueTuple<string, object>[] properties) => trackFunctionFull(classNameOrSharedFunctionName, function: function, properties: properties);
        public static Tracker TrackFunction(string classNameOrSharedFunctionName, string function, CancellationToken token, params ValueTuple<string, object>[] properties) => trackFunctionFull(classNameOrSharedFunctionName, function: function, cancellationToken: token, properties: properties);
        public static Tracker TrackFunction(string classNameOrSharedFunctionName, string function, BusyStatus busy, params ValueTuple<string, object>[] properties) => trackFunctionFull(classNameOrSharedFunctionName, function: function, cancellationToken: busy.CancellationToken, properties: properties);

        /// <summary>
        /// Finish overloads fill in an empty function name, no cancellation and no exception as
        /// needed, then share trackAlgorithmFinishedFull.
        /// </summary>
        public static void TrackAlgorithmFinished(string classNameOrSharedFunctionName, TimeSpan duration, params ValueTuple<string, object>[] properties) => trackAlgorithmFinishedFull(classNameOrSharedFunctionName, function: "", duration: duration, isCancelled: false, exception: null, properties: properties);
        public static void TrackAlgorithmFinished(string classNameOrSharedFunctionName, TimeSpan duration, bool isCancelled, params ValueTuple<string, object>[] properties) => trackAlgorithmFinishedFull(classNameOrSharedFunctionName, function: "", duration: duration, isCancelled: isCancelled, exception: null, properties: properties);

        public static void TrackAlgorithmFinished(string classNameOrSharedFunctionName, string function, TimeSpan duration, params ValueTuple<string, object>[] properties) => trackAlgorithmFinishedFull(classNameOrSharedFunctionName, function: function, duration: duration, isCancelled: false, exception: null, properties: properties);
        public static void TrackAlgorithmFinished(string classNameOrSharedFunctionName, string function, TimeSpan duration, bool isCancelled, params ValueTuple<string, object>[] properties) => trackAlgorithmFinishedFull(classNameOrSharedFunctionName, function: function, duration: duration, isCancelled: isCancelled, exception: null, properties: properties);
        public static void TrackAlgorithmFinished(string classNameOrSharedFunctionName, string function, TimeSpan duration, bool isCancelled, Exception ex, params ValueTuple<string, object>[] properties) => trackAlgorithmFinishedFull(classNameOrSharedFunctionName, function: function, duration: duration, isCancelled: isCancelled, exception: ex, properties: properties);

        /// <summary>
        /// Tracks an random named event, be careful not to break event pattern or Telemetry queries that rely on named events.
        /// </summary>
        /// <param name="name">Name of the Event</param>
        /// <param name="properties">List of (parameter names, value) not key-value order listed</param>
        /// <example>Telemetry.Event("Show CbitCalibrationWarning", ("Model Type", _model.ModelType));</example>
        public static void Event(string name, params ValueTuple<string, object>[] properties)
        {
            var prop = new Dictionary<string, string>();

            // Properties are converted before the IsEnabled check, and with no metrics dictionary
            // numbers are JSON-serialized into strings.
            convertKeyValueToPropertiesDictionary(properties, prop);
            if (IsEnabled)
            {
                try
                {
                    _telemetry.TrackEvent(name, prop);
                }
                catch (Exception ex)
                {
                    TrackException(ex);
                }
            }
        }

        /// <summary>
        /// The four level helpers differ only in the severity they pass to trackTrace.
        /// </summary>
        public static void Verbose(string message, params ValueTuple<string, object>[] properties)
        {
            trackTrace(message, SeverityLevel.Verbose, properties);
        }
        public static void Info(string message, params ValueTuple<string, object>[] properties)
        {
            trackTrace(message, SeverityLevel.Information, properties);
        }
        public static void Warn(string message, params ValueTuple<string, object>[] properties)
        {
            trackTrace(message, SeverityLevel.Warning, properties);
        }
        public static void Error(string message, params ValueTuple<string, object>[] properties)
        {
            trackTrace(message, SeverityLevel.Error, properties);
        }

        /// <summary>
        /// Track when an exception is thrown
        /// </summary>
        /// <param name="ex">Exception that occured</param>
        /// <param name="isHandled">Did you handle the exception, usually done in a Crash handler</param>
        public static void TrackException(Exception ex, bool isHandled = false, params ValueTuple<string, object>[] properties)
        {
            // The ignored exception type is always reported as handled, whatever the caller
            // passed.
            if (ex is ExceptionTelemetryIgnored)
                isHandled = true;

            // A null exception is dropped without sending anything.
            if (ex != null && IsEnabled)
            {
                try
                {
                    var prop = new Dictionary<string, string>()
                {
                    { "isHandled", isHandled.ToString() }
                };

                    var metrics = new Dictionary<string, double>();
                    convertKeyValueToPropertiesDictionary(properties, prop, metrics);

                    // Flush pushes the buffered items out at once after every exception. Any
                    // failure is swallowed here, because reporting it through TrackException would
                    // re-enter this method.
                    _telemetry.TrackException(ex, prop, metrics);
                    _telemetry.Flush();
                } catch
                {

                }
            }
        }

        /// <summary>
        /// Shared by Verbose, Info, Warn and Error; it converts properties without metrics, so
        /// numbers stay string properties.
        /// </summary>
        private static void trackTrace(string message, SeverityLevel severityLevel = SeverityLevel.Information, params ValueTuple<string, object>[] properties)
        {
            var prop = new Dictionary<string, string>();

            convertKeyValueToPropertiesDictionary(properties, prop);
            if (IsEnabled)
            {
                try
                {
                    _telemetry.TrackTrace(message, severityLevel, prop);
                }
                catch (Exception ex)
                {
                    TrackException(ex);
                }
            }
        }

        private static void trackAlgorithmFinishedFull(string classNameOrSharedFunctionName, string function, TimeSpan duration, bool isCancelled = false, Exception exception = null, params ValueTuple<string, object>[] properties)
        {
            // Sends the finish event under the same name as the start event, with processingTime
            // in milliseconds as a metric and the cancel flag as a string property; a 1.5 s run
            // gives processingTime 1500.
            if (!IsEnabled) return;
            try
            {
                if (classNameOrSharedFunctionName == "unset") throw new InvalidOperationException("classNameOrSharedFunctionName must be set");
                function = function.Replace("button", "");
                function = function.Replace("Button", "");
                var metrics = new Dictionary<string, double>
                {
                    { "processingTime", duration.TotalMilliseconds }
                };
                var prop = new Dictionary<string, string>
                {
                    { "was user cancelled", isCancelled.ToString() }
                };
                // Function is only added when non-blank, so finish events from overloads without a
                // function carry no Function property.
                if (!string.IsNullOrWhiteSpace(function))
                    prop.Add("Function", function);

                // Only the message is added here. When the call comes from a Tracker,
                // Tracker.TrackException has already sent the exception itself.
                if (exception != null)
                {
                    prop.Add("exception", exception.Message);
                }

                convertKeyValueToPropertiesDictionary(properties, prop, metrics);
                _telemetry.TrackEvent(classNameOrSharedFunctionName, prop, metrics);
            } catch (Exception ex)
            {
                TrackException(ex);
            }
        }

        private static Tracker trackFunctionFull(
            string classNameOrSharedFunctionName,
            string function,
            CancellationToken cancellationToken = default,
            params ValueTuple<string, object>[] properties
            )
        {
            // Unlike the other entry points, this check sits outside any try, so unset throws to
            // the caller.
            if (classNameOrSharedFunctionName == "unset") throw new InvalidOperationException("classNameOrSharedFunctionName must be set");
            // The start event goes out immediately, carrying the function name and the initial
            // properties.
            TrackToolOpened(classNameOrSharedFunctionName, function, properties: properties);

            // does not include time to setup, which should be minimum
            Tracker tracker = null;
            // tracker is declared first so the lambda can read it; the lambda runs later and reads
            // elapsed time, cancel state, exception and any parameters added since. The initial
            // properties are not handed to the Tracker, so they appear only on the start event.
            tracker = new Tracker(
                () => trackAlgorithmFinishedFull(classNameOrSharedFunctionName, function, tracker.Elapsed, cancellationToken.IsCancellationRequested || tracker.IsUserCancelled, tracker.Exception, tracker.Params.ToArray()));

            return tracker;
        }

        /// <summary>
        /// Splits (name, value) pairs. With a metrics dictionary, values of built-in numeric types
        /// go to metrics as doubles; everything else, or every value when metrics is null, goes to
        /// properties, strings as-is and others as JSON. For example ("Rows", 5) becomes metric
        /// Rows = 5, and ("On", true) becomes property On = true.
        /// </summary>
        private static void convertKeyValueToPropertiesDictionary(ValueTuple<string, object>[] properties, Dictionary<string, string> propDictionary, Dictionary<string, double> metrics = null)
        {
            for (int i = 0; i < (properties?.Length ?? 0); i++)
            {
                // Each pair is guarded on its own, so a duplicate name, including one that clashes
                // with a preset key such as Function, is reported and skipped without losing the
                // other pairs.
                try
                {
                    // converts all numbers to be recorded as metrics
                    var prop = properties[i].Item2;
                    // getDouble must also yield a double; otherwise the number falls through to
                    // the string branch.
                    if (metrics != null && (prop is sbyte || prop is byte || prop is short || prop is ushort || prop is int || prop is uint || prop is long || prop is ulong || prop is float || prop is double || prop is decimal) //property is number
                        && ConverterHelpers.getDouble(prop, null) is double dblValNotNull)
                    {
                        metrics.Add(properties[i].Item1, dblValNotNull);
                    }
                    else
                    {
                        var str = prop as string ?? JsonConvert.SerializeObject(prop);
                        // telemetry will NOT allow strings bigger than 8192 (maybe 8198 because an opening and closing quote) so we have to chop down size
                        propDictionary.Add(properties[i].Item1, str?.LimitLength(8000));
                    }
                }
                catch (Exception ex)
                {
                    TrackException(ex);
                }
            }
        }
    }
}
