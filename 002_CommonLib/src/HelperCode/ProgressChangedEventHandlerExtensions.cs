using System.ComponentModel;

namespace CommonLib.HelperCode
{
    public static class ProgressChangedEventHandlerExtensions
    {
        /// <summary>
        /// Report progress changed with a sender of null.
        /// </summary>
        public static void Report(this ProgressChangedEventHandler progressChanged, int progress, object userState = null)
        {
            if (progressChanged == null) return;

            var progEvent = new ProgressChangedEventArgs(progress, userState);
            progressChanged(null, progEvent);

        }

        /// <summary>
        /// Progress Chanved with a sender
        /// </summary>
        public static void Report(this ProgressChangedEventHandler progressChanged, object sender, int progress, object userState)
        {
            if (progressChanged == null) return;

            var progEvent = new ProgressChangedEventArgs(progress, userState);
            progressChanged(sender, progEvent);

        }

        /// <summary>
        /// This method will update the progress by only rounding up to nearest 1/100 and once every 1k
        /// </summary>
        /// <param name="progressChanged"></param>
        /// <param name="doneCount"></param>
        /// <param name="totalCount"></param>
        /// <param name="userState"></param>
        public static void ReportWithDebouncing(this ProgressChangedEventHandler progressChanged, object sender, int doneCount, int totalCount, object userState)
        {
            ReportWithDebouncing(progressChanged, sender, doneCount, totalCount, () => userState);
        }


        /// <summary>
        /// This method will update the progress by only rounding up to nearest 1/100 and once every 1k
        /// </summary>
        /// <param name="progressChanged"></param>
        /// <param name="doneCount"></param>
        /// <param name="totalCount"></param>
        /// <param name="userState"></param>
        public static void ReportWithDebouncing(this ProgressChangedEventHandler progressChanged, object sender, int doneCount, int totalCount, System.Func<object> userState)
        {
            var prevProgress = ((doneCount - 1) * 100L / totalCount) + 1; //This method prevents additional updating unless we have a percent change
            var thisProgress = (doneCount * 100L / totalCount) + 1; //This method prevents additional updating unless we have a percent change

            if (prevProgress != thisProgress || (doneCount % 1000) == 0)
            {
                progressChanged?.Invoke(sender, new ProgressChangedEventArgs((int)System.Math.Min(100L, thisProgress), userState != null ? userState.Invoke() : null));
            }
        }

        /// <summary>
        /// Will not report the value unless it has changed and allow one line calls and overoadable stuff.
        /// </summary>
        /// <param name="progressChanged"></param>
        /// <param name="newProgress"></param>
        /// <param name="oldProgress">Updated to the new progress whenever it is reported.</param>
        /// <param name="userState"></param>
        public static void TryUpdateProgress(this ProgressChangedEventHandler progressChanged, int newProgress, ref int oldProgress, object sender = null, object userState = null)
        {
            if (newProgress != oldProgress)
            {
                progressChanged?.Invoke(sender, new ProgressChangedEventArgs(newProgress, userState));
                oldProgress = newProgress;
            }
        }

        /// <summary>
        /// Get a new handler that rescales the progress from 0-100 to the given 0 and 100 values.
        /// </summary>
        public static ProgressChangedEventHandler GetRescaled(this ProgressChangedEventHandler progressChanged, int new0Percent = 0, int new100Percent = 100)
        {
            if (new0Percent > new100Percent)
                throw new System.ArgumentException("new0Percent must be smaller than new100Percent");
            if (progressChanged == null)
                return null;

            return (sender, e) =>
             {
                 if (e == null)
                 {
                     progressChanged(sender, e);
                     return;
                 }
                 progressChanged(sender, new ProgressChangedEventArgs(new0Percent + (e.ProgressPercentage * (new100Percent - new0Percent) / 100), e.UserState));
             };
        }
    }
}
