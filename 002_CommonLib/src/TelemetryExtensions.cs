using System;

namespace CommonLib
{
    public static class TelemetryExtensions
    {
        /// <summary>
        /// Tracks the exception (ex.TrackException()), as Telemetry.TrackException does.
        /// </summary>
        public static void TrackException(this Exception ex, bool isHandled = false, params ValueTuple<string, object>[] properties)
        {
            Telemetry.TrackException(ex, isHandled, properties);
        }
    }
}
