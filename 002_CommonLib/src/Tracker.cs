/*
 * Times one tracked operation: a stopwatch starts at construction, and callers add parameters or
 * mark success, cancellation or an exception. The action given to the base class reads these when
 * it runs and sends the finish event.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CommonLib
{
    public class Tracker : DisposableWithAction
    {
        private readonly Stopwatch _stopWatch;

        /// <summary>
        /// Construction is internal, so trackers come from Telemetry.TrackFunction, and timing
        /// starts here.
        /// </summary>
        internal Tracker(Action action, params ValueTuple<string, object>[] @params) : base(action)
        {
            Params = @params.ToList();
            _stopWatch = Stopwatch.StartNew();
        }

        internal Exception Exception { get; private set; }
        internal List<ValueTuple<string, object>> Params { get; }
        public TimeSpan Elapsed => _stopWatch.Elapsed;

        public void AddParameter(string parameterName, object value)
        {
            Params.Add((parameterName, value));
        }

        public void AddParameters(params ValueTuple<string, object>[] values)
        {
            foreach (var value in values)
                Params.Add(value);
        }

        public void TrackTime(string parameterName)
        {
            // Stores elapsed milliseconds as text with an ms suffix, such as 1234.5ms, so it
            // becomes a string property, not a metric.
            AddParameter(parameterName, Elapsed.TotalMilliseconds + "ms");
        }

        /// <summary>
        /// Write-only: each set appends another success parameter, so setting it twice adds a
        /// duplicate name, which the conversion rejects.
        /// </summary>
        public bool Success { set => AddParameter("success", value); }

        public bool IsUserCancelled { get; set; }

        /// <summary>
        /// Track an exception
        /// </summary>
        /// <param name="exception"></param>
        /// <param name="properties"></param>
        /// <returns>Exception that was actually saved to be reported in the tracker, where exception to report will preferentially display</returns>
        public Exception TrackException(Exception exception, params ValueTuple<string, object>[] properties)
        {
            // Marks the run failed, sends the exception at once and keeps it for the finish
            // event's message; a later call replaces the stored exception.
            _ = Exception;
            Success = false;
            Telemetry.TrackException(exception, false, properties);
            Exception = exception;
            return Exception;
        }
    }
}
