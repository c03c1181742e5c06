using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// This is a way to help catch if a clock has been moved backwards in time by an "attacker".
    /// A file is created that saves the time to be checked every 15 minutes. If the time is ever old compared to the file's
    /// time, after the first time it was noticed, it raises the error event.
    /// </summary>
    public class ClockWatch : IDisposable
    {
        static TimeSpan _period = TimeSpan.FromMinutes(15);
        readonly Timer _timer;
        private bool _hasErroredOnceAlready = false;
        internal bool _hasErrored = false;
        private static string _filePathOverride = null;
        internal static string fileName => _filePathOverride ?? Path.Combine(GlobalProperties.GlobalSettingsPath, "OVWT");
        internal static readonly object LockObjectForCheckClock = new object();
        public static bool HasErrored { get { return Instance._hasErrored; } }
        /// <summary>
        /// This is for use ONLY when encapsulating the entire use of CommonLib
        /// </summary>
        /// <param name="filePathOverride"></param>
        internal ClockWatch(string filePathOverride = null)
        {
            _filePathOverride = filePathOverride;
            _onError += (s, e) =>
            {
                _timer.Change(TimeSpan.FromMilliseconds(-1), _period);
                _hasErrored = true;
                OnError?.Invoke(s, e);
            };

            _hasErroredOnceAlready = true;
            _timer = new Timer(_ => CheckClock(DateTime.UtcNow, fileName), null, TimeSpan.FromSeconds(0), _period);
        }

        /// <summary>
        /// This resets the timers and removes errors. 
        /// Note for the main program, should you wish to allow the user to opt in to Restructure Mode after an error has occurred, 
        /// call this before allowing progress.
        /// </summary>
        public static void ResetError()
        {
            Instance.resetError();
        }
        internal void resetError()
        {
            _hasErrored = false;
            _hasErroredOnceAlready = false;
            _timer.Change(_period, _period);
            File.Delete(fileName);
        }

        internal void CheckClock(DateTime utcNow, string filename)
        {
            lock (LockObjectForCheckClock)
            {
                if (!File.Exists(filename))
                    File.WriteAllText(filename, DateTime.MinValue.ToBinary().ToString());
                try
                {
                    string value = File.ReadAllText(filename);
                    if (!long.TryParse(value, out long timestamp))
                    {
                        _onError?.Invoke(this,null);
                        reportErrorToTelemetry("ClockWatch triggered: parse error", value, DateTime.MinValue);
                    }
                    //if the system time is earlier than recorded, treat it as an attack and trip a mode.
                    else
                    {
                        var storedTime = DateTime.FromBinary(timestamp);
                        if (storedTime >= utcNow)
                        {
                            if (_hasErroredOnceAlready)
                            {
                                _onError?.Invoke(this, null);
                                reportErrorToTelemetry("ClockWatch triggered: timeout", value, storedTime);

                            }
                            _hasErroredOnceAlready = true;
                        }
                        //otherwise, record the new earliest allowed time.
                        else
                        {
                            File.WriteAllText(filename, utcNow.ToBinary().ToString());
                            _hasErroredOnceAlready = false;
                        }

                    }
                }
                catch (Exception e)
                {
                    Telemetry.TrackException(e, false, ("ClockWatch error", true));
                }
            }

        }

        private void reportErrorToTelemetry(string message,string timeString, DateTime time)
        {
            try
            {
                var processTimeSpan = TimeSpan.FromSeconds(-1);
                var timeSinceStart = TimeSpan.FromSeconds(-1);
                try
                {
                    processTimeSpan = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime;
                    timeSinceStart = DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime;
                }
                catch (Exception e)
                {
                    Telemetry.TrackException(e,false);
                }

                Telemetry.Error(message,
                    ("file time", time), ("UTC time", DateTime.UtcNow),
                    ("file contents", timeString), ("runtime", processTimeSpan), ("timeSinceStart", timeSinceStart));
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e,false);
            }
            
        }

        /// <summary>
        /// This is used so that the user can also check for a failure to keep the clock.
        /// </summary>
        public static event EventHandler OnError;
        internal event EventHandler _onError;
        internal static ClockWatch Instance = new ClockWatch();

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _timer.Dispose();
                    _onError = null;
                }
                _disposedValue = true;
            }
        }
        private bool _disposedValue;

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
